/*
 * Checks clipboard images and folder selections before they cross the connection, and caps the
 * memory reserved for unauthenticated connections. Image bytes pass IsSafe, which reads only
 * header fields. LatestClipboardImage keeps the newest accepted image until a consumer calls Take.
 * Collect and ExpandDrop fall back to a flat file list when no selected path is a folder.
 * Otherwise CollectFolders walks each tree with Walk under shared entry, depth and time limits,
 * and rejects repeated relative names. PreAuthBudget hands out fixed-size leases from one
 * process-wide counter.
 */
using System;
using System.IO;
namespace ClearRemote {
internal static class ClipboardImageGuard {
 /// <summary>
 /// An image must stay within all three limits: compressed size, each side in pixels, and total
 /// pixels.
 /// </summary>
 public const int MaxBytes = 10 * 1024 * 1024, MaxSide = 65535; public const long MaxPixels = 64000000;
 /// <summary>
 /// Multiplies as long so two sides of up to 65535 can't overflow. For example, 8000 by 8000 gives
 /// exactly 64,000,000 and passes, while 8001 by 8000 fails.
 /// </summary>
 internal static bool Dimensions(long w,long h){return w>0&&h>0&&w<=MaxSide&&h<=MaxSide&&w*h<=MaxPixels;}
 /// <summary>
 /// Returns the IsSafe result and logs each rejection; sending only picks the outgoing or the
 /// incoming wording.
 /// </summary>
 public static bool CheckAndLog(byte[] bytes,bool sending){if(IsSafe(bytes))return true;Log.Write(sending?"クリップボード画像は大きさの上限超過または不正な形式のため送信しません（圧縮10 MiB・1辺65535・6400万画素まで）。":"受信したクリップボード画像は大きさの上限超過または不正な形式のため破棄しました（圧縮10 MiB・1辺65535・6400万画素まで）。");return false;}
 public static bool IsSafe(byte[] b) {
  // Null input, fewer than 10 bytes or more than MaxBytes is rejected before any header byte is
  // read.
  if (b == null || b.Length < 10 || b.Length > MaxBytes) return false;
  // A fixed 16-byte prefix selects the first format, and the length check keeps the reads at
  // offsets 16 to 23 inside the array. Casting to uint turns a word with its top bit set into a
  // huge side that fails MaxSide.
  if (b.Length >= 33 && b[0]==137 && b[1]==80 && b[2]==78 && b[3]==71 && b[4]==13 && b[5]==10 && b[6]==26 && b[7]==10 &&
      Wire.GetInt32(b, 8)==13 && b[12]==73 && b[13]==72 && b[14]==68 && b[15]==82)
   return Dimensions((uint)Wire.GetInt32(b,16), (uint)Wire.GetInt32(b,20)); // 画像は復号しません
  // Anything else must start with 0xFF 0xD8. sof records whether a frame header with valid
  // dimensions has been seen.
  if (b[0] != 0xFF || b[1] != 0xD8) return false; int i = 2; bool sof = false;
  while (i < b.Length) { // JPEG: 先頭から順に全 marker を確認
   // Every segment must begin with 0xFF. Extra 0xFF fill bytes are skipped, and running out of
   // data after them rejects the image.
   if (b[i++] != 0xFF) return false; while (i < b.Length && b[i] == 0xFF) i++; if (i >= b.Length) return false;
   // 0xDA ends the scan and succeeds only if a frame header came first. 0x00 or 0xD9 rejects. 0x01
   // and 0xD0 to 0xD7 carry no length, so the loop moves straight to the next marker.
   int m = b[i++]; if (m == 0xDA) return sof; if (m == 0 || m == 0xD9) return false; if (m == 1 || (m >= 0xD0 && m <= 0xD7)) continue;
   // The big-endian length counts its own two bytes, so it must be at least 2 and fit in what
   // remains from i.
   if (i + 2 > b.Length) return false; int n = (b[i] << 8) | b[i + 1]; if (n < 2 || n > b.Length - i) return false;
   // Frame-header markers are 0xC0 to 0xCF except 0xC4, 0xC8 and 0xCC. A second one, or one too
   // short for the size fields, rejects. Height is read at i+3 and width at i+5.
   if (m >= 0xC0 && m <= 0xCF && m != 0xC4 && m != 0xC8 && m != 0xCC) { if (sof || n < 8 || !Dimensions((b[i + 5] << 8) | b[i + 6], (b[i + 3] << 8) | b[i + 4])) return false; sof = true; }
   // Skips the whole segment, length bytes included. Data that ends without 0xDA drops out of the
   // loop and is rejected.
   i += n;
  } return false;
 }
}
// 受信と描画の間は最新1件だけを保持する（連続受信の取りこぼし防止と受信バッファの蓄積防止を兼ねます）
internal sealed class LatestClipboardImage {
 /// <summary>
 /// scheduled stays true from the Offer that asked for a drain until the next Take.
 /// </summary>
 readonly object gate = new object(); byte[] pending; bool scheduled;
 /// <summary>
 /// Unsafe bytes leave pending untouched. True means the caller must arrange one Take; until then
 /// later offers only overwrite the image and return false, so three quick offers yield one Take
 /// that sees the third.
 /// </summary>
 public bool Offer(byte[] bytes) { if (!ClipboardImageGuard.IsSafe(bytes)) return false; lock (gate) { pending = bytes; if (scheduled) return false; scheduled = true; return true; } }
 /// <summary>
 /// Clearing scheduled lets the next Offer return true again. A Take with nothing pending returns
 /// null.
 /// </summary>
 public byte[] Take() { lock (gate) { byte[] bytes = pending; pending = null; scheduled = false; return bytes; } }
}

internal static class FolderTransfer {
 /// <summary>
 /// Limits on entry count, depth below each selected item, and time in milliseconds for clipboard
 /// collection and for drops.
 /// </summary>
 public const int MaxEntries = 4096, MaxDepth = 32, MaxMilliseconds = 10000, DropMilliseconds = 30000;
 public const int MaxPath = 260;
 // 子の再解析点は列挙対象から外し、ファイルは metadata だけ読む。
 internal static Func<string,FindData> FindDataForTest;
 [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
 static extern IntPtr FindFirstFileW(string path, out FindData data);
 [System.Runtime.InteropServices.DllImport("kernel32.dll")] static extern bool FindClose(IntPtr handle);
 [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential,CharSet=System.Runtime.InteropServices.CharSet.Unicode)]
 internal struct FindData {
  public System.IO.FileAttributes Attributes;
  public System.Runtime.InteropServices.ComTypes.FILETIME CreationTime,AccessTime,WriteTime;
  public uint SizeHigh,SizeLow,ReparseTag,Reserved1;
  [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr,SizeConst=260)]public string Name;
  [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr,SizeConst=14)]public string AlternateName;
 }
 /// <summary>
 /// Reads one path's metadata without opening it. A handle of -1 becomes an IOException carrying
 /// the Win32 error; a valid handle is closed at once because only the first result is used.
 /// </summary>
 internal static FindData ReadFindData(string path) { if(FindDataForTest!=null)return FindDataForTest(path);
  IntPtr h=FindFirstFileW(path,out FindData data);
  if(h==new IntPtr(-1)) throw new System.IO.IOException("項目を確認できません: "+path,new System.ComponentModel.Win32Exception(System.Runtime.InteropServices.Marshal.GetLastWin32Error()));
  FindClose(h);return data;
 }
 /// <summary>
 /// Skips only when both Directory and ReparsePoint are set and the tag equals one of the two
 /// constants or has bit 0x20000000 set. Plain directories and reparse files are kept.
 /// </summary>
 internal static bool SkipChildDirectory(FindData data) { const uint JunctionReparse=2684354563u,SymbolicLinkReparse=2684354572u;
  return (data.Attributes&(System.IO.FileAttributes.Directory|System.IO.FileAttributes.ReparsePoint))==(System.IO.FileAttributes.Directory|System.IO.FileAttributes.ReparsePoint)
   && (data.ReparseTag==JunctionReparse || data.ReparseTag==SymbolicLinkReparse || (data.ReparseTag & 0x20000000u) != 0);
 }
 static bool ContainsFolder(System.Collections.Generic.List<string> paths){foreach(string p in paths)if(System.IO.Directory.Exists(p))return true;return false;}
 // クリップボード送信の一覧採取。フォルダが無いときは従来どおりファイルだけを並べる
 public static System.Collections.Generic.List<ClipboardFileEntry> Collect(System.Collections.Generic.IEnumerable<string> paths) {
  return Collect(paths,MaxEntries,MaxDepth,MaxMilliseconds);
 }
 internal static System.Collections.Generic.List<ClipboardFileEntry> Collect(System.Collections.Generic.IEnumerable<string> paths,int maxEntries,int maxDepth,int maxMilliseconds) {
  // The stopwatch starts before anything else, so the time budget covers the folder check as well
  // as the walk.
  System.Diagnostics.Stopwatch clock=System.Diagnostics.Stopwatch.StartNew();
  System.Collections.Generic.List<string> copy=new System.Collections.Generic.List<string>(paths);
  if(!ContainsFolder(copy)){
   System.Collections.Generic.List<ClipboardFileEntry> r=new System.Collections.Generic.List<ClipboardFileEntry>();
   // Empty paths and paths that aren't existing files are skipped silently here, whereas the
   // folder path throws on them in ReadFindData.
   foreach(string p in copy) if(!string.IsNullOrEmpty(p)&&System.IO.File.Exists(p)){var fi=new System.IO.FileInfo(p);r.Add(new ClipboardFileEntry{Name=fi.Name,Path=fi.FullName,Size=fi.Length,ModifiedUtcTicks=fi.LastWriteTimeUtc.Ticks});}
   return r;
  }
  return CollectFolders(copy,clock,maxEntries,maxDepth,maxMilliseconds);
 }
 static System.Collections.Generic.List<ClipboardFileEntry> CollectFolders(System.Collections.Generic.List<string> selected,System.Diagnostics.Stopwatch clock,int maxEntries,int maxDepth,int maxMilliseconds) {
  // Folder walking is refused when the process runs as the SYSTEM account.
  using(System.Security.Principal.WindowsIdentity identity=System.Security.Principal.WindowsIdentity.GetCurrent())
   if(identity.IsSystem) throw new System.IO.IOException("フォルダの確認には、サインインしている利用者の権限が必要です。");
  System.Collections.Generic.List<ClipboardFileEntry> result=new System.Collections.Generic.List<ClipboardFileEntry>();
  System.Collections.Generic.HashSet<string> names=new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
  foreach(string p in selected) {
   CheckTime(clock,maxMilliseconds);
   string full;
   // Only a too-long path gets the relocation message; other GetFullPath failures propagate
   // unchanged.
   try{full=System.IO.Path.GetFullPath(p);}catch(System.IO.PathTooLongException e){throw new System.IO.PathTooLongException("元のフォルダの場所と名前が長すぎます。短い場所へ移してください。",e);}
   full=full.TrimEnd(System.IO.Path.DirectorySeparatorChar,System.IO.Path.AltDirectorySeparatorChar);
   // After trimming, a drive root such as C:\ becomes C:, which equals its trimmed root, so whole
   // drives are rejected.
   if(string.Equals(full.TrimEnd(System.IO.Path.DirectorySeparatorChar,System.IO.Path.AltDirectorySeparatorChar),System.IO.Path.GetPathRoot(full).TrimEnd(System.IO.Path.DirectorySeparatorChar,System.IO.Path.AltDirectorySeparatorChar),System.StringComparison.OrdinalIgnoreCase)) throw new System.IO.IOException("ドライブ全体は送れません。送るフォルダを選んでください。");
   string name=System.IO.Path.GetFileName(full), dir;
   // Only the leaf name's validity matters here; the dummy stage and the resulting path are
   // discarded.
   if(!TransferPaths.TryRelativePath(name,@"C:\",out dir)) throw new System.IO.IOException("この名前では送信できません: "+name);
   Walk(full,name,0,result,names,clock,maxEntries,maxDepth,maxMilliseconds);
  }
  return result;
 }
 static void CheckTime(System.Diagnostics.Stopwatch clock,int maximum){if(clock.ElapsedMilliseconds>=maximum)throw new System.IO.IOException("フォルダの確認に時間がかかっています（約"+(maximum/1000)+"秒）。送る項目を分けて、もう一度お試しください。");}
 static void Walk(string path,string name,int depth,System.Collections.Generic.List<ClipboardFileEntry> result,System.Collections.Generic.HashSet<string> names,System.Diagnostics.Stopwatch clock,int maxEntries,int maxDepth,int maxMilliseconds) {
  CheckTime(clock,maxMilliseconds);
  if(path.Length>=MaxPath)throw new System.IO.PathTooLongException("元のフォルダの場所と名前が長すぎます。短い場所へ移してください: "+name);
  // 子の再解析点は外部を参照しうるので辿らず一覧にも出さない
  FindData data=ReadFindData(path);if(!(depth==0||!SkipChildDirectory(data))) return;
  // Depth 0 is the selected item, so with 32 the deepest entry has 33 name parts, the same part
  // limit TryRelativePath applies.
  if(depth>maxDepth)throw new System.IO.IOException("フォルダが深すぎます（"+maxDepth+"階層まで）: "+name);
  // Checked before adding, so at most maxEntries entries are collected.
  if(result.Count>=maxEntries)throw new System.IO.IOException("項目が多すぎます（"+maxEntries+"個まで）。分けて送ってください。");
  string full;
  // names ignores case, so two selected folders with the same leaf name, or Docs and DOCS in one
  // parent, are rejected.
  if(!TransferPaths.TryRelativePath(name,@"C:\",out full) || !names.Add(name))
   throw new System.IO.IOException("同じ名前が重なるか、送信できない名前が含まれています: "+name);
  bool directory=0 != (data.Attributes & System.IO.FileAttributes.Directory);
  ClipboardFileEntry entry=new ClipboardFileEntry();
  entry.IsDirectory=directory;entry.Name=name;entry.Path=path;
  // The 64-bit size is rebuilt from its halves, and a file whose size doesn't fit a long is
  // refused.
  ulong bytes=((ulong)data.SizeHigh<<32)|data.SizeLow;if(!directory&&bytes>long.MaxValue)throw new System.IO.IOException("ファイルが大きすぎます: "+name);
  // The low FILETIME word is an int, so it is cast to uint to stop sign extension overwriting the
  // high word. Directories record size 0.
  entry.Size=directory?0:(long)bytes;entry.ModifiedUtcTicks=System.DateTime.FromFileTimeUtc(((long)data.WriteTime.dwHighDateTime<<32)|(uint)data.WriteTime.dwLowDateTime).Ticks;
  result.Add(entry);
  // Child names join with a backslash, so Docs becomes Docs\a.txt one level down.
  if(directory)
   foreach(string child in System.IO.Directory.EnumerateFileSystemEntries(path))
    Walk(child,name+@"\"+System.IO.Path.GetFileName(child),depth+1,result,names,clock,maxEntries,maxDepth,maxMilliseconds);
  CheckTime(clock,maxMilliseconds);
 }
 // ドロップ一覧展開。フォルダ無しは従来どおりファイルごとに1つ
 public static FolderDropPlan ExpandDrop(System.Collections.Generic.IEnumerable<string> paths,string destination,System.Func<string,string,string> combine){
  // Every failure, including argument and access errors, is rethrown as an IOException whose
  // message embeds the original one.
  try { return ExpandDropCore(paths,destination,combine); } catch(Exception e) { throw new System.IO.IOException("送る項目を確認できませんでした（"+e.Message+"）。",e); }
 }
 static FolderDropPlan ExpandDropCore(System.Collections.Generic.IEnumerable<string> paths,string destination,System.Func<string,string,string> combine){
  System.Diagnostics.Stopwatch clock=System.Diagnostics.Stopwatch.StartNew();
  System.Collections.Generic.List<string> copy=new System.Collections.Generic.List<string>(paths);
  // Folder drops use the same walk as clipboard collection, with the longer DropMilliseconds
  // budget.
  if(ContainsFolder(copy)) return MakeDropPlan(CollectFolders(copy,clock,MaxEntries,MaxDepth,DropMilliseconds),destination,combine);
  FolderDropPlan plan=new FolderDropPlan();
  // Each file maps to its leaf name under destination. A size that can't be read adds nothing to
  // the total instead of failing the drop.
  foreach(string p in copy) if(System.IO.File.Exists(p)){plan.Files.Add(new System.Collections.Generic.KeyValuePair<string,string>(p,combine(destination,System.IO.Path.GetFileName(p))));try{plan.TotalBytes+=new System.IO.FileInfo(p).Length;}catch{}}
  return plan;
 }
 // 列挙済み一覧 → ドロップ計画（合計サイズのオーバーフローは拒否する）
 internal static FolderDropPlan MakeDropPlan(System.Collections.Generic.List<ClipboardFileEntry> entries,string destination,System.Func<string,string,string> combine){
  FolderDropPlan plan=new FolderDropPlan();
  // Top-level folder names, those without a backslash, go to the notice list.
  foreach(ClipboardFileEntry entry in entries){if(entry.IsDirectory){plan.HasFolders=true;if(entry.Name.IndexOf('\\')<0)plan.FolderNames.Add(entry.Name);}}
  foreach(ClipboardFileEntry entry in entries){if(entry.IsDirectory){plan.HasFolders=true;continue;}
   // Targets keep the relative path, so Docs\a.txt lands at destination\Docs\a.txt. The length
   // limit applies only when folders are present.
   string target=combine(destination,entry.Name);if(plan.HasFolders&&target.Length>=MaxPath)throw new System.IO.PathTooLongException("送り先の場所と名前が長すぎます。短い場所を選んでください: "+entry.Name);
   // Overflow is tested before adding, so TotalBytes can't wrap.
   plan.Files.Add(new System.Collections.Generic.KeyValuePair<string,string>(entry.Path,target));if(long.MaxValue-plan.TotalBytes<entry.Size)throw new System.IO.IOException("合計サイズが大きすぎます。分けて送ってください。");plan.TotalBytes+=entry.Size;}
  return plan;
 }
}
/// <summary>
/// FolderNotice is empty without folders; otherwise it names the top-level folders.
/// </summary>
internal sealed class FolderDropPlan { public readonly System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string,string>> Files=new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string,string>>(); public readonly System.Collections.Generic.List<string> FolderNames=new System.Collections.Generic.List<string>(); public long TotalBytes; public bool HasFolders; public string FolderNotice { get { return HasFolders?"送るフォルダ: "+string.Join("、",FolderNames.ToArray())+"\n\n同じ名前のフォルダがあれば中に合わせて入れ、同じ名前のファイルは (2) を付けて残します。\n空のフォルダは送信できません。\n\n":""; } } }
// 認証前の受信予算。1接続 131 072 バイトを 256 接続分（33 554 432）まで予約し、
// Lease の Dispose で一度だけ解放する。
internal static class PreAuthBudget {
 internal const int PerConnection=131072,Capacity=33554432;
 static int reserved;internal static int Reserved{get{return System.Threading.Volatile.Read(ref reserved);}}
 internal static Lease Acquire() {
  int observed,next;
  // Compare-and-swap loop: the reservation commits only if no other thread changed the count since
  // it was read; otherwise it retries.
  do{ observed=Reserved;
   // At 255 leases the count is 33,423,360, which equals Capacity minus PerConnection and still
   // passes. The 257th concurrent call therefore throws.
   if(observed>Capacity-PerConnection) throw new System.IO.IOException("認証前の受信容量を超えました");
   next=observed+PerConnection;
  } while(System.Threading.Interlocked.CompareExchange(ref reserved,next,observed)!=observed);
  return new Lease();
 }
 internal sealed class Lease:System.IDisposable {
  /// <summary>
  /// Exchange lets only the first Dispose return the reservation, so disposing twice can't lower
  /// the count further.
  /// </summary>
  int held=1;public void Dispose(){if(System.Threading.Interlocked.Exchange(ref held,0)!=0){System.Threading.Interlocked.Add(ref reserved,-PerConnection);}}
 }
}
}
