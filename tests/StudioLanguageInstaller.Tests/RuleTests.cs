/*
 * Checks when the tool refuses and what it may write. An install already in place rewrites only
 * the preference. An incomplete folder, a running Studio, hand-edited installed files, a failing
 * patcher and an unsupported language each end with exit code 1 and leave the folder as it was,
 * and a changed build gets its own backup. Comparing Snapshot, a sorted map from each path to its
 * hash or "folder", before and after shows that nothing was written.
 */
using System.IO;
using Xunit;

namespace StudioLanguageInstaller.Tests {
    public class RuleTests {
        [Fact]
        public void SameBuildAndWordListRewriteNothingButThePreference() {
            using (var s = new Sandbox()) {
                // With --no-preference the install leaves the preference file alone, so the later
                // write is the only change to it.
                Assert.Equal(0, s.Install("--no-preference").Code);
                Assert.False(File.Exists(s.Preference));
                var installed = s.Snapshot();
                // The build and the word list are the same as before; only the language differs.
                var (code, output, _) = s.Install("--language", "en-US");
                Assert.Equal(0, code);
                Assert.Contains("当前文件与词库已经安装，无需重复修改。", output);
                Assert.DoesNotContain("正在安装", output);
                // Every path and hash match, so no module was rewritten and no file was added.
                Assert.Equal(installed, s.Snapshot());
                Assert.Equal("en-US", File.ReadAllText(s.Preference));
            }
        }

        [Fact]
        public void IncompleteFolderAndRunningStudioAreRefusedBeforeAnythingIsWritten() {
            using (var s = new Sandbox()) {
                // One missing module is enough for the folder to count as incomplete.
                File.Delete(Path.Combine(s.Studio, "UnicViewStudio.Core.dll"));
                var before = s.Snapshot();
                var (code, _, error) = s.Install();
                Assert.Equal(1, code);
                Assert.Contains("没有找到完整的 UnicView Studio 安装", error);
                Assert.Equal(before, s.Snapshot());
            }
            using (var s = new Sandbox()) {
                var studio = s.Start(s.StudioExe);
                var before = s.Snapshot();
                var (code, _, error) = s.Install();
                // Ended before the asserts, so a failing assert doesn't leave it running while the
                // sandbox is deleted.
                Sandbox.Finish(studio);
                Assert.Equal(1, code);
                Assert.Contains("请先保存工程并关闭此目录中的 Studio", error);
                Assert.Equal(before, s.Snapshot());
            }
        }

        [Fact]
        public void ChangedStudioBuildGetsASecondBackup() {
            using (var s = new Sandbox()) {
                Assert.Equal(0, s.Install().Code);
                // Another module's bytes under Core's name give the folder different hashes, as a
                // new Studio build would.
                File.Copy(Path.Combine(s.Source, "UnicViewStudio.StandardPlatform.dll"), Path.Combine(s.Studio, "UnicViewStudio.Core.dll"), true);
                Assert.Equal(0, s.Install().Code);
                // One backup folder for each build; active.xml is a file, so it isn't counted.
                Assert.Equal(2, Directory.GetDirectories(s.Backups).Length);
            }
        }

        [Fact]
        public void InstalledFileChangedByOthersStopsRestoreAndReinstall() {
            using (var s = new Sandbox()) {
                Assert.Equal(0, s.Install().Code);
                // Editing the added word list makes an installed file differ from what the tool
                // wrote.
                File.AppendAllText(s.AddedFile, "Exit\t离开\n");
                // Taken after the edit, so the snapshot check below shows that neither refusal
                // undid it.
                var before = s.Snapshot();
                var restore = s.Restore();
                Assert.Equal(1, restore.Code);
                Assert.Contains("检测到软件升级或其他修改", restore.Err);
                var install = s.Install();
                Assert.Equal(1, install.Code);
                Assert.Contains("已安装资源被其他程序修改", install.Err);
                Assert.Equal(before, s.Snapshot());
            }
        }

        [Fact]
        public void PatcherFailureLeavesTheFolderAsItWas() {
            using (var s = new Sandbox()) {
                // Text in place of a module makes the patcher fail to read it, and the error must
                // still name that module.
                File.WriteAllText(Path.Combine(s.Studio, "UnicViewStudio.WPF.Core.dll"), "not a module");
                var before = s.Snapshot();
                var (code, _, error) = s.Install();
                Assert.Equal(1, code);
                Assert.Contains("当前版本的资源结构尚不兼容", error);
                Assert.Contains("UnicViewStudio.WPF.Core.dll", error);
                Assert.Equal(before, s.Snapshot());
                // No preference is written when the patch fails.
                Assert.False(File.Exists(s.Preference));
            }
        }

        [Fact]
        public void OtherLanguageIsRefusedAndTheInstallRolledBack() {
            using (var s = new Sandbox()) {
                var before = s.Snapshot();
                // fr-FR is refused only after the installing step has run, as the output shows, so
                // this checks that a finished patch is rolled back.
                var (code, output, error) = s.Install("--language", "fr-FR");
                Assert.Equal(1, code);
                Assert.Contains("请选择 English 或简体中文", error);
                Assert.Contains("正在安装：UnicViewStudio.Core.dll", output);
                var after = s.Snapshot();
                // Only entries from before are compared; the added file and the backup record are
                // checked separately.
                Assert.All(before, file => Assert.Equal(file.Value, after[file.Key]));
                Assert.False(File.Exists(s.AddedFile));
                Assert.False(File.Exists(Path.Combine(s.Backups, "active.xml")));
                Assert.False(File.Exists(s.Preference));
            }
        }

        [Fact]
        public void RestoreRefusesAMissingRecordAndOneThatClimbsOut() {
            using (var s = new Sandbox()) {
                // Before any install there is no record to restore from.
                var missing = s.Restore();
                Assert.Equal(1, missing.Code);
                Assert.Contains("此目录没有自适应语言包的备份记录", missing.Err);
                Assert.Equal(0, s.Install().Code);
                string active = Path.Combine(s.Backups, "active.xml");
                // Relies on the record holding the added file's path in exactly this form; pointed
                // outside the folder, restore must refuse it.
                File.WriteAllText(active, File.ReadAllText(active).Replace("<Path>Languages/zh-CN.tsv</Path>", "<Path>../escape.tsv</Path>"));
                var climbing = s.Restore();
                Assert.Equal(1, climbing.Code);
                Assert.Contains("文件路径超出目标目录", climbing.Err);
            }
        }
    }
}
