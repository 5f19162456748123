// Part of the Studio stand-in (see ../Directory.Build.props): a module holding English UI words.
namespace UnicViewStudio.StandardPlatform {
    public static class Words {
        public static readonly string[] All = { "Project", "Build", "Run", "Deploy to Panel" };
    }
}
