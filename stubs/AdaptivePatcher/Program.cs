/*
 * Stand-in for AdaptivePatcher, the outside program that rewrites Studio's modules; the real one
 * can't be had here. Run as `dotnet AdaptivePatcher.dll INPUT OUTPUT PAYLOAD`, it reads the word
 * list PAYLOAD/zh-CN.tsv and writes each module of INPUT to OUTPUT under the same name, with every
 * string literal that the list holds replaced by its translation. Beside them it writes
 * patch-report.xml (literals translated per module), untranslated.txt (literals with no entry) and
 * the applied list as Languages/zh-CN.tsv. A module it can't read ends it with the reason on stderr
 * and exit code 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;

static class AdaptivePatcher {
    static int Main(string[] args) {
        string input = args[0], output = args[1], list = Path.Combine(args[2], "zh-CN.tsv");
        var words = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var line in File.ReadAllLines(list)) { int tab = line.IndexOf('\t'); if (tab > 0 && !line.StartsWith("#")) words[line.Substring(0, tab)] = line.Substring(tab + 1); }
        var report = new XElement("PatchReport");
        var untranslated = new SortedSet<string>(StringComparer.Ordinal);
        Directory.CreateDirectory(output);
        foreach (var file in Directory.GetFiles(input, "*.dll").OrderBy(f => f, StringComparer.Ordinal)) {
            string name = Path.GetFileName(file);
            int translated = 0;
            try {
                using (var module = ModuleDefinition.ReadModule(file)) {
                    foreach (var instruction in module.GetTypes().SelectMany(t => t.Methods).Where(m => m.HasBody).SelectMany(m => m.Body.Instructions).Where(i => i.OpCode == OpCodes.Ldstr)) {
                        if (words.TryGetValue((string)instruction.Operand, out var chinese)) { instruction.Operand = chinese; translated++; }
                        else untranslated.Add((string)instruction.Operand);
                    }
                    module.Write(Path.Combine(output, name));
                }
            } catch (Exception ex) { Console.Error.WriteLine(name + ": " + ex.Message); return 1; }
            report.Add(new XElement("Module", new XAttribute("name", name), new XAttribute("translated", translated)));
            Console.WriteLine(name + ": " + translated + " translated");
        }
        report.Save(Path.Combine(output, "patch-report.xml"));
        File.WriteAllLines(Path.Combine(output, "untranslated.txt"), untranslated);
        Directory.CreateDirectory(Path.Combine(output, "Languages"));
        File.Copy(list, Path.Combine(output, "Languages", "zh-CN.tsv"));
        return 0;
    }
}
