/*
 * Builds a ZIP copy of project trees streamed from a Linux process and checks the result against
 * what that process reported. StreamCommand runs the process and hands its output to a consumer,
 * which is first Inventory, then Digests, then AddFiles. Inventory fills Entries and the running
 * totals, and the other two steps look up paths there, so it must run first. Write adds folders
 * and links, lets the caller add file data, then marks every central-directory entry as Unix-made
 * through ProjectZip. Verify rereads the archive against Entries, and the static helpers pick
 * names, resolve volumes, check free space and format sizes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;

namespace HullCFD {
    internal sealed class ProjectCopy {
        /// <summary>
        /// Strict decoding with no byte-order mark, so invalid UTF-8 in names, fields or link
        /// targets throws instead of being replaced.
        /// </summary>
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
        /// <summary>
        /// One inventoried item: Kind is 'd', 'f' or 'l', and Mode holds the Unix type bits plus
        /// permissions exactly as stored in the high 16 bits of the ZIP attributes.
        /// </summary>
        internal sealed class Entry {
            internal string Name, Digest, LinkTarget;
            internal char Kind;
            internal long Size;
            internal int Mode;
        }
        [DllImport("kernel32.dll", SetLastError=true, CharSet=CharSet.Unicode)]
        private static extern SafeFileHandle CreateFile(string path,uint access,uint share,IntPtr security,uint creation,uint flags,IntPtr template);
        [DllImport("kernel32.dll", SetLastError=true, CharSet=CharSet.Unicode)]
        private static extern uint GetFinalPathNameByHandle(SafeFileHandle handle,StringBuilder path,uint capacity,uint flags);
        [DllImport("kernel32.dll", SetLastError=true, CharSet=CharSet.Unicode)]
        private static extern bool GetDiskFreeSpaceEx(string directory,out ulong free,out ulong total,out ulong unused);
        /// <summary>
        /// Keyed by ZIP member name in ordinal order, so a folder key such as "p/a/" always sorts
        /// before its own children, such as "p/a/x", and is created first.
        /// </summary>
        internal readonly SortedDictionary<string,Entry> Entries = new SortedDictionary<string,Entry>(StringComparer.Ordinal);
        /// <summary>
        /// Bytes sums file sizes and link-target lengths; Required estimates ZIP space per entry as
        /// size plus 2% plus 1024 plus six bytes per name byte, so a 5000-byte "p/a.txt" adds
        /// 5000+100+1024+42=6166.
        /// </summary>
        internal long Bytes, Required;
        /// <summary>
        /// The caller's start info must redirect input, output and error. The timeout counts total
        /// run time, not idle time, and output is polled every 100 ms.
        /// </summary>
        internal static void StreamCommand(Host host,ProcessStartInfo start,Action<Stream> consume,int seconds) {
            using(Process process=new Process { StartInfo=start }) {
                process.Start();
                // Closing input at once tells the process no input will arrive, so it cannot wait
                // on it.
                process.StandardInput.Close();
                // Error output is drained concurrently so a full error pipe cannot stall the
                // process while output is consumed.
                Task<string> stderr=process.StandardError.ReadToEndAsync();
                Task read=Task.Run(()=>consume(process.StandardOutput.BaseStream));
                Stopwatch clock=Stopwatch.StartNew();
                try {
                    // Keeps looping until both the consumer has finished and the process has
                    // exited; either alone is not enough.
                    while(!read.IsCompleted||!process.WaitForExit(0)) {
                        // A failed consumer rethrows its own exception at once rather than waiting
                        // for the process or the timeout.
                        if(read.IsFaulted) read.GetAwaiter().GetResult();
                        if(host.Cancelled) throw new OperationCanceledException("Project copy cancelled.");
                        if(clock.Elapsed.TotalSeconds>seconds) throw new TimeoutException("Reading the earlier projects timed out.");
                        Thread.Sleep(100);
                    }
                    // Consumer errors surface before the exit code is judged, and error text is
                    // added to the failure message.
                    read.GetAwaiter().GetResult();
                    string error=stderr.GetAwaiter().GetResult().Trim();
                    if(process.ExitCode!=0) throw new IOException("Reading the earlier projects failed. "+error);
                } finally { if(!process.HasExited) { process.Kill(); process.WaitForExit(); } try { read.GetAwaiter().GetResult(); } catch {} }
            }
        }
        /// <summary>
        /// Splits decoded text into fields, each ended by a NUL character. An empty stream yields
        /// nothing, and text after the last NUL throws.
        /// </summary>
        private static IEnumerable<string> Fields(Stream input) {
            // The reader leaves the stream open, so disposing it does not close the process
            // output.
            using(StreamReader reader=new StreamReader(input,Utf8,false,65536,true)) { StringBuilder field=new StringBuilder(); char[] buffer=new char[32768];
                for(int count; (count=reader.Read(buffer,0,buffer.Length))>0;) for(int i=0;i<count;++i) if(buffer[i]==0) { yield return field.ToString(); field.Length=0; } else field.Append(buffer[i]);
                if(field.Length!=0) throw new InvalidDataException("An incomplete Linux file record was returned."); }
        }
        /// <summary>
        /// Returns the next field of the current record, treating a missing one as a truncated
        /// record.
        /// </summary>
        private static string Part(IEnumerator<string> fields) { if(!fields.MoveNext()) throw new InvalidDataException("A project file record is incomplete."); return fields.Current; }
        /// <summary>
        /// Maps "." to the prefix itself and "./a/b" to "prefix/a/b". It rejects backslashes and
        /// empty, "." or ".." segments, so "./a//b" and "./" both throw.
        /// </summary>
        private static string Member(string prefix,string path) {
            if(path==".") return prefix;
            if(!path.StartsWith("./",StringComparison.Ordinal) || path.Contains("\\") || path.Substring(2).Split('/').Any(s=>s.Length==0||s=="."||s=="..")) throw new InvalidDataException("The project contains a path that cannot be stored in this ZIP.");
            return prefix+"/"+path.Substring(2);
        }
        /// <summary>
        /// Each record has five fields: type, path, size, link target and octal mode. With "d" and
        /// mode "755" (493), Mode becomes 0x4000|493 = 0x41ED and the name gets a trailing "/".
        /// </summary>
        internal void Inventory(string prefix,Stream stream) {
            using(IEnumerator<string> fields=Fields(stream).GetEnumerator()) while(fields.MoveNext()) {
                string type=fields.Current, path=Member(prefix,Part(fields)); long size=long.Parse(Part(fields),CultureInfo.InvariantCulture); string link=Part(fields), modeText=Part(fields); int mode=Convert.ToInt32(modeText,8);
                // 4095 is octal 7777, the permission and special bits only.
                if(mode<0||mode>4095) throw new InvalidDataException("The Linux project returned an invalid file mode.");
                // An empty type field throws on type[0] before the type checks. Folders keep size
                // 0 whatever size was reported.
                Entry e=new Entry { Kind=type[0],Name=path }; if(type=="d") { e.Name+="/"; e.Mode=0x4000|mode; }
                else if(type=="f") { e.Size=size; e.Mode=0x8000|mode; }
                else if(type=="l") { e.Mode=0xA000|mode; e.LinkTarget=link; byte[] bytes=Utf8.GetBytes(link); e.Size=bytes.Length; using(MemoryStream m=new MemoryStream(bytes)) e.Digest=Host.Hash(m); }
                else throw new InvalidDataException("A project contains a special Linux file that cannot be saved in a ZIP: "+path);
                // A duplicate name throws from Add, and checked arithmetic turns overflow into an
                // exception.
                Entries.Add(e.Name,e); Bytes=checked(Bytes+e.Size);
                // The estimate is compared elsewhere with free space; its operands are long, so a
                // large name count cannot overflow int.
                Required=checked(Required+e.Size+e.Size/50+1024+6L*Utf8.GetByteCount(e.Name));
            }
        }
        /// <summary>
        /// Each field is 64 digest characters, two spaces, then the path, and length 67 guarantees
        /// a non-empty path. A path that is unknown, not a file, or already given a digest counts
        /// as a change.
        /// </summary>
        internal void Digests(string prefix,Stream stream) {
            foreach(string line in Fields(stream)) { if(line.Length<67||line.Substring(64,2)!="  ") throw new InvalidDataException("A project checksum is incomplete."); Entry e; if(!Entries.TryGetValue(Member(prefix,line.Substring(66)),out e)||e.Kind!='f'||e.Digest!=null) throw new IOException("An earlier project changed during the copy."); e.Digest=line.Substring(0,64); }
        }
        /// <summary>
        /// CreateNew refuses an existing file. UnixCreator runs only after the archive is disposed,
        /// because the central directory it patches is written on dispose.
        /// </summary>
        internal void Write(Host host,string path,Action<ZipArchive> addFiles) {
            using(FileStream output=new FileStream(path,FileMode.CreateNew,FileAccess.Write,FileShare.None))
            using(ZipArchive archive=new ZipArchive(output,ZipArchiveMode.Create)) { AddFoldersAndLinks(host,archive); addFiles(archive); }
            ProjectZip.UnixCreator(path,Entries.Count,true);
        }
        /// <summary>
        /// Folders and links are stored uncompressed before any file data. A link's content is its
        /// UTF-8 target, matching the size and digest Inventory gave it.
        /// </summary>
        private void AddFoldersAndLinks(Host host,ZipArchive archive) {
            foreach(Entry item in Entries.Values) {
                if(host.Cancelled) throw new OperationCanceledException("Project copy cancelled.");
                if(item.Kind=='f') continue;
                ZipArchiveEntry e=archive.CreateEntry(item.Name,CompressionLevel.NoCompression);
                // 0x10 adds the DOS directory attribute beside the Unix mode, for readers that
                // ignore the high bits.
                if(item.Kind=='d') { e.ExternalAttributes=item.Mode<<16|0x10; continue; }
                // For link and file types the shift sets the sign bit, so the stored int is
                // negative; Verify reads it back through uint.
                e.ExternalAttributes=item.Mode<<16;
                byte[] target=Utf8.GetBytes(item.LinkTarget);
                using(Stream stream=e.Open()) stream.Write(target,0,target.Length);
            }
        }
        /// <summary>
        /// Reads bytes up to a NUL and decodes them. Null means the stream ended cleanly between
        /// records, and only when allowEnd is set; an end partway through a field throws.
        /// </summary>
        private static string FileField(BufferedStream source,bool allowEnd) {
            using(MemoryStream text=new MemoryStream()) {
                int next;
                while((next=source.ReadByte())>0) {
                    if(text.Length>65536) throw new InvalidDataException("A project file header is too long.");
                    text.WriteByte((byte)next);
                }
                if(next==0) return Utf8.GetString(text.ToArray());
                if(allowEnd && text.Length==0) return null;
                throw new EndOfStreamException("The project file header is incomplete.");
            }
        }
        /// <summary>
        /// The stream repeats records of path, NUL, decimal size, NUL, then exactly that many
        /// content bytes. Each must match an inventoried file of the same size and appear once.
        /// </summary>
        internal void AddFiles(Host host,string prefix,Stream stream,ZipArchive archive) {
            HashSet<string> found=new HashSet<string>(StringComparer.Ordinal); byte[] buffer=new byte[131072];
            using(BufferedStream input=new BufferedStream(stream,65536)) {
                string path;
                while((path=FileField(input,true))!=null) {
                    string name=Member(prefix,path); long bytes; Entry e;
                    // NumberStyles.None accepts digits only, so a sign, spaces or separators count
                    // as a change.
                    if(!long.TryParse(FileField(input,false),NumberStyles.None,CultureInfo.InvariantCulture,out bytes) || !Entries.TryGetValue(name,out e) || e.Kind!='f' || e.Size!=bytes || !found.Add(name)) throw new InvalidDataException("A project file changed while it was being saved: "+name);
                    ZipArchiveEntry output=archive.CreateEntry(name,CompressionLevel.Optimal);
                    output.ExternalAttributes=e.Mode<<16;
                    using(Stream destination=output.Open()) while(bytes>0) {
                        if(host.Cancelled) throw new OperationCanceledException("Project copy cancelled.");
                        // Reads are capped at the remaining size so the next record's header is
                        // never consumed as content.
                        int count=input.Read(buffer,0,(int)Math.Min(buffer.Length,bytes)); if(count==0) throw new EndOfStreamException("The earlier project file is incomplete: "+name);
                        destination.Write(buffer,0,count); bytes-=count;
                    }
                }
            }
            // Only files under "prefix/" are counted, so a prefix of "p" does not also count files
            // of "p2".
            if(found.Count!=Entries.Values.Count(item=>item.Kind=='f' && item.Name.StartsWith(prefix+"/",StringComparison.Ordinal)))
                throw new InvalidDataException("A project file disappeared while the ZIP was being written.");
        }
        /// <summary>
        /// Checks the Unix creator byte first, then every entry: known name, no repeat, size, mode
        /// and content. Folders must be empty, other entries must hash to their Digest, and all
        /// entries together must match Entries and Bytes.
        /// </summary>
        internal void Verify(Host host,string path) {
            HashSet<string> found=new HashSet<string>(StringComparer.Ordinal);
            ProjectZip.UnixCreator(path,Entries.Count,false);
            using(FileStream input=File.OpenRead(path)) using(ZipArchive archive=new ZipArchive(input,ZipArchiveMode.Read)) {
                long total=0;
                foreach(ZipArchiveEntry item in archive.Entries) {
                    if(host.Cancelled) throw new OperationCanceledException("Project copy cancelled.");
                    Entry expected;
                    if(!Entries.TryGetValue(item.FullName,out expected) || !found.Add(item.FullName) || item.Length!=expected.Size) throw new InvalidDataException("The ZIP's project file list or size differs from the source.");
                    // Shifting as uint avoids sign extension from the negative attribute values
                    // written for files and links.
                    if((int)(((uint)item.ExternalAttributes)>>16)!=expected.Mode) throw new InvalidDataException("The ZIP changed a Linux project file type or permissions: "+expected.Name);
                    using(Stream data=item.Open()) if((expected.Kind=='d' ? data.ReadByte()!=-1 : Host.Hash(data)!=expected.Digest)) throw new InvalidDataException("The saved project failed verification: "+expected.Name);
                    total+=item.Length;
                }
                if(found.Count!=Entries.Count || total!=Bytes) throw new InvalidDataException("The ZIP is missing project data.");
            }
        }
        /// <summary>
        /// Tries the dated name, then " (1)", " (2)" and so on, until no file or folder has that
        /// name; Write's CreateNew still rejects one created in the meantime.
        /// </summary>
        internal static string AvailableName(string folder) {
            string head="HullCFD earlier projects "+DateTime.Now.ToString("yyyy-MM-dd"); for(int n=0;;++n) { string name=Path.Combine(folder,head+(n==0?String.Empty:" ("+n+")")+".zip"); if(!File.Exists(name)&&!Directory.Exists(name)) return name; }
        }
        /// <summary>
        /// Opens with no access rights, full sharing, open-existing and backup semantics, the flag
        /// Windows needs to open a folder. volumeFormat is passed straight to
        /// GetFinalPathNameByHandle.
        /// </summary>
        internal static string FinalDirectory(string directory,uint volumeFormat=0) {
            using(SafeFileHandle handle=CreateFile(directory,0,7,IntPtr.Zero,3,0x02000000,IntPtr.Zero)) {
                if(handle.IsInvalid) throw new IOException("The project-copy folder could not be opened: "+directory);
                // Ask Windows for its actual object path instead of guessing what a UNC prefix means.
                StringBuilder value=new StringBuilder(512); uint length=GetFinalPathNameByHandle(handle,value,(uint)value.Capacity,volumeFormat);
                // When the buffer is too small the return is the size needed, so one retry uses
                // that capacity.
                if(length>=(uint)value.Capacity) {
                    value.EnsureCapacity(checked((int)length+1));
                    length=GetFinalPathNameByHandle(handle,value,(uint)value.Capacity,volumeFormat);
                }
                if(length==0 || length>=(uint)value.Capacity) throw new IOException("The project's Windows storage location could not be verified.");
                string result=value.ToString();
                // "\\?\UNC\server\share" becomes "\\server\share", and "\\?\C:\x" becomes "C:\x".
                if(result.StartsWith(@"\\?\UNC\",StringComparison.OrdinalIgnoreCase)) result=@"\\"+result.Substring(8);
                else if(result.StartsWith(@"\\?\",StringComparison.Ordinal)) result=result.Substring(4);
                if(result.StartsWith(@"\\",StringComparison.Ordinal)) {
                    string[] parts=result.Substring(2).Split('\\');
                    // A path through this machine's administrative share, such as
                    // "\\localhost\d$\work", becomes the local "d:\work".
                    if(parts.Length>=2 && (string.Equals(parts[0],Environment.MachineName,StringComparison.OrdinalIgnoreCase) || string.Equals(parts[0],"localhost",StringComparison.OrdinalIgnoreCase) || parts[0]=="127.0.0.1") && parts[1].Length==2 && char.IsLetter(parts[1][0]) && parts[1][1]=='$')
                        result=parts[1][0]+":\\"+string.Join("\\",parts.Skip(2));
                }
                // Trimming turns a drive root "C:\" into "C:".
                return result.TrimEnd('\\');
            }
        }
        /// <summary>
        /// A network path gives its "\\server\share" root; a local one gives its volume's GUID
        /// name.
        /// </summary>
        internal static string Volume(string directory) {
            string value=FinalDirectory(directory);
            if(value.StartsWith(@"\\",StringComparison.Ordinal)) return Path.GetPathRoot(value);
            // Format 1 gives the volume GUID name, so one local volume gives the same value
            // through any drive letter or mount point. It is asked of the local path found above,
            // as a handle opened through this machine's administrative share has no GUID name.
            string physical=FinalDirectory(value,1); int slash=physical.IndexOf('\\');
            // With the "\\?\" prefix already stripped, the first segment is the volume name.
            return slash<0 ? physical : physical.Substring(0,slash);
        }
        /// <summary>
        /// Matches, case-insensitively, the two UNC hosts through which Windows exposes WSL file
        /// systems.
        /// </summary>
        internal static bool IsGuestShare(string directory) {
            return directory.StartsWith(@"\\wsl$\",StringComparison.OrdinalIgnoreCase) || directory.StartsWith(@"\\wsl.localhost\",StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Reports space available to the caller on the volume of the path's parent folder, clamped
        /// to long.MaxValue.
        /// </summary>
        internal static long Free(string path) {
            ulong free,total,unused;
            if(!GetDiskFreeSpaceEx(Path.GetDirectoryName(path),out free,out total,out unused)) throw new IOException("The destination's free space could not be checked.");
            return (long)Math.Min(long.MaxValue,free);
        }
        /// <summary>
        /// Uses binary units and the current culture: 1610612736 gives "1.50 GiB", 5242880 "5.0
        /// MiB", and anything below 1 MiB whole bytes.
        /// </summary>
        internal static string Format(long n) {
            return n>=1024L*1024*1024 ? (n/1024.0/1024/1024).ToString("0.00")+" GiB" : n>=1024*1024 ? (n/1024.0/1024).ToString("0.0")+" MiB" : n.ToString("N0")+" bytes";
        }
    }
    internal static class ProjectZip {
        /// <summary>
        /// Write mode sets the host byte of the first `entries` central-directory headers to 3,
        /// Unix, so readers treat the high attribute bits as a Unix mode. Read mode requires that
        /// byte instead.
        /// </summary>
        internal static void UnixCreator(string path,int entries,bool write) {
            using(FileStream file=new FileStream(path,FileMode.Open,write ? FileAccess.ReadWrite : FileAccess.Read,FileShare.Read))
            using(BinaryReader reader=new BinaryReader(file)) {
                // Assumes no archive comment, so the end record is exactly the last 22 bytes.
                long end=file.Length-22; if(end<0) throw new InvalidDataException("The project ZIP is incomplete.");
                file.Position=end; if(reader.ReadUInt32()!=0x06054B50) throw new InvalidDataException("The project ZIP has no end record.");
                // count takes the directory's byte size at +12 and offset its start at +16.
                file.Position=end+12; long count=reader.ReadUInt32(),offset=reader.ReadUInt32();
                // All-ones values mean the real ones are in the ZIP64 end record, found through
                // the 20-byte locator before the end record.
                if(count==0xFFFFFFFFL || offset==0xFFFFFFFFL) {
                    file.Position=end-20; if(reader.ReadUInt32()!=0x07064B50) throw new InvalidDataException("The project ZIP64 locator is missing.");
                    file.Position+=4; long e64=reader.ReadInt64();
                    // The 56-byte ZIP64 end record must lie wholly before the locator.
                    if(e64<0 || e64>end-20-56) throw new InvalidDataException("The project ZIP64 directory offset is invalid.");
                    file.Position=e64; if(reader.ReadUInt32()!=0x06064B50) throw new InvalidDataException("The project ZIP64 end record is missing.");
                    // The ZIP64 record holds the directory's size at +40 and its offset at +48.
                    file.Position=e64+40; count=reader.ReadInt64(); offset=reader.ReadInt64();
                }
                if(offset<0 || count<0 || count>end || offset>end-count) throw new InvalidDataException("The project ZIP directory is outside the archive.");
                long final=offset+count;
                // Each header is 46 fixed bytes plus name, extra and comment lengths read at +28,
                // which gives the next header's position.
                for(int i=0;i<entries;++i) {
                    file.Position=offset; if(final-offset<46 || reader.ReadUInt32()!=0x02014B50) throw new InvalidDataException("The project ZIP directory entry is incomplete.");
                    file.Position=offset+5;
                    if(write) file.WriteByte(3); else if(reader.ReadByte()!=3) throw new InvalidDataException("The project ZIP does not identify Linux file metadata.");
                    file.Position=offset+28; int name=reader.ReadUInt16(),extra=reader.ReadUInt16(),comment=reader.ReadUInt16(); offset+=46+name+extra+comment;
                }
                // Landing exactly at the directory's end proves the archive has neither more nor
                // fewer entries than expected.
                if(offset!=final) throw new InvalidDataException("The project ZIP directory differs from the earlier workspace.");
            }
        }
    }
}
