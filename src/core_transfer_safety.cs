/*
 * Checks the relative names in a received clipboard file list, maps them under a staging folder,
 * and replaces the running executable in place. TryLeafName checks one name part and joins it
 * under a folder; TryRelativePath applies it to each backslash-separated part. PlanStage runs
 * ValidateEntries over the whole list, then AddStageEntry checks lengths against the real stage
 * and records each target and each top-level root. In UpdateSwap, Restore does nothing unless
 * Install reached its replace step.
 */
using System;
using System.IO;
namespace ClearRemote {
internal static class TransferPaths {
 const int MaxUsablePath = 259; // .NET の古いAPIが使えるパス上限は NUL 込みで 260 文字
 /// <summary>
 /// Builds the path one part at a time from the stage root, so .. or an empty part from a doubled
 /// backslash fails. For example, Docs\a.txt under C:\ gives C:\Docs\a.txt. Up to 33 parts and a
 /// final length under 260 are allowed, and path API exceptions become false.
 /// </summary>
 public static bool TryRelativePath(string relative,string stage,out string full){full=null;if(string.IsNullOrEmpty(relative)||relative.Length>=FolderTransfer.MaxPath||relative.IndexOf('/')>=0)return false;try{if(Path.IsPathRooted(relative))return false;string root=Path.GetFullPath(stage).TrimEnd('\\')+@"\",path=root;string[] parts=relative.Split('\\');if(parts.Length>33)return false;foreach(string part in parts)if(!TryLeafName(part,path,out path))return false;if(path.Length>=FolderTransfer.MaxPath||!path.StartsWith(root,StringComparison.OrdinalIgnoreCase))return false;full=path;return true;}catch(ArgumentException){return false;}catch(NotSupportedException){return false;}catch(System.IO.PathTooLongException){return false;}}
 // 相対パスと葉名を1個ずつ検証し、各項目の親フォルダが一覧にあることも確かめる
 public static void ValidateEntries(ClipboardFileOffer offer){if(offer.Tree.Count==0)return;if(offer.EntryCount>FolderTransfer.MaxEntries)throw new System.IO.IOException("コピーした項目が多すぎます（4096個まで）。分けてコピーしてください。");
  // Flat file names are preloaded as non-directories, so a tree entry that reuses one counts as a
  // duplicate, and none of them can be a parent.
  var dirs=new System.Collections.Generic.Dictionary<string,bool>(System.StringComparer.OrdinalIgnoreCase);long totalBytes=0;foreach(ClipboardFileEntry entry in offer.Files)dirs[entry.Name]=false;string full;
  foreach(ClipboardFileEntry entry in offer.Tree){if(!TryRelativePath(entry.Name,@"C:\",out full))throw new System.IO.IOException(entry.Name!=null&&entry.Name.Length>=FolderTransfer.MaxPath?"コピーしたフォルダの場所と名前が長すぎます。短くしてください。":"コピーしたフォルダに使えない名前が含まれています。");
   ValidateEntry(entry,dirs,ref totalBytes);}
  // Runs after every entry is recorded, so order doesn't matter. A top-level entry must be a
  // directory, and Docs\a.txt needs a Docs entry marked as a directory.
  foreach(ClipboardFileEntry entry in offer.Tree){int slash=entry.Name.LastIndexOf('\\');bool parent;if(slash<0?!entry.IsDirectory:!dirs.TryGetValue(entry.Name.Substring(0,slash),out parent)||!parent)throw new System.IO.IOException("コピーした一覧に、親フォルダの情報がありません。もう一度コピーしてください。");}
 }
 /// <summary>
 /// Rejects an empty or overlong source path, control characters, negative sizes, a directory with
 /// nonzero size and any repeated name. The running sum is checked for overflow before it grows.
 /// </summary>
 static void ValidateEntry(ClipboardFileEntry entry,System.Collections.Generic.Dictionary<string,bool> names,ref long bytes){if(string.IsNullOrEmpty(entry.Path)||entry.Path.Length>=FolderTransfer.MaxPath||entry.Path.IndexOfAny(new[]{'\0','\r','\n','\t'})>=0||entry.Size<0||(entry.IsDirectory&&entry.Size!=0)||names.ContainsKey(entry.Name))throw new System.IO.IOException("コピーした一覧に、同じ名前や読み取れない項目が含まれています。");names.Add(entry.Name,entry.IsDirectory);if(long.MaxValue-bytes<entry.Size)throw new System.IO.IOException("コピーした項目の合計サイズが大きすぎます。");bytes+=entry.Size;}
 // 相対パスを検証し、受信先の場所を含めた長さ確認つきで受け取り計画を組み立てる
 public static ClipboardStagePlan PlanStage(ClipboardFileOffer offer,string stage){ValidateEntries(offer);ClipboardStagePlan plan=new ClipboardStagePlan();foreach(ClipboardFileEntry entry in offer.Tree)AddStageEntry(plan,entry,stage);return plan;}
 static void AddStageEntry(ClipboardStagePlan plan,ClipboardFileEntry entry,string stage){
  // The length is checked first, so an overlong entry gets the length message rather than the
  // invalid-name one.
  if(Path.GetFullPath(stage).TrimEnd('\\').Length+1+entry.Name.Length>=FolderTransfer.MaxPath)throw new System.IO.PathTooLongException(StageLengthMessage(stage)+" 対象: "+entry.Name);
  string full;if(!TryRelativePath(entry.Name,stage,out full))throw new System.IO.IOException("受信先に作れないフォルダ名が含まれています。");
  // ファイルは一時保存名（18文字）の分も入るか先に確認する
  if(!entry.IsDirectory&&(Path.GetDirectoryName(full).Length+1+18)>=FolderTransfer.MaxPath)throw new System.IO.PathTooLongException(StageLengthMessage(stage)+" 対象: "+entry.Name);
  plan.Entries.Add(new System.Collections.Generic.KeyValuePair<ClipboardFileEntry,string>(entry,full));
  // Only top-level entries become Roots.
  if(entry.Name.IndexOf('\\')<0)plan.Roots.Add(full);}
 // 受信前準備の長さ制限（一覧の計画と同じ数値）
 internal static string StageLengthMessage(string stage){int basePart=Path.GetFullPath(stage).TrimEnd('\\').Length+1,nameLimit=Math.Max(0,MaxUsablePath-basePart),folderLimit=Math.Max(0,nameLimit-19);return "受信先で名前が長すぎます。この受信先では、選んだフォルダ名からファイル名まで"+nameLimit+"文字以内、ファイル名の前のフォルダ部分は"+folderLimit+"文字以内にしてください（一時保存用の名前の分を含む制限です）。";}
 /// <summary>
 /// Reserved device names are matched on the part before the first dot, trimmed and upper-cased, so
 /// con.txt is refused. COM and LPT also need a listed fourth character. The joined path must stay
 /// under dir.
 /// </summary>
 public static bool TryLeafName(string name,string dir,out string full){full=null;if(string.IsNullOrEmpty(name)||string.IsNullOrEmpty(dir)||name=="."||name==".."||name.EndsWith(".",StringComparison.Ordinal)||name.EndsWith(" ",StringComparison.Ordinal)||name.IndexOfAny(Path.GetInvalidFileNameChars())>=0)return false;try{if(Path.IsPathRooted(name)||Path.GetFileName(name)!=name)return false;string bare=name.Split('.')[0],n=bare.TrimEnd(' ').ToUpperInvariant();if(n=="CON"||n=="PRN"||n=="AUX"||n=="NUL"||n=="CLOCK$"||n=="CONIN$"||n=="CONOUT$"||n.Length==4&&(n.StartsWith("COM")||n.StartsWith("LPT"))&&"123456789¹²³".IndexOf(n[3])>=0)return false;string root=Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar)+Path.DirectorySeparatorChar,joined=Path.GetFullPath(Path.Combine(root,name));if(!joined.StartsWith(root,StringComparison.OrdinalIgnoreCase))return false;full=joined;return true;}catch(ArgumentException){return false;}catch(NotSupportedException){return false;}catch(System.IO.PathTooLongException){return false;}}
}
internal sealed class ClipboardStagePlan {
 public readonly System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<ClipboardFileEntry,string>> Entries=new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<ClipboardFileEntry,string>>();
 public readonly System.Collections.Generic.List<string> Roots=new System.Collections.Generic.List<string>();
}
// exe（自分自身）を同じフォルダで置き換える手順。.new へ複写して書き出し、File.Replace で旧 exe を .bak に残して入れ替える。
// 入れ替えに失敗したときは .bak から戻す。
internal sealed class UpdateSwap {
 /// <summary>
 /// attempted is set just before the replace loop, so Restore acts only once Install has got that
 /// far.
 /// </summary>
 readonly string target; bool attempted; internal static Action<string> PhaseForTest;
 public UpdateSwap(string path){target=path;}
 static void Phase(string phase){if(PhaseForTest!=null)PhaseForTest(phase);}
 // 複写してディスクまで書き出す
 static void CopyFlushed(string source,string destination){using(var src=new System.IO.FileStream(source,System.IO.FileMode.Open,System.IO.FileAccess.Read,System.IO.FileShare.Read))using(var dst=new System.IO.FileStream(destination,System.IO.FileMode.Create,System.IO.FileAccess.Write,System.IO.FileShare.None)){src.CopyTo(dst);Phase("copied");dst.Flush(true);}}
 // 置換はロックが外れるまで 500 ms 間隔で最大10回試す（.bak ができていれば再試行しない）
 public void Install(string source){CopyFlushed(source,target+".new");Phase("staged");if(System.IO.File.Exists(target+".bak")&&System.IO.File.Exists(target))System.IO.File.Delete(target+".bak");attempted=true;for(int tries=0;;++tries){try{Phase("replace");System.IO.File.Replace(target+".new",target,target+".bak");Phase("replaced");break;}catch(Exception e){if(!(e is System.IO.IOException)&&!(e is System.UnauthorizedAccessException))throw;if(System.IO.File.Exists(target+".bak")||tries>=9)throw;System.Threading.Thread.Sleep(500);}}}
 // .bak から旧 exe を戻す（同じく最大10回試す）
 public void Restore(){if(!attempted||!System.IO.File.Exists(target+".bak"))return;for(int tries=0;;++tries){try{if(System.IO.File.Exists(target+".new"))System.IO.File.SetAttributes(target+".new",System.IO.FileAttributes.Normal);CopyFlushed(target+".bak",target+".new");if(System.IO.File.Exists(target))System.IO.File.Replace(target+".new",target,null);else System.IO.File.Move(target+".new",target);break;}catch(Exception e){if(!(e is System.IO.IOException)&&!(e is System.UnauthorizedAccessException))throw;if(tries>=9)throw;System.Threading.Thread.Sleep(500);}}}
 /// <summary>
 /// A failed deletion is logged instead of thrown.
 /// </summary>
 public void CleanStage() {
  try{System.IO.File.Delete(target+".new");}catch(Exception e) {
   Log.Write("更新の一時ファイルを残します: "+e.Message);
  }
 }
}
}
