// Part of the Studio stand-in (see ../Directory.Build.props): a module holding English UI words.
namespace UnicViewStudio.Core {
    public static class Words {
        public static readonly string[] All = { "File", "Open", "Save", "Recent Files" };
    }
}
