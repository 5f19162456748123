// Part of the Studio stand-in (see ../Directory.Build.props): a module holding English UI words.
namespace UnicViewStudio.WPF.Core {
    public static class Words {
        public static readonly string[] All = { "Edit", "Undo", "Redo", "Align Left" };
    }
}
