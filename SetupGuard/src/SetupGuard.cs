/*
 * Runs one installer step, chosen by the first argument, against the target folder given as the
 * second. Main first normalizes that folder with Root, and every path read from a manifest is then
 * resolved through Safe. The install order is preflight, stage, commit, shortcuts: stage creates a
 * marked sibling folder, and commit checks the marker, hash-validates the stage and moves it into
 * place. The steps verify and uninstall read the same JSON manifest of paths and SHA-256 hashes.
 * Any exception prints its message to stderr and exits with 1.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using Microsoft.Win32;

class SetupGuard {
  static string Root(string value) {
    // Trimming the separator makes the equality checks and the later root+separator prefix tests
    // consistent; for example, C:\ becomes C:, which fails both the 8-character minimum and the
    // drive-root test.
    string p = Path.GetFullPath(value).TrimEnd(Path.DirectorySeparatorChar);
    if (p.Length < 8 || p == Path.GetPathRoot(p).TrimEnd('\\')) throw new Exception("不能安装到磁盘根目录");
    foreach (string d in new[]{Environment.GetFolderPath(Environment.SpecialFolder.Windows),Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),Environment.GetFolderPath(Environment.SpecialFolder.Personal),Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)})
      if(p.Equals(d,StringComparison.OrdinalIgnoreCase)) throw new Exception("请选择独立的软件目录");
    CheckLinks(p);
    return p;
  }
  static void CheckLinks(string p) {
    // Walks from the path up through every parent until GetDirectoryName yields null or empty, and
    // throws at any existing level that is a reparse point; levels that don't exist yet are
    // skipped.
    for(string cur=p;!string.IsNullOrEmpty(cur);cur=Path.GetDirectoryName(cur))
      if((File.Exists(cur)||Directory.Exists(cur))&&(File.GetAttributes(cur)&FileAttributes.ReparsePoint)!=0) throw new Exception("安装目录不能经过链接或重定向目录");
  }
  static string Safe(string root,string relative){
    // The prefix test after GetFullPath requires the result to lie strictly inside root, so a
    // relative path resolving to root itself also fails.
    if(Path.IsPathRooted(relative)||relative.Contains(":")||relative.Split(new[]{'/','\\'}).Any(x=>x==".."||x==".")) throw new Exception("安装清单路径无效");
    string p=Path.GetFullPath(Path.Combine(root,relative)); if(!p.StartsWith(root+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)) throw new Exception("安装清单路径越界"); CheckLinks(p); return p;
  }
  static Dictionary<string,object> Json(string file){return new JavaScriptSerializer{MaxJsonLength=16000000}.Deserialize<Dictionary<string,object>>(File.ReadAllText(file,System.Text.Encoding.UTF8));}
  static string Hash(string file){using(var f=File.OpenRead(file))using(var h=SHA256.Create())return BitConverter.ToString(h.ComputeHash(f)).Replace("-","").ToLowerInvariant();}
  static bool Running(string root,bool isolated){
    foreach(string n in new[]{"烤鱼电商工具","海妖电商工具","海曜电商工具"}) foreach(Process p in Process.GetProcessesByName(n)){
      // When isolated is false, any process with a listed name counts as running. If reading
      // MainModule throws, the process is treated as running.
      if(!isolated)return true; try{if(p.MainModule.FileName.StartsWith(root+"\\",StringComparison.OrdinalIgnoreCase))return true;}catch{return true;}
    } return false;
  }
  static void Validate(string root){
    // Throws at the first missing or mismatched file, before build.json's channel is checked;
    // missing keys also throw and reach Main.
    Dictionary<string,object> m=Json(Safe(root,"文件校验.json")); foreach(Dictionary<string,object> f in (System.Collections.IEnumerable)m["files"]){string p=Safe(root,(string)f["path"]);if(!File.Exists(p)||Hash(p)!=(string)f["sha256"])throw new Exception("文件校验失败："+f["path"]);} Dictionary<string,object> b=Json(Safe(root,"resources/app/build.json"));if((string)b["channel"]!="正式发布")throw new Exception("不是正式发行文件");
  }
  static void RemoveListed(string root){
    string mode=File.ReadAllText(Safe(root,"zendeza-install-mode.txt")).Trim(); if(mode!="normal"&&mode!="test")throw new Exception("未识别的安装目录"); if(Running(root,true))throw new Exception("海耀仍在运行，请完全退出后卸载");
    Dictionary<string,object> m=Json(Safe(root,"文件校验.json")); List<string> deletes=new List<string>();
    // Only files whose hash still matches the manifest are queued, so changed files survive. The
    // top-level executable is queued only if its hash equals the launcher's.
    foreach(Dictionary<string,object> f in (System.Collections.IEnumerable)m["files"]){string p=Safe(root,(string)f["path"]);if(File.Exists(p)&&Hash(p)==(string)f["sha256"])deletes.Add(p);} string cmd=Safe(root,"lanvevia AI 电商工具.exe"),launcher=Safe(root,"resources/app/code/desktop/brand-launcher.exe");
    // Nothing is deleted until every check and hash above has passed.
    if(File.Exists(cmd)&&File.Exists(launcher)&&Hash(cmd)==Hash(launcher))deletes.Add(cmd); foreach(string f in deletes)File.Delete(f); File.Delete(Safe(root,"文件校验.json"));File.Delete(Safe(root,"zendeza-install-mode.txt")); RemoveEmptyFolders(root);
  }
  /// <summary>
  /// Depth-first, so a folder emptied by pruning its children is removed too; root itself is never
  /// deleted.
  /// </summary>
  static void RemoveEmptyFolders(string root){foreach(string d in Directory.GetDirectories(root)){CheckLinks(d);RemoveEmptyFolders(d);if(!Directory.EnumerateFileSystemEntries(d).Any())Directory.Delete(d);}}
  /// <summary>
  /// Silently returns if the old directory is missing, lacks build.json, equals root, or names an
  /// unlisted app. A shortcut is deleted only when its target sits directly in the old directory
  /// and has a listed executable name.
  /// </summary>
  static void MigrateShortcuts(string root){using(var key=Registry.CurrentUser.OpenSubKey("Software\\Zendeza")){string old=key==null?null:key.GetValue("InstallDir")as string;if(string.IsNullOrEmpty(old)||!File.Exists(Path.Combine(old,"resources/app/build.json")))return;old=Root(old);if(old.Equals(root,StringComparison.OrdinalIgnoreCase))return;Dictionary<string,object> b=Json(Path.Combine(old,"resources/app/build.json"));if(!new[]{"烤鱼电商工具","海妖电商工具","海曜电商工具","lanvevia AI 电商工具"}.Contains((string)b["app"]))return;dynamic shell=Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));try{foreach(string name in new[]{"烤鱼电商工具.lnk","海妖电商工具.lnk","海曜电商工具.lnk"}){string link=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),name);if(File.Exists(link)){dynamic item=shell.CreateShortcut(link);try{string target=item.TargetPath;if(!string.IsNullOrEmpty(target)&&Path.GetDirectoryName(Path.GetFullPath(target)).Equals(old,StringComparison.OrdinalIgnoreCase)&&new[]{"烤鱼电商工具.exe","海妖电商工具.exe","海曜电商工具.exe"}.Contains(Path.GetFileName(target)))File.Delete(link);}finally{System.Runtime.InteropServices.Marshal.FinalReleaseComObject(item);}}}}finally{System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell);}}}
  static int Main(string[] args){
    try{ if(args.Length<2)throw new Exception("参数缺失"); string root=Root(args[1]);
      // Exit codes: 10 running, 12 mode marker already present, 13 folder not empty, 14 under
      // 2,200,000,000 bytes free.
      if(args[0]=="preflight"){bool isolated=args.Length>2&&args[2]=="test";if(Running(root,isolated))return 10;if(File.Exists(Safe(root,"zendeza-install-mode.txt")))return 12;if(Directory.Exists(root)&&Directory.EnumerateFileSystemEntries(root).Any())return 13;if(new DriveInfo(Path.GetPathRoot(root)).AvailableFreeSpace<2200000000L)return 14;return 0;}
      // The stage must be a not-yet-existing sibling named root + ".zendeza-install-"; its marker
      // records root for commit.
      if(args[0]=="stage"){string stage=Root(args[2]);if(!stage.StartsWith(root+".zendeza-install-",StringComparison.OrdinalIgnoreCase)||Directory.Exists(stage))throw new Exception("临时安装目录已存在");Directory.CreateDirectory(stage);File.WriteAllText(Path.Combine(stage,".zendeza-stage"),root);return 0;}
      // An empty existing root is removed because Directory.Move needs a missing destination; the
      // marker is deleted first so it isn't installed.
      if(args[0]=="commit"){string stage=Root(args[2]);if(!stage.StartsWith(root+".zendeza-install-",StringComparison.OrdinalIgnoreCase)||File.ReadAllText(Path.Combine(stage,".zendeza-stage"))!=root)throw new Exception("临时安装目录不匹配");Validate(stage);if(Directory.Exists(root)){if(Directory.EnumerateFileSystemEntries(root).Any())throw new Exception("安装目标已发生变化");Directory.Delete(root);}File.Delete(Path.Combine(stage,".zendeza-stage"));Directory.Move(stage,root);return 0;}
      if(args[0]=="shortcuts"){MigrateShortcuts(root);return 0;}
      if(args[0]=="verify"){Validate(root);return 0;}
      if(args[0]=="uninstall"){RemoveListed(root);return 0;}
      throw new Exception("未知操作");
    }catch(Exception e){Console.Error.WriteLine(e.Message);return 1;}
  }
}
