/*
 * A temp folder per test: a copy of the Studio stand-in's install folder (out/studio), a copy of
 * the tool's exe, and XDG_DATA_HOME and HOME inside it, so that the preference file, Detect's
 * fixed folder and Mono's registry never reach the real user's. The tool runs under mono with its
 * arguments, as a user starts it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace StudioLanguageInstaller.Tests {
    sealed class Sandbox : IDisposable {
        public readonly string Source, Root = Path.Combine(Path.GetTempPath(), "studio-language-" + Guid.NewGuid().ToString("N"));
        public string Studio => Path.Combine(Root, "studio");
        public string StudioExe => Path.Combine(Studio, "UnicViewStudio.WPF.exe");
        public string Backups => Path.Combine(Studio, "LanguagePackBackups");
        public string AddedFile => Path.Combine(Studio, "Languages", "zh-CN.tsv");
        public string Data => Path.Combine(Root, "data");
        public string Home => Path.Combine(Root, "home");
        public string Preference => Path.Combine(Data, "UnicViewStudio", "LanguagePack", "language.txt");
        public string Tool => Path.Combine(Root, "tool", "StudioLanguageInstaller.exe");

        public Sandbox() {
            Source = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(Source, "out", "studio"))) Source = Path.GetDirectoryName(Source);
            Source = Path.Combine(Source, "out", "studio");
            Directory.CreateDirectory(Data); Directory.CreateDirectory(Home); Directory.CreateDirectory(Path.GetDirectoryName(Tool));
            File.Copy(typeof(Engine).Assembly.Location, Tool);
            // cp -a keeps dotnet.exe a link to the machine's dotnet.
            Finish(Start("cp", "-a", Source, Studio));
        }

        public Process Start(string file, params string[] args) {
            var start = new ProcessStartInfo(file, string.Join(" ", args.Select(a => "\"" + a + "\""))) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8, WorkingDirectory = Root };
            start.EnvironmentVariables["XDG_DATA_HOME"] = Data; start.EnvironmentVariables["HOME"] = Home;
            return Process.Start(start);
        }
        /// <summary>
        /// Closes the input, so the Studio stand-in ends, and returns the exit code and output.
        /// </summary>
        public static (int Code, string Out, string Err) Finish(Process process) {
            using (process) { process.StandardInput.Close(); var output = process.StandardOutput.ReadToEndAsync(); var error = process.StandardError.ReadToEndAsync(); Assert.True(process.WaitForExit(120000)); return (process.ExitCode, output.Result, error.Result); }
        }
        /// <summary>
        /// --quiet keeps a failure from waiting on a message box.
        /// </summary>
        public (int Code, string Out, string Err) Run(params string[] args) => Finish(Start("mono", new[] { Tool, "--quiet" }.Concat(args).ToArray()));
        public (int Code, string Out, string Err) Install(params string[] args) => Run(new[] { "--install", "--install-dir", Studio, "--no-launch" }.Concat(args).ToArray());
        public (int Code, string Out, string Err) Restore() => Run("--restore", "--install-dir", Studio, "--no-launch");
        public string StudioOutput() => Finish(Start(StudioExe)).Out;
        /// <summary>
        /// Every file and folder of the install folder, with each file's hash.
        /// </summary>
        public SortedDictionary<string, string> Snapshot() => new SortedDictionary<string, string>(Directory.GetFileSystemEntries(Studio, "*", SearchOption.AllDirectories).ToDictionary(p => p.Substring(Studio.Length), p => File.Exists(p) ? Engine.Hash(p) : "folder"));
        public void Dispose() { Directory.Delete(Root, true); }
    }
}
