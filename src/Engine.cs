/*
 * Patches the translated resources into an installed copy of the studio, then reverses that on
 * request, keeping a verified backup of every replaced original. Install hashes the studio's
 * modules into a fingerprint and stages their pristine copies. An external patcher generates new
 * files from them, and a per-fingerprint backup record is written before Commit swaps the files in
 * with per-file undo copies. Restore swaps the saved originals back the same way. Every step works
 * inside a temporary stage folder in the install directory, and the active record in the backup
 * root marks which state is currently installed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using System.Xml.Serialization;
using System.Web.Script.Serialization;

namespace StudioLanguageInstaller
{
 /// <summary>
 /// Holds only the install path, so one instance can run Install and Restore repeatedly, and
 /// Dispose has nothing to release.
 /// </summary>
 public sealed class Engine:IDisposable
 {
  /// <summary>
  /// Stored as a full path with no trailing separator, because the prefix checks when the backup is
  /// moved and in Clean append the separator themselves.
  /// </summary>
  public readonly string InstallDirectory;
  string BackupRoot{get{return Path.Combine(InstallDirectory,"LanguagePackBackups");}}
  /// <summary>
  /// Points at the state of the currently installed build; Install writes it last and Restore reads
  /// it first.
  /// </summary>
  string ActiveFile{get{return Path.Combine(BackupRoot,"active.xml");}}
  public string PreferenceFile{get{return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"UnicViewStudio","LanguagePack","language.txt");}}
  readonly XmlSerializer serializer=new XmlSerializer(typeof(AdaptiveState));
  /// <summary>
  /// Fixed input set, and also the fixed order in which their hashes are joined to form the build
  /// fingerprint.
  /// </summary>
  static readonly string[] Modules={"UnicViewStudio.Core.dll","UnicViewStudio.StandardPlatform.dll","UnicViewStudio.WPF.Core.dll","UnicViewStudio.WPF.StandardPlatform.dll","UnicViewStudio.WPF.dll"};
  public Engine(string directory){InstallDirectory=Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar);}
  static bool Same(string a,string b){return string.Equals(a,b,StringComparison.OrdinalIgnoreCase);}
  /// <summary>
  /// Gives 64 uppercase hex characters for the 32-byte digest; callers compare digests through
  /// Same, so letter case never matters.
  /// </summary>
  public static string Hash(string path){using(FileStream s=File.OpenRead(path))using(SHA256 h=SHA256.Create())return BitConverter.ToString(h.ComputeHash(s)).Replace("-","");}
  static string BytesHash(byte[] bytes){using(SHA256 h=SHA256.Create())return BitConverter.ToString(h.ComputeHash(bytes)).Replace("-","");}
  /// <summary>
  /// Resolves a relative path under root and rejects rooted paths or ones that climb out, e.g. root
  /// C:\S with "../x" resolves to C:\x, which lacks the "C:\S\" prefix and throws.
  /// </summary>
  static string Safe(string root,string relative){if(Path.IsPathRooted(relative))throw new InvalidDataException("不允许绝对补丁路径");string full=Path.GetFullPath(Path.Combine(root,relative.Replace('/',Path.DirectorySeparatorChar)));if(!full.StartsWith(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("文件路径超出目标目录");return full;}
  static void Copy(string source,string destination){Directory.CreateDirectory(Path.GetDirectoryName(destination));File.Copy(source,destination,true);}
  /// <summary>
  /// An access-denied error reading a process's main module counts as running, so a process that
  /// cannot be inspected blocks changes; a process that has already exited is ignored.
  /// </summary>
  public static bool StudioRunning(string directory){foreach(Process p in Process.GetProcessesByName("UnicViewStudio.WPF")){using(p){try{if(Same(Path.GetDirectoryName(p.MainModule.FileName),directory))return true;}catch(System.ComponentModel.Win32Exception){return true;}catch(InvalidOperationException){}}}return false;}
  /// <summary>
  /// Guards both Install and Restore: the executable and all five modules must exist, and no studio
  /// process may run from this folder.
  /// </summary>
  void Check(){if(!File.Exists(Path.Combine(InstallDirectory,"UnicViewStudio.WPF.exe"))||Modules.Any(n=>!File.Exists(Safe(InstallDirectory,n))))throw new InvalidOperationException("没有找到完整的 UnicView Studio 安装，请选择正确目录。");if(StudioRunning(InstallDirectory))throw new InvalidOperationException("请先保存工程并关闭此目录中的 Studio，工具不会强制结束软件。");}
  /// <summary>
  /// Returns null when the record is absent, but throws on a record that exists and fails
  /// validation: the format must be 2 and the fingerprint non-empty hex. Every file path is passed
  /// through Safe so a record can never point outside the install directory.
  /// </summary>
  AdaptiveState ReadState(string path){if(!File.Exists(path))return null;using(FileStream s=File.OpenRead(path)){var state=(AdaptiveState)serializer.Deserialize(s);if(state.Format!=2||string.IsNullOrEmpty(state.Fingerprint)||state.Fingerprint.Any(c=>!Uri.IsHexDigit(c)))throw new InvalidDataException("备份记录格式错误");foreach(var f in state.Files)Safe(InstallDirectory,f.Path);return state;}}
  /// <summary>
  /// Writes to a unique sibling temp file and flushes it to disk before swapping it in, so readers
  /// see the old or the new content, never half of it; the finally removes the temp file when the
  /// writer or the swap fails.
  /// </summary>
  static void AtomicWrite(string path,Action<Stream> writer){Directory.CreateDirectory(Path.GetDirectoryName(path));string temp=path+"."+Guid.NewGuid().ToString("N")+".tmp";try{using(FileStream s=new FileStream(temp,FileMode.CreateNew,FileAccess.Write)){writer(s);s.Flush(true);}if(File.Exists(path))File.Replace(temp,path,null,true);else File.Move(temp,path);}finally{if(File.Exists(temp))File.Delete(temp);}}
  void SaveState(string path,AdaptiveState state){AtomicWrite(path,s=>serializer.Serialize(s,state));}
  string StateDirectory(AdaptiveState state){return Safe(BackupRoot,state.Fingerprint);}
  /// <summary>
  /// The backup copy must still hash to the recorded original, otherwise the whole operation stops
  /// rather than restoring or reusing a damaged file.
  /// </summary>
  string SavedOriginal(AdaptiveState state,AdaptiveFile file){string path=Safe(StateDirectory(state),"original/"+file.Path);if(!File.Exists(path)||!Same(Hash(path),file.OriginalHash))throw new InvalidDataException("原版备份校验失败："+file.Path);return path;}
  /// <summary>
  /// Extracts the embedded archive into stage/payload, skipping directory entries and forcing every
  /// entry through Safe. If a word list sits beside the executing assembly, it is merged over the
  /// bundled one: lines that are empty, start with #, lack a tab, or start or end with the tab are
  /// skipped. The side file wins on equal keys, e.g. bundled "Save\tA" and side "Save\tB" keep B.
  /// The result is written sorted by ordinal key without a BOM.
  /// </summary>
  string Payload(string stage){string output=Safe(stage,"payload");Directory.CreateDirectory(output);using(Stream s=Assembly.GetExecutingAssembly().GetManifestResourceStream("StudioLanguagePack.Adaptive.zip")){if(s==null)throw new InvalidDataException("工具缺少内置适配组件");using(ZipArchive archive=new ZipArchive(s,ZipArchiveMode.Read))foreach(var entry in archive.Entries){if(entry.FullName.EndsWith("/"))continue;string file=Safe(output,entry.FullName);Directory.CreateDirectory(Path.GetDirectoryName(file));using(Stream inp=entry.Open(),@out=File.Create(file))inp.CopyTo(@out);}}string patch=Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),"词库","zh-CN.tsv");if(File.Exists(patch)){var merged=new SortedDictionary<string,string>(StringComparer.Ordinal);foreach(string source in new[]{Path.Combine(output,"zh-CN.tsv"),patch})foreach(var line in File.ReadAllLines(source,Encoding.UTF8)){if(line.Length==0||line.StartsWith("#"))continue;int tab=line.IndexOf('\t');if(tab<=0||tab==line.Length-1)continue;var key=line.Substring(0,tab);if(key!="English"&&key!="Português Brasil")merged[key]=line.Substring(tab+1);}File.WriteAllLines(Path.Combine(output,"zh-CN.tsv"),merged.Select(k=>k.Key+"\t"+k.Value),new UTF8Encoding(false));}return output;}
  /// <summary>
  /// Accepts a file left by the older pack only when its current hash matches the listed sha256 or
  /// a Known variant. If originalSha256 is given, the older original must match it. Otherwise the
  /// backup.json record decides whether the file existed, and a listed original that fails its hash
  /// throws instead of returning false.
  /// </summary>
  bool LegacyOriginal(string relative,string current,string payload,out string original,out bool existed){original=null;existed=false;XDocument doc=XDocument.Load(Path.Combine(payload,"legacy.xml"));var file=doc.Root.Elements("File").FirstOrDefault(e=>(string)e.Attribute("path")==relative);if(file==null)return false;bool matches=Same(current,(string)file.Attribute("sha256"))||file.Elements("Known").Any(e=>Same(current,e.Value));if(!matches)return false;string hash=(string)file.Attribute("originalSha256");if(!string.IsNullOrEmpty(hash)){string path=Safe(InstallDirectory,"LanguagePackBackup_2.0.2/original/"+relative);if(!File.Exists(path)||!Same(Hash(path),hash))return false;original=path;existed=true;return true;}string backup=Safe(InstallDirectory,"LanguagePackBackup_2.0.2/backup.json");if(!File.Exists(backup))return false;var map=new JavaScriptSerializer().DeserializeObject(File.ReadAllText(backup,Encoding.UTF8)) as Dictionary<string,object>;if(map==null||!map.ContainsKey("files"))return false;foreach(object raw in (object[])map["files"]){var record=raw as Dictionary<string,object>;if(record==null||Convert.ToString(record["path"])!=relative)continue;existed=Convert.ToBoolean(record["existed"]);if(existed){string path=Safe(InstallDirectory,"LanguagePackBackup_2.0.2/original/"+relative);if(!File.Exists(path)||!Same(Hash(path),Convert.ToString(record["hash"])))throw new InvalidDataException("旧版备份校验失败："+relative);original=path;}return true;}return false;}
  /// <summary>
  /// Chooses the pristine source for a file. A missing file returns null with existed false. A file
  /// matching this tool's installed hash maps to its backed-up original, or to null when the
  /// install had added it. A file recognised from the older pack maps to that pack's original.
  /// Anything else is treated as the original itself.
  /// </summary>
  string Canonical(string relative,AdaptiveState active,string payload,out bool existed){string full=Safe(InstallDirectory,relative);existed=File.Exists(full);if(!existed)return null;string current=Hash(full);if(active!=null){var recorded=active.Files.FirstOrDefault(v=>v.Path==relative);if(recorded!=null&&Same(current,recorded.InstalledHash)){existed=recorded.Existed;return existed?SavedOriginal(active,recorded):null;}}string path;bool legacyExisted;if(LegacyOriginal(relative,current,payload,out path,out legacyExisted)){existed=legacyExisted;return path;}return full;}
  /// <summary>
  /// Candidates are tried in order, so a runtime under Program Files wins over DOTNET_ROOT and over
  /// one shipped inside the install folder.
  /// </summary>
  string Dotnet(){string[] candidates={Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),"dotnet","dotnet.exe"),Path.Combine(Environment.GetEnvironmentVariable("DOTNET_ROOT")??"","dotnet.exe"),Path.Combine(InstallDirectory,"dotnet.exe")};string found=candidates.FirstOrDefault(File.Exists);if(found==null)throw new InvalidOperationException("未找到 dotnet 运行时。此适配器使用 Studio 配套的 .NET Windows Desktop 9 或更新运行时。");return found;}
  /// <summary>
  /// Runs the payload's patcher with input, output and payload folders as arguments, limited to two
  /// processors. Stdout lines are forwarded as progress and stderr is kept for the failure message.
  /// After 120000 ms the process is killed. The second, untimed WaitForExit lets the
  /// redirected-output handlers finish before the exit code is read.
  /// </summary>
  void Generate(string input,string output,string payload,Action<string> progress){string exe=Path.Combine(payload,"AdaptivePatcher.dll");ProcessStartInfo start=new ProcessStartInfo(Dotnet(),Quote(exe)+" "+Quote(input)+" "+Quote(output)+" "+Quote(payload));start.WorkingDirectory=payload;start.UseShellExecute=false;start.CreateNoWindow=true;start.RedirectStandardOutput=true;start.RedirectStandardError=true;start.EnvironmentVariables["DOTNET_PROCESSOR_COUNT"]="2";var stdout=new StringBuilder();var stderr=new StringBuilder();using(Process process=new Process()){process.StartInfo=start;process.OutputDataReceived+=(sender,e)=>{if(e.Data!=null){lock(stdout)stdout.AppendLine(e.Data);progress("正在分析当前版本资源："+e.Data);}};process.ErrorDataReceived+=(sender,e)=>{if(e.Data!=null)lock(stderr)stderr.AppendLine(e.Data);};process.Start();process.BeginOutputReadLine();process.BeginErrorReadLine();if(!process.WaitForExit(120000)){process.Kill();throw new TimeoutException("资源分析超时，安装文件未改动。");}process.WaitForExit();if(process.ExitCode!=0)throw new InvalidDataException("当前版本的资源结构尚不兼容，安装文件未改动。\r\n"+stderr);}}
  /// <summary>
  /// Arguments are wrapped in quotes without escaping, so any path containing a quote is refused.
  /// </summary>
  static string Quote(string s){if(s.IndexOf('"')>=0)throw new ArgumentException("路径包含引号");return "\""+s+"\"";}
  /// <summary>
  /// Only en-US and zh-CN are accepted, written as bare UTF-8 text with no BOM.
  /// </summary>
  public void WritePreference(string culture){if(culture!="en-US"&&culture!="zh-CN")throw new ArgumentException("请选择 English 或简体中文");byte[] bytes=new UTF8Encoding(false).GetBytes(culture);AtomicWrite(PreferenceFile,s=>s.Write(bytes,0,bytes.Length));}
  /// <summary>
  /// True only when the catalog hash matches and every recorded file is present with exactly its
  /// installed hash.
  /// </summary>
  bool IsInstalled(AdaptiveState state,string hash){return state!=null&&Same(state.CatalogHash,hash)&&state.Files.All(file=>File.Exists(Safe(InstallDirectory,file.Path))&&Same(Hash(Safe(InstallDirectory,file.Path)),file.InstalledHash));}
  public void Install(string culture,bool changePreference,Action<string> progress)
  {
   Check();
   // Staging sits inside the install directory, so the final Directory.Move of the backup stays on
   // one volume.
   string stage=Path.Combine(InstallDirectory,".languagepack-v2-stage-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(stage);
   try{
    // The catalog hash is taken after the merge, so editing the side word list changes it and
    // forces a regeneration.
    string payload=Payload(stage),catalogHash=Hash(Path.Combine(payload,"zh-CN.tsv"));var active=ReadState(ActiveFile);
    // When nothing would change, only the language preference may be written.
    if(IsInstalled(active,catalogHash)){if(changePreference)WritePreference(culture);progress("当前文件与词库已经安装，无需重复修改。");return;}
    string input=Safe(stage,"input");string output=Safe(stage,"output");Directory.CreateDirectory(input);var sb=new StringBuilder();
    // The patcher always receives pristine modules via Canonical, never already-translated ones,
    // and each line "module:HASH\n" feeds the fingerprint in Modules order.
    foreach(var module in Modules){bool existed;string source=Canonical(module,active,payload,out existed);if(!existed||source==null)throw new InvalidDataException("原始程序文件不完整："+module);Copy(source,Safe(input,module));sb.Append(module).Append(':').Append(Hash(source)).Append('\n');}
    string fingerprint=BytesHash(Encoding.UTF8.GetBytes(sb.ToString()));
    // For the same build, every recorded file must be either this tool's installed version or the
    // saved original; any third state aborts before anything is written.
    if(active!=null&&Same(fingerprint,active.Fingerprint))
     foreach(var recorded in active.Files){string checkPath=Safe(InstallDirectory,recorded.Path);if(File.Exists(checkPath)){string actual=Hash(checkPath);if(!Same(actual,recorded.InstalledHash)&&(!recorded.Existed||!Same(actual,recorded.OriginalHash)))throw new IOException("已安装资源被其他程序修改，请保留该文件并先恢复原版："+recorded.Path);}}
    progress("词库已准备，正在按当前文件分析和生成语言资源。");
    Generate(input,output,payload,progress);
    var plans=new List<AdaptivePlan>();
    // Each generated file becomes a plan with a slash-separated relative path, its original, its
    // hash before install (null if absent) and its target hash; the two report files are excluded.
    foreach(string file in Directory.GetFiles(output,"*",SearchOption.AllDirectories)){string relative=file.Substring(output.Length+1).Replace('\\','/');if(relative=="patch-report.xml"||relative=="untranslated.txt")continue;string destination=Safe(InstallDirectory,relative);bool existed;string original=Canonical(relative,active,payload,out existed);plans.Add(new AdaptivePlan{Path=relative,NewFile=file,Original=original,Existed=existed,Before=File.Exists(destination)?Hash(destination):null,After=Hash(file)});}
    // An existing record for this fingerprint is reused: its originals are re-verified, their
    // installed hashes and the catalog hash are updated, and a generated file it does not list
    // aborts the install.
    string backup=Safe(BackupRoot,fingerprint),stateFile=Path.Combine(backup,"state.xml");var state=ReadState(stateFile);
    if(state==null)
    {
     // A fingerprint folder without a readable record is neither reused nor overwritten.
     if(Directory.Exists(backup))throw new InvalidDataException("该版本备份目录不完整，请保留并联系支持。");
     string newBackup=Safe(stage,"backup");Directory.CreateDirectory(newBackup);
     // The prior preference, or its absence, is saved so Restore can return to it.
     state=new AdaptiveState{Fingerprint=fingerprint,CatalogHash=catalogHash,StudioVersion=FileVersionInfo.GetVersionInfo(Safe(input,"UnicViewStudio.WPF.dll")).FileVersion,PreferenceExisted=File.Exists(PreferenceFile),Preference=File.Exists(PreferenceFile)?File.ReadAllText(PreferenceFile,Encoding.UTF8):null};
     // Files the install adds get a null original hash, which Restore uses as its signal to delete
     // them.
     foreach(var plan in plans){if(plan.Existed)Copy(plan.Original,Safe(newBackup,"original/"+plan.Path));state.Files.Add(new AdaptiveFile{Path=plan.Path,Existed=plan.Existed,OriginalHash=plan.Existed?Hash(plan.Original):null,InstalledHash=plan.After});}
     SaveState(Path.Combine(newBackup,"state.xml"),state);Directory.CreateDirectory(BackupRoot);
     if(!Path.GetFullPath(newBackup).StartsWith(InstallDirectory+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)||!Path.GetFullPath(backup).StartsWith(BackupRoot+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("备份移动路径错误");
     // The backup is assembled in the stage first, so the fingerprint folder only ever appears
     // complete.
     Directory.Move(newBackup,backup);
    }else{foreach(var file in state.Files)if(file.Existed)SavedOriginal(state,file);foreach(var plan in plans){var file=state.Files.FirstOrDefault(f=>f.Path==plan.Path)??throw new InvalidDataException("备份文件集合不同");file.InstalledHash=plan.After;}state.CatalogHash=catalogHash;}
    // Re-checks every target against its planned before-hash, catching edits made while the
    // patcher ran.
    foreach(var plan in plans){string path=Safe(InstallDirectory,plan.Path);string current=File.Exists(path)?Hash(path):null;if(!Same(current,plan.Before))throw new IOException("安装期间文件发生变化，已取消："+plan.Path);}
    // Raw preference bytes are kept so a failed commit can put back exactly what was there.
    bool hadPreference=File.Exists(PreferenceFile);byte[] preferenceBefore=hadPreference?File.ReadAllBytes(PreferenceFile):null;
    // The finish step runs inside Commit's try, so a failure writing the record, reports or
    // preference also rolls back the files; the active record is saved last.
    try{Commit(plans,stage,progress,()=>{SaveState(stateFile,state);Copy(Path.Combine(output,"patch-report.xml"),Path.Combine(backup,"适配报告.xml"));Copy(Path.Combine(output,"untranslated.txt"),Path.Combine(backup,"未翻译词条.txt"));if(changePreference)WritePreference(culture);SaveState(ActiveFile,state);});}
    catch{if(changePreference){if(hadPreference)AtomicWrite(PreferenceFile,s=>s.Write(preferenceBefore,0,preferenceBefore.Length));else if(File.Exists(PreferenceFile))File.Delete(PreferenceFile);}throw;}
    progress("已按当前版本生成中文资源。新增未识别词条保留英文；英文和原有语言入口保留。");
   }finally{Clean(stage);}
  }
  /// <summary>
  /// Applies plans in order; on any failure it reverses the completed ones newest first, copying
  /// undo files back or deleting files that were new. If a reversal itself fails, a .keep marker
  /// preserves the stage and an IOException carries every error; otherwise the original exception
  /// is rethrown.
  /// </summary>
  void Commit(List<AdaptivePlan> plans,string stage,Action<string> progress,Action finish=null)
  {
   var done=new List<AdaptivePlan>();
   // A file already at its target hash is skipped and left off the done list, so rollback never
   // touches it.
   try{foreach(var plan in plans){string destination=Safe(InstallDirectory,plan.Path);if(File.Exists(destination)&&Same(Hash(destination),plan.After))continue;Directory.CreateDirectory(Path.GetDirectoryName(destination));string undo=Safe(stage,"undo/"+plan.Path);Directory.CreateDirectory(Path.GetDirectoryName(undo));
      // The plan is added to done before verification, so a file that fails its hash check is
      // still reversed.
      if(File.Exists(destination))File.Replace(plan.NewFile,destination,undo,true);else File.Move(plan.NewFile,destination);done.Add(plan);
      if(!Same(Hash(destination),plan.After))throw new IOException("写入后校验失败："+plan.Path);progress("正在安装："+plan.Path);
     }
    if(finish!=null)finish();
   }
   catch{List<Exception> errors=new List<Exception>();foreach(var plan in done.AsEnumerable().Reverse()){try{string destination=Safe(InstallDirectory,plan.Path),undo=Safe(stage,"undo/"+plan.Path);if(File.Exists(undo))File.Copy(undo,destination,true);else if(File.Exists(destination))File.Delete(destination);}catch(Exception ex){errors.Add(ex);}}if(errors.Count>0){File.WriteAllText(Path.Combine(stage,".keep"),"Recovery required");throw new IOException("回滚未完成，请保留临时目录与备份。",new AggregateException(errors));}throw;}
  }
  public void Restore(Action<string> progress)
  {
   Check();var active=ReadState(ActiveFile);if(active==null)throw new InvalidOperationException("此目录没有自适应语言包的备份记录。");
   // Every file is checked and every original verified before anything changes; a file changed by
   // an upgrade or another tool stops the restore.
   foreach(var file in active.Files){string path=Safe(InstallDirectory,file.Path);if(File.Exists(path)){string current=Hash(path);if(!Same(current,file.InstalledHash))if(!file.Existed||!Same(current,file.OriginalHash))throw new IOException("检测到软件升级或其他修改，未恢复旧文件。请先重新安装适配当前版本："+file.Path);}if(file.Existed)SavedOriginal(active,file);}
   string stage=Path.Combine(InstallDirectory,".languagepack-v2-stage-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(stage);
   // Originals are copied into the stage first because Commit consumes NewFile by moving it, which
   // keeps the versioned backup intact.
   try{var plans=new List<AdaptivePlan>();foreach(var file in active.Files)if(file.Existed){string restorePath=Safe(stage,"restore/"+file.Path);Copy(SavedOriginal(active,file),restorePath);plans.Add(new AdaptivePlan{Path=file.Path,NewFile=restorePath,After=file.OriginalHash});}
    Commit(plans,stage,progress);
    // Files that did not exist before the install are removed only after the originals are back in
    // place.
    foreach(var file in active.Files)if(!file.Existed){string path=Safe(InstallDirectory,file.Path);if(File.Exists(path))File.Delete(path);}
    // The preference returns to its recorded text, or is deleted when none existed before the
    // install.
    if(active.PreferenceExisted){Directory.CreateDirectory(Path.GetDirectoryName(PreferenceFile));File.WriteAllText(PreferenceFile,active.Preference??"",new UTF8Encoding(false));}else if(File.Exists(PreferenceFile))File.Delete(PreferenceFile);
    progress("已恢复本次安装前的原始文件，分版本备份保留。");
   }finally{Clean(stage);}
  }
  /// <summary>
  /// Deletes only a direct child of the install directory carrying the stage prefix and no .keep
  /// marker, so a stage needed for recovery survives.
  /// </summary>
  void Clean(string path){string full=Path.GetFullPath(path);if(Same(Path.GetDirectoryName(full),InstallDirectory)&&Path.GetFileName(full).StartsWith(".languagepack-v2-stage-",StringComparison.Ordinal)&&!File.Exists(Path.Combine(full,".keep")))Directory.Delete(full,true);}
  public void Dispose(){}
 }
}
