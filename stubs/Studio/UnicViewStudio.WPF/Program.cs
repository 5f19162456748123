/*
 * Stand-in for Studio, the host program that can't be had here. It prints the words of its five
 * modules and the text of the language preference file, if there is one, then stays open until
 * Enter or the end of its input.
 */
using System;
using System.IO;

namespace UnicViewStudio.WPF {
    public static class Words {
        public static readonly string[] All = { "Help", "Window", "Close", "About Studio" };
    }
}

static class Program {
    static void Main() {
        foreach (var words in new[] { UnicViewStudio.Core.Words.All, UnicViewStudio.StandardPlatform.Words.All, UnicViewStudio.WPF.Core.Words.All, UnicViewStudio.WPF.StandardPlatform.Words.All, UnicViewStudio.WPF.Words.All })
            Console.WriteLine(string.Join(" | ", words));
        string preference = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "UnicViewStudio", "LanguagePack", "language.txt");
        if (File.Exists(preference)) Console.WriteLine(File.ReadAllText(preference));
        Console.ReadLine();
    }
}
