/*
 * Entry point: a named mutex allows only one running copy. It detects the install folder, then
 * either runs install or restore from the command line with console output, or opens MainForm.
 * Exit codes are 0 for success, 1 for failure and 2 when another copy holds the mutex.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
namespace StudioLanguageInstaller {
    internal static class Program {
        /// <summary>
        /// The fixed folders are checked first: per-user Programs, then Program Files, then Program
        /// Files (x86). Next come InstallLocation values from uninstall entries whose DisplayName
        /// contains UnicView Studio, taken from HKCU then HKLM, with native and WOW6432Node keys
        /// for each. The first candidate that contains the executable wins, and an empty string is
        /// returned when none does.
        /// </summary>
        public static string Detect() {
            var candidates=new List<string>();
            candidates.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Programs","UnicView Studio"));
            candidates.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),"UnicView Studio"));
            candidates.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),"UnicView Studio"));
            foreach(var root in new[]{Registry.CurrentUser,Registry.LocalMachine}) foreach(var path in new[]{@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",@"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"}) {
                // Keys that raise SecurityException are skipped.
                try { using(var k=root.OpenSubKey(path)) { if(k==null) continue; foreach(var child in k.GetSubKeyNames()) try { using(var entry=k.OpenSubKey(child)) { var name=Convert.ToString(entry.GetValue("DisplayName")); if(name!=null && name.IndexOf("UnicView Studio",StringComparison.OrdinalIgnoreCase)>=0) { var loc=Convert.ToString(entry.GetValue("InstallLocation")); if(!string.IsNullOrWhiteSpace(loc)) candidates.Add(loc); } } } catch(SecurityException){} } } catch(SecurityException){}
            }
            return candidates.FirstOrDefault(p=>File.Exists(Path.Combine(p,"UnicViewStudio.WPF.exe")))??"";
        }
        [STAThread] static int Main(string[] args) {
            try { Console.OutputEncoding=new UTF8Encoding(false); } catch(IOException){}
            // The Local\ prefix scopes the mutex to the current session.
            bool first; using(var once=new Mutex(true,@"Local\UnicViewStudioLanguagePackTool",out first)) {
                if(!first) { if(!args.Contains("--quiet")) MessageBox.Show("语言包工具已在运行。"); return 2; }
                try {
                    var requested=Detect(); var language="zh-CN"; bool commandLine=args.Contains("--install")||args.Contains("--restore");
                    // --install-dir replaces the detected path and --language replaces zh-CN. Each
                    // consumes the following argument, and a flag in last position is ignored.
                    for(int i=0;i<args.Length;i++) if(args[i]=="--install-dir"&&i+1<args.Length) requested=args[++i]; else if(args[i]=="--language"&&i+1<args.Length) language=args[++i];
                    // --restore takes precedence when both --install and --restore appear.
                    // --no-preference passes false to Install. Studio is launched unless
                    // --no-launch is given, and SUCCESS is printed only after the engine call
                    // returns.
                    if(commandLine) { using(var engine=new Engine(requested)) { if(args.Contains("--restore")) engine.Restore(Console.WriteLine); else engine.Install(language,!args.Contains("--no-preference"),Console.WriteLine); } if(!args.Contains("--no-launch")) Process.Start(Path.Combine(requested,"UnicViewStudio.WPF.exe")); Console.WriteLine("SUCCESS"); return 0; }
                    Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); Application.Run(new MainForm(requested)); return 0;
                } catch(Exception ex) { Console.Error.WriteLine(ex.ToString()); if(!args.Contains("--quiet")) MessageBox.Show(ex.Message,"语言包未完成",MessageBoxButtons.OK,MessageBoxIcon.Information); return 1; }
                finally { once.ReleaseMutex(); }
            }
        }
    }
}
