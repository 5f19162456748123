/*
 * Windowed front end: a one-second timer keeps calling StartWork until the chosen folder holds
 * UnicViewStudio.WPF.exe and that copy of Studio is not running. Then it runs Engine.Install or
 * Engine.Restore on a worker thread, and each progress message is passed back to the status label
 * on the UI thread. The busy and completed flags stop a second run from starting while one is
 * active or after one has succeeded. Picking a folder or pressing a button clears completed so a
 * new run can begin.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace StudioLanguageInstaller {
    public sealed class MainForm : Form {
        readonly TextBox directory = new TextBox();
        readonly Label status = new Label();
        readonly ProgressBar progress = new ProgressBar();
        readonly Button retry = new Button(), restore = new Button(), browse = new Button(), open = new Button();
        readonly Timer timer = new Timer();
        /// <summary>
        /// busy is true only while the worker task runs. completed is set only after a successful
        /// run, and it stops the timer tick from starting the same work again.
        /// </summary>
        bool busy, completed;
        /// <summary>
        /// Language code passed to Install; the retry button resets it to zh-CN.
        /// </summary>
        string language = "zh-CN";
        /// <summary>
        /// Chooses Restore over Install. The restore button sets it, retry clears it, and browsing
        /// leaves it unchanged.
        /// </summary>
        bool restoring;

        public MainForm(string detected) {
            Text = "UnicView Studio 中文语言包";
            Font = new Font("Microsoft YaHei UI", 10);
            ClientSize = new Size(650, 370); FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen; BackColor = Color.FromArgb(247, 249, 250);
            Controls.Add(new Label { Text = "UnicView Studio · 自适应汉化", Font = new Font(Font.FontFamily, 18, FontStyle.Bold), Location = new Point(28, 24), Size = new Size(590, 38) });
            Controls.Add(new Label { Text = "自适应资源结构　·　独立中文词库　·　保留英文", Location = new Point(30, 73), Size = new Size(580, 24), ForeColor = Color.DimGray });
            Controls.Add(new Label { Text = "安装位置", Location = new Point(30, 116), AutoSize = true });
            directory.Text = detected; directory.Location = new Point(30, 145); directory.Size = new Size(488, 28); Controls.Add(directory);
            browse.Text = "选择…"; browse.Location = new Point(530, 143); browse.Size = new Size(88, 32);
            // Clears completed and restarts the timer, because StartWork stops the timer when the
            // previous path had no executable.
            browse.Click += (_, __) => { using (var d = new FolderBrowserDialog { Description = "选择 UnicView Studio 安装文件夹" }) if (d.ShowDialog(this) == DialogResult.OK) { directory.Text = d.SelectedPath; completed = false; timer.Start(); } };
            Controls.Add(browse);
            status.Text = "正在检查 Studio 位置与当前资源结构…"; status.Location = new Point(30, 194); status.Size = new Size(588, 58); Controls.Add(status);
            progress.Location = new Point(30, 258); progress.Size = new Size(588, 7); progress.Style = ProgressBarStyle.Marquee; Controls.Add(progress);
            retry.Text = "安装／重试"; retry.Location = new Point(30, 285); retry.Size = new Size(120, 36); retry.Click += (_, __) => { language = "zh-CN"; restoring = false; completed = false; StartWork(); }; Controls.Add(retry);
            restore.Text = "恢复原版"; restore.Location = new Point(164, 285); restore.Size = new Size(120, 36); restore.Click += (_, __) => { restoring = true; completed = false; StartWork(); }; Controls.Add(restore);
            open.Text = "打开 Studio"; open.Location = new Point(488, 285); open.Size = new Size(130, 36); open.Click += (_, __) => Launch(); Controls.Add(open);
            Controls.Add(new Label { Text = "先备份再安装；不修改工程文件。已打开的 Studio 需先保存并关闭。", Location = new Point(30, 338), Size = new Size(590, 22), ForeColor = Color.DimGray, Font = new Font(Font.FontFamily, 9) });
            // Polling is how work resumes on its own once Studio is closed, because StartWork
            // returns without stopping the timer in that case.
            timer.Interval = 1000; timer.Tick += (_, __) => { if (!busy && !completed) StartWork(); };
            // Closing is refused while a run is writing files.
            Shown += (_, __) => { timer.Start(); }; FormClosing += (s, e) => { if (busy) { e.Cancel = true; status.Text = "正在写入文件，请等待操作完成。"; } };
        }

        /// <summary>
        /// async void, so every failure of the run is caught here and shown rather than thrown.
        /// </summary>
        async void StartWork() {
            if (busy || completed) return;
            var path = directory.Text.Trim();
            // No executable: polling stops until the user browses to a folder or presses a button.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(Path.Combine(path, "UnicViewStudio.WPF.exe"))) { timer.Stop(); status.Text = "未自动找到 Studio，请选择安装文件夹。"; progress.Style = ProgressBarStyle.Blocks; return; }
            // The timer keeps running here, so the next tick checks again.
            if (Engine.StudioRunning(Path.GetFullPath(path))) { status.Text = "请保存工程并关闭 Studio。关闭后将自动继续，工具不会强制结束软件。"; return; }
            // The timer is stopped and the inputs are disabled before the await, so neither a tick
            // nor a click can start a second run.
            timer.Stop(); busy = true; retry.Enabled = restore.Enabled = browse.Enabled = open.Enabled = directory.Enabled = false; progress.Style = ProgressBarStyle.Marquee;
            try {
                // The engine runs off the UI thread, so report forwards each message with
                // BeginInvoke. The engine is disposed when the work finishes or throws.
                await Task.Run(() => { using (var engine = new Engine(path)) { var report = new Action<string>(message => BeginInvoke(new Action(() => status.Text = message))); if (restoring) engine.Restore(report); else engine.Install(language, true, report); } });
                // completed is set only on success; after a failure the timer stays stopped and a
                // button click is needed.
                completed = true; progress.Style = ProgressBarStyle.Blocks; progress.Value = progress.Maximum;
                if (!restoring) { status.Text = "安装完成，正在打开中文 Studio。\r\n菜单“设置 → 语言”可选 English；原生其他语言保持原有状态。"; Launch(); }
                else status.Text = "已恢复原版。备份仍保留，可再次安装中文语言包。";
            } catch (Exception ex) { status.Text = ex.Message; progress.Style = ProgressBarStyle.Blocks; MessageBox.Show(this, ex.Message, "语言包未完成", MessageBoxButtons.OK, MessageBoxIcon.Information); }
            finally { busy = false; retry.Enabled = restore.Enabled = browse.Enabled = open.Enabled = directory.Enabled = true; }
        }
        /// <summary>
        /// Uses the current text box path. A start failure is shown in a message box instead of
        /// being thrown.
        /// </summary>
        void Launch() { try { Process.Start(new ProcessStartInfo(Path.Combine(directory.Text.Trim(), "UnicViewStudio.WPF.exe")) { WorkingDirectory = directory.Text.Trim(), UseShellExecute = true }); } catch (Exception ex) { MessageBox.Show(this, ex.Message, "无法启动 Studio"); } }
    }
}
