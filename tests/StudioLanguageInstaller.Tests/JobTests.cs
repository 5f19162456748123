using System;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

namespace StudioLanguageInstaller.Tests {
    public class JobTests {
        const string Translated = "文件 | 打开 | 保存 | Recent Files";

        [Fact]
        public void CommandLineInstallTranslatesTheModulesAndWritesThePreference() {
            using (var s = new Sandbox()) {
                var (code, output, _) = s.Install();
                Assert.Equal(0, code);
                // Each module gets a line in the analysis pass and another in the install pass;
                // Core stands for all of them here.
                Assert.Contains("正在分析当前版本资源：UnicViewStudio.Core.dll", output);
                Assert.Contains("正在安装：UnicViewStudio.Core.dll", output);
                Assert.EndsWith("SUCCESS", output.TrimEnd());
                Assert.Contains(Translated, s.StudioOutput());
                // The preference file holds just the language code, with nothing after it.
                Assert.Equal("zh-CN", File.ReadAllText(s.Preference));
            }
        }

        [Fact]
        public void CommandLineRestoreBringsBackTheOriginalsAndThePreference() {
            using (var s = new Sandbox()) {
                // A preference set before the install must come back after the restore, not be
                // deleted or left as zh-CN.
                Directory.CreateDirectory(Path.GetDirectoryName(s.Preference)); File.WriteAllText(s.Preference, "en-US");
                var before = s.Snapshot();
                Assert.Equal(0, s.Install().Code);
                var (code, output, _) = s.Restore();
                Assert.Equal(0, code);
                Assert.EndsWith("SUCCESS", output.TrimEnd());
                var after = s.Snapshot();
                // Only the entries that existed before are compared, so entries found only
                // afterwards can't fail it; the added word list is checked on its own.
                Assert.All(before, file => Assert.Equal(file.Value, after[file.Key]));
                Assert.False(File.Exists(s.AddedFile));
                Assert.Equal("en-US", File.ReadAllText(s.Preference));
            }
        }

        [Fact]
        public void WindowWaitsWhileStudioRunsThenInstallsAndOpensStudio() {
            using (var s = new Sandbox()) {
                // Studio is started first, so the tool, run here without --quiet or --no-launch,
                // finds it running in the folder.
                var studio = s.Start(s.StudioExe);
                using (var window = s.Start("mono", s.Tool, "--install-dir", s.Studio)) {
                    var output = new StringBuilder();
                    // Output lines arrive on another thread, so appending and reading share a lock
                    // on the builder.
                    window.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
                    window.BeginOutputReadLine();
                    Func<string> seen = () => { lock (output) return output.ToString(); };
                    // After five seconds with Studio still open, no backup folder may exist, which
                    // shows the window is waiting rather than installing.
                    Thread.Sleep(5000);
                    Assert.False(Directory.Exists(s.Backups));
                    Sandbox.Finish(studio);
                    for (int i = 0; i < 60 && !seen().Contains(Translated); i++) Thread.Sleep(1000);
                    // Closing the input ends the Studio stand-in that the window opened.
                    window.Kill(); window.StandardInput.Close();
                    Assert.Contains(Translated, seen());
                }
            }
        }

        [Fact]
        public void DetectFindsStudioInTheFixedFolderAndThroughAnUninstallEntry() {
            using (var s = new Sandbox()) {
                string folder = Path.Combine(s.Data, "Programs", "UnicView Studio");
                // XDG_DATA_HOME points at Data, so this is Detect's fixed folder; no --install-dir
                // is passed, and the backup record in the moved folder shows the tool found it.
                Directory.CreateDirectory(Path.GetDirectoryName(folder)); Directory.Move(s.Studio, folder);
                Assert.Equal(0, s.Run("--install", "--no-launch").Code);
                Assert.True(File.Exists(Path.Combine(folder, "LanguagePackBackups", "active.xml")));
            }
            using (var s = new Sandbox()) {
                // HOME lies inside the sandbox, so this entry sits in Mono's per-user registry
                // store, and its display name and install location lead the tool to the unmoved
                // folder.
                string entry = Path.Combine(s.Home, ".mono/registry/CurrentUser/software/microsoft/windows/currentversion/uninstall/studio");
                Directory.CreateDirectory(entry);
                File.WriteAllText(Path.Combine(entry, "values.xml"), "<values><value name=\"DisplayName\" type=\"string\">UnicView Studio</value><value name=\"InstallLocation\" type=\"string\">" + s.Studio + "</value></values>");
                Assert.Equal(0, s.Run("--install", "--no-launch").Code);
                Assert.True(File.Exists(Path.Combine(s.Backups, "active.xml")));
            }
        }

        [Fact]
        public void SideWordListWinsAndChangingItRegenerates() {
            using (var s = new Sandbox()) {
                string side = Path.Combine(Path.GetDirectoryName(s.Tool), "词库", "zh-CN.tsv");
                Directory.CreateDirectory(Path.GetDirectoryName(side));
                // Save here differs from the default 保存, and Recent Files has no default entry.
                File.WriteAllText(side, "Save\t存盘\nRecent Files\t最近文件\n");
                Assert.Equal(0, s.Install().Code);
                Assert.Contains("文件 | 打开 | 存盘 | 最近文件", s.StudioOutput());
                File.AppendAllText(side, "Simulator\t模拟器\n");
                var (code, output, _) = s.Install();
                Assert.Equal(0, code);
                // Adding Simulator changes what that module needs, so it is installed again
                // instead of being skipped as already installed.
                Assert.Contains("正在安装：UnicViewStudio.WPF.StandardPlatform.dll", output);
                // The other three words come from the default list, so side entries are added to
                // it and win only where both hold a word.
                Assert.Contains("工具 | 设置 | 语言 | 模拟器", s.StudioOutput());
            }
        }
    }
}
