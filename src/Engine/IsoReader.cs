/*
 * Opens an ISO or UDF image file and exposes its volume label, its file system name and a root
 * IsoEntry whose Loader reads a directory's entries on demand. The constructor tries UDF first and
 * then ISO 9660 with Joliet or Rock Ridge names. Whichever succeeds fills Label, FileSystem and
 * Root, and installs IsoDir or UdfDir as the loader. Each entry holds a list of byte extents in
 * the image, and data reads use the one FileStream under a lock, because its position is shared.
 * UDF parsing keeps partition maps, the metadata file's extents and embedded file data in fields
 * that Lbn, ReadEntryData and Extract use later.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace TortaRen.Engine {
    // Pure-.NET reader for ISO 9660 (+Joliet / +Rock Ridge) and UDF.
    // Directory contents are read lazily, only when a directory is opened.
    internal class IsoReader : IDisposable {
        private readonly FileStream fs;
        private const int SectorSize = 2048;

        public string FileSystem { get; private set; }
        public string Label { get; private set; }
        public IsoEntry Root { get; private set; }
        public long ImageSize { get { return fs.Length; } }

        public IsoReader(string path) {
            fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024);
            try {
                if (!TryUdf() && !TryIso9660())  // UDF takes precedence over ISO 9660
                    throw new InvalidDataException("This file is not a readable ISO image.");
            } catch { fs.Dispose(); throw; }
        }
        public void Dispose() { fs.Dispose(); }

        // ---- low-level I/O ----

        private byte[] ReadAt(long offset, int count) {
            byte[] buf = new byte[count];
            // An offset outside the file gives a zero-filled buffer, and a short read leaves the
            // tail zero. Callers parsing descriptors therefore see zeros rather than an exception.
            if (offset < 0 || offset >= fs.Length) return buf;
            lock (fs) {
                fs.Position = offset;
                int got = 0; while (got < count) { int n = fs.Read(buf, got, count - got); if (n <= 0) break; got += n; }
            }
            return buf;
        }

        private byte[] ReadExtents(List<IsoExtent> exts, long size) {
            // Data is capped at 64 MiB, so a large recorded size cannot force a huge allocation.
            // Sparse extents leave their bytes zero and only advance pos.
            if (size > 64L << 20) size = 64L << 20;
            byte[] data = new byte[size]; long pos = 0;
            foreach (var ex in exts) {
                if (pos >= size) break;
                int n = (int)Math.Min(ex.Length, size - pos);
                if (!ex.Sparse) Buffer.BlockCopy(ReadAt(ex.Offset, n), 0, data, (int)pos, n);
                pos += n;
            }
            return data;
        }

        // ---- ISO 9660 / Joliet / Rock Ridge ----

        private bool TryIso9660() {
            byte[] pvd = null, svd = null;
            // Volume descriptors start at sector 16. The scan reads at most 48 sectors and stops
            // at the first sector without "CD001" or at the set terminator, type 255.
            for (int s = 16; s < 64; s++) {
                byte[] v = ReadAt(s * (long)SectorSize, SectorSize);
                if (v[1] != 'C' || v[2] != 'D' || v[3] != '0' || v[4] != '0' || v[5] != '1') break;
                if (v[0] == 255) break;
                // The first primary descriptor (type 1) is kept. A supplementary descriptor (type
                // 2) is taken only if the escape sequence at bytes 88–90 marks Joliet level 1, 2
                // or 3.
                if (v[0] == 1 && pvd == null) pvd = v;
                else if (v[0] == 2 && v[88] == 0x25 && v[89] == 0x2F && (v[90] == 0x40 || v[90] == 0x43 || v[90] == 0x45)) svd = v;
            }
            if (pvd == null) return false;
            bool useJoliet = svd != null;
            byte[] vol = useJoliet ? svd : pvd;
            // The label is the 32-byte volume identifier at offset 40, decoded as UCS-2 big-endian
            // for Joliet, with padding nulls and spaces trimmed.
            Label = (useJoliet ? Encoding.BigEndianUnicode.GetString(vol, 40, 32) : Encoding.ASCII.GetString(vol, 40, 32)).Trim('\0', ' ');
            byte[] rootRec = new byte[34];
            // The root directory record is the 34 bytes at offset 156. Its extent LBA is read at 2
            // and its data length at 10, which are the little-endian halves of both-endian fields.
            Buffer.BlockCopy(vol, 156, rootRec, 0, 34);
            bool rr = false;
            // Rock Ridge is checked only without Joliet, by searching the root directory's first
            // sector for an SP entry or any "NM" bytes.
            if (!useJoliet) {
                uint lba = BitConverter.ToUInt32(rootRec, 2);
                byte[] first = ReadAt(lba * (long)SectorSize, SectorSize);
                rr = Encoding.ASCII.GetString(first, 0, SectorSize).Contains("SP\u0007\u0001") || Encoding.ASCII.GetString(first,0,SectorSize).Contains("NM");
            }
            FileSystem = useJoliet ? "Joliet" : (rr ? "ISO 9660 + Rock Ridge" : "ISO 9660");
            Root = new IsoEntry { Name = "", IsDir = true, Size = BitConverter.ToUInt32(rootRec, 10) };
            Root.Extents.Add(new IsoExtent { Offset = BitConverter.ToUInt32(rootRec, 2) * (long)SectorSize, Length = Root.Size });
            // The closure captures the Joliet and Rock Ridge choice, so every subdirectory is
            // parsed the same way.
            Root.Loader = e => IsoDir(e, useJoliet, rr);
            return true;
        }

        private List<IsoEntry> IsoDir(IsoEntry dir, bool joliet, bool rr) {
            var list = new List<IsoEntry>();
            byte[] data = ReadExtents(dir.Extents, dir.Size);
            int o = 0; IsoEntry open = null;
            while (o < data.Length) {
                int len = data[o];
                // A zero length byte means the rest of the sector is padding, because records do
                // not cross sector boundaries. For example, o = 3000 jumps to 4096.
                if (len == 0) { o = ((o / SectorSize) + 1) * SectorSize; continue; }
                // A record shorter than the 34-byte minimum, or one running past the buffer, ends
                // the walk.
                if (o + len > data.Length || len < 34) break;
                int nlen = data[o + 32]; byte flags = data[o + 25];
                bool isDir = (flags & 2) != 0, notLast = (flags & 0x80) != 0;
                long lba = BitConverter.ToUInt32(data, o + 2);
                long size = BitConverter.ToUInt32(data, o + 10);
                // One-byte identifiers 0 and 1 are the "." and ".." entries, which are skipped.
                if (nlen == 1) { byte id = data[o + 33]; if (id == 0 || id == 1) { o += len; continue; } }

                string name;
                // Joliet names are UCS-2 big-endian, so an odd byte length is rounded down to
                // whole characters.
                if (joliet) name = Encoding.BigEndianUnicode.GetString(data, o + 33, nlen & ~1);
                else name = Encoding.ASCII.GetString(data, o + 33, nlen);
                if (rr && !joliet) {
                    // The System Use area follows the name, plus one padding byte when the name
                    // length is even. For example, nlen 10 gives 33 + 10 + 1 = 44 bytes into the
                    // record.
                    int suStart = o + 33 + nlen + ((nlen & 1) == 0 ? 1 : 0);
                    string rn = RockRidgeName(data, suStart, o + len);
                    if (rn != null) name = rn;
                }
                // Drops the version suffix, so "README.TXT;1" becomes "README.TXT". A semicolon at
                // position 0 is kept.
                int semi = name.LastIndexOf(';'); if (semi > 0) name = name.Substring(0, semi);
                // Plain ISO names without an extension keep a trailing dot, so "MAKEFILE." becomes
                // "MAKEFILE".
                if (!isDir && name.EndsWith(".") && !joliet) name = name.TrimEnd('.');

                var ext = new IsoExtent { Offset = lba * SectorSize, Length = size };
                // multi-extent files (same name, flag bit 7 on all but last)
                if (open != null && open.Name == name) {
                    // The continuing record's size is added to the open entry, so Size covers
                    // every part in order.
                    open.Extents.Add(ext); open.Size += size;
                } else {
                    var e = new IsoEntry { Name = name, IsDir = isDir, Size = size, Modified = IsoDate(data, o + 18) };
                    e.Extents.Add(ext);
                    if (isDir) e.Loader = x => IsoDir(x, joliet, rr);
                    list.Add(e); open = e;
                }
                // An entry stays open for merging only while its records carry flag 0x80.
                if (!notLast) open = null;
                o += len;
            }
            return list;
        }

        /// <summary>
        /// Concatenates the text of every NM entry in the System Use area, so continued names join.
        /// Each entry has a two-byte signature, its length at index 2 and flags at index 4. Flags
        /// with bit 1 or 2 set (current or parent directory) add no text, and null is returned when
        /// nothing was collected.
        /// </summary>
        private static string RockRidgeName(byte[] d, int start, int end) {
            var sb = new StringBuilder();
            bool got = false;
            int p = start;
            while (p + 4 <= end) {
                int len = d[p + 2];
                if (len < 4 || p + len > end) break;
                if (d[p] == 'N' && d[p + 1] == 'M') {
                    int flags = d[p + 4];
                    if ((flags & 6) == 0) sb.Append(Encoding.UTF8.GetString(d, p + 5, len - 5));
                    got = true;
                }
                p += len;
            }
            return got && sb.Length > 0 ? sb.ToString() : null;
        }

        private static DateTime IsoDate(byte[] d, int o) {
            // The seven-byte date counts years from 1900. A month or day of 0 is raised to 1, and
            // any other invalid field gives DateTime.MinValue.
            try { return new DateTime(1900 + d[o], Math.Max(1, (int)d[o + 1]), Math.Max(1, (int)d[o + 2]), d[o + 3], d[o + 4], d[o + 5]); }
            catch { return DateTime.MinValue; }
        }

        // ---- UDF ----

        private Dictionary<int, long> partStarts = new Dictionary<int, long>();
        /// <summary>
        /// Type 1 maps point straight at a physical partition. Type 2 maps whose identifier
        /// contains "Metadata" also record the metadata file's location.
        /// </summary>
        private class PartMap { public int Type; public int PhysNumber; public bool Metadata; public long MetaFileLoc; }
        private List<PartMap> maps = new List<PartMap>();
        /// <summary>
        /// Holds file data stored inside the file entry itself. The key is the single placeholder
        /// extent with Offset -1 that FileExtents creates for it.
        /// </summary>
        private readonly Dictionary<IsoExtent, byte[]> embedded = new Dictionary<IsoExtent, byte[]>();
        /// <summary>
        /// Start sector of the first partition descriptor recorded; PhysStart uses it for unknown
        /// partition numbers.
        /// </summary>
        private long partStart;
        private List<IsoExtent> metaExtents; // UDF 2.50: file data of the Metadata file

        private bool TryUdf() {
            bool nsr = false;
            // Scans sectors 16–31 for an NSR02 or NSR03 descriptor; a sector whose identifier
            // starts with two zero bytes ends the scan.
            for (int s = 16; s < 32; s++) {
                byte[] v = ReadAt(s * (long)SectorSize, 8);
                string id = Encoding.ASCII.GetString(v, 1, 5);
                if (id == "NSR02" || id == "NSR03") { nsr = true; break; }
                if (v[1] == 0 && v[2] == 0) break;
            }
            if (!nsr) return false;

            // The anchor is read only from sector 256 and must carry tag 2. Its main descriptor
            // sequence has a byte length at 16 and a start sector at 20.
            byte[] vdp = ReadAt(256 * (long)SectorSize, SectorSize);
            if (Tag(vdp) != 2) return false;
            uint mainLen = BitConverter.ToUInt32(vdp, 16); uint mainLoc = BitConverter.ToUInt32(vdp, 20);
            byte[] fsd = null;
            // Scans at least one sector and at most 64; for example, mainLen 32768 gives 16.
            // Partition descriptors (tag 5) give the partition number at 22 and the start sector
            // at 188. The first tag 6 descriptor, the logical volume descriptor, is kept in fsd.
            for (uint s = 0; s < Math.Max(1u, mainLen / SectorSize) && s < 64; s++) {
                byte[] d = ReadAt((mainLoc + s) * (long)SectorSize, SectorSize);
                int t = Tag(d);
                if (t == 8 || t == 0) break;                       // terminator / blank
                if (t == 5) partStarts[BitConverter.ToUInt16(d, 22)] = BitConverter.ToUInt32(d, 188);
                if (t == 6 && fsd == null) fsd = d;
            }
            if (fsd == null || partStarts.Count == 0) return false;
            Label = DString(fsd, 84, 128);

            // partition maps describe how virtual LBNs map to physical sectors
            int nMaps = (int)BitConverter.ToUInt32(fsd, 268), pos = 440;
            for (int i = 0; i < nMaps && pos < SectorSize; i++) {
                int type = fsd[pos], len = fsd[pos + 1];
                var m = new PartMap { Type = type };
                if (type == 1) m.PhysNumber = BitConverter.ToUInt16(fsd, pos + 4);
                else if (type == 2) {
                    string id = Encoding.ASCII.GetString(fsd, pos + 5, 23).TrimEnd('\0');
                    m.PhysNumber = BitConverter.ToUInt16(fsd, pos + 38);
                    if (id.Contains("Metadata")) { m.Metadata = true; m.MetaFileLoc = BitConverter.ToUInt32(fsd, pos + 40); }
                }
                maps.Add(m); pos += Math.Max(len, 6);
            }
            // With no maps, one type 1 map to the first partition is assumed, so Lbn always has
            // maps[0].
            if (maps.Count == 0) maps.Add(new PartMap { Type = 1, PhysNumber = partStarts.Keys.First() });
            partStart = partStarts.Values.First();

            // UDF 2.50 metadata partitions: resolve their backing data first
            var meta = maps.FirstOrDefault(x => x.Metadata);
            if (meta != null) {
                // The metadata file entry is read straight from its physical partition and
                // resolved against that partition's start, because Lbn cannot resolve metadata
                // blocks until metaExtents is set.
                long pstart = PhysStart(meta.PhysNumber);
                byte[] icb = ReadAt((pstart + meta.MetaFileLoc) * SectorSize, SectorSize);
                long dummy;
                metaExtents = FileExtents(icb, -1, out dummy, meta.PhysNumber);
            }

            // logical volume → file set descriptor → root directory ICB
            uint rootLoc = BitConverter.ToUInt32(fsd, 252); int rootRef = BitConverter.ToUInt16(fsd, 256);
            byte[] rootIcb = ReadAt(Lbn(rootRef, rootLoc), SectorSize);
            if (Tag(rootIcb) != 256) return false;
            uint feLoc = BitConverter.ToUInt32(rootIcb, 404); int feRef = BitConverter.ToUInt16(rootIcb, 408);
            byte[] fe = ReadAt(Lbn(feRef, feLoc), SectorSize);
            int ftag = Tag(fe);
            if (ftag != 261 && ftag != 266) return false;
            long dsize;
            List<IsoExtent> exts = FileExtents(fe, feRef, out dsize);
            FileSystem = "UDF";
            // Falls back to the file set identifier at 304 when the logical volume label is empty.
            if (string.IsNullOrEmpty(Label)) Label = DString(rootIcb, 304, 32);
            Root = new IsoEntry { Name = "", IsDir = true, Size = dsize, Extents = exts };
            Root.Loader = UdfDir;
            return true;
        }

        private long PhysStart(int physNumber) {
            long s; return partStarts.TryGetValue(physNumber, out s) ? s : partStart;
        }

        /// <summary>
        /// Converts a block of the partition that partRef names into a byte offset; an out-of-range
        /// reference uses maps[0]. For the metadata map the block is found inside the metadata
        /// file's extents. With extents of 4096 and 8192 bytes, block 3 is at 6144, which is 2048
        /// bytes into the second extent. A block past the last extent gives -1, and ReadAt returns
        /// zeros for it.
        /// </summary>
        private long Lbn(int partRef, long lbn) {
            var m = (partRef >= 0 && partRef < maps.Count) ? maps[partRef] : maps[0];
            if (m.Metadata && metaExtents != null) {  // virtual allocation: metadata file
                long off = lbn * SectorSize;
                foreach (var ex in metaExtents) { if (off < ex.Length) return ex.Offset + off; off -= ex.Length; }
                return -1;
            }
            return (PhysStart(m.PhysNumber) + lbn) * SectorSize;
        }

        private static int Tag(byte[] d) { return BitConverter.ToUInt16(d, 0); }

        private List<IsoExtent> FileExtents(byte[] fe, int partRef, out long size, int physPartition = -1) {
            var exts = new List<IsoExtent>();
            int tag = Tag(fe); bool ex = tag == 266;
            // Information length, the file size in bytes, at offset 56.
            size = (long)BitConverter.ToUInt64(fe, 56);
            int lenEa = (int)BitConverter.ToUInt32(fe, ex ? 208 : 168);
            int lenAd = (int)BitConverter.ToUInt32(fe, ex ? 212 : 172);
            int adStart = (ex ? 216 : 176) + lenEa;
            // The low three ICB flag bits pick the descriptor form: 0 short (8 bytes), 1 long (16
            // bytes, with its own partition reference), 2 extended (20 bytes), 3 data embedded in
            // the entry.
            int alloc = BitConverter.ToUInt16(fe, 34) & 7;
            // With physPartition set, blocks count from that physical partition; otherwise they go
            // through Lbn for partRef.
            Func<long, long> toOff = lbn => physPartition >= 0 ? (PhysStart(physPartition) + lbn) * SectorSize : Lbn(partRef, lbn);
            if (alloc == 3) { // embedded
                exts.Add(new IsoExtent { Offset = -1, Length = lenAd });
                embedded[exts[0]] = SubArray(fe, adStart, Math.Min(lenAd, fe.Length - adStart));
                return exts;
            }
            int p = adStart, end = Math.Min(fe.Length, adStart + lenAd), guard = 0;
            // The guard stops after 10000 descriptors, so a cycle of continuation sectors cannot
            // loop forever.
            while (p < end && guard++ < 10000) {
                uint len = BitConverter.ToUInt32(fe, p);
                // The top two bits of the length give the extent type: 0 is recorded and 3 is a
                // continuation. Types 1 and 2 are marked Sparse and read as zeros.
                uint length = len & 0x3FFFFFFF;
                int type = (int)(len >> 30);
                if (length == 0) break;
                long lbn = BitConverter.ToUInt32(fe, p + 4);
                int part = partRef, step = 8;
                if (alloc == 1) { part = BitConverter.ToUInt16(fe, p + 8); step = 16; }
                else if (alloc == 2) step = 20;
                if (type == 3) {
                    // continuation: the allocation descriptors go on in
                    // another sector, which is read and appended
                    byte[] next = ReadAt(alloc == 1 ? Lbn(part, lbn) : toOff(lbn), SectorSize);
                    // The next sector's 24-byte header is dropped, and its descriptors replace the
                    // continuation descriptor at p. The new end counts from p, so p 200 and length
                    // 2048 give 2224.
                    fe = Concat(SubArray(fe, 0, p), next, 24);
                    end = p + (int)Math.Min(length, SectorSize) - 24;
                    continue;
                }
                long o = alloc == 1 ? Lbn(part, lbn) : toOff(lbn);
                exts.Add(new IsoExtent { Offset = o, Length = length, Sparse = type != 0 });
                p += step;
            }
            return exts;
        }

        private static byte[] SubArray(byte[] a, int start, int len) {
            if (len < 0) len = 0;
            var r = new byte[len]; Buffer.BlockCopy(a, start, r, 0, len); return r;
        }

        private static byte[] Concat(byte[] head, byte[] blk, int skip) {
            var r = new byte[head.Length + blk.Length - skip];
            Buffer.BlockCopy(head, 0, r, 0, head.Length);
            Buffer.BlockCopy(blk, skip, r, head.Length, blk.Length - skip);
            return r;
        }

        private byte[] ReadEntryData(IsoEntry e) {
            return e.Extents.Count == 1 && embedded.ContainsKey(e.Extents[0]) ? embedded[e.Extents[0]] : ReadExtents(e.Extents, e.Size);
        }

        private List<IsoEntry> UdfDir(IsoEntry dir) {
            var list = new List<IsoEntry>();
            byte[] data = ReadEntryData(dir);
            int o = 0;
            while (o + 38 <= data.Length) {
                // Each file identifier descriptor starts with tag 257; any other value ends the
                // list.
                if (BitConverter.ToUInt16(data, o) != 257) break;         // FID tag
                int chars = data[o + 18], idLen = data[o + 19];
                uint icbLoc = BitConverter.ToUInt32(data, o + 24);
                int icbRef = BitConverter.ToUInt16(data, o + 28);
                int iuLen = BitConverter.ToUInt16(data, o + 36);
                // Descriptors are padded to four bytes: 38 + iuLen 0 + idLen 11 = 49, which rounds
                // up to 52.
                int nameAt = o + 38 + iuLen, fidLen = (38 + iuLen + idLen + 3) & ~3;
                // Characteristic bit 8 marks the parent entry, 4 marks a deleted entry and 2 marks
                // a directory.
                bool parent = (chars & 8) != 0, deleted = (chars & 4) != 0;
                if (!parent && !deleted && idLen > 0 && nameAt + idLen <= data.Length) {
                    string name = DChars(data, nameAt, idLen);
                    try {
                        // The entry's ICB is read through Lbn with its own partition reference;
                        // ICBs that are not file entries are skipped.
                        byte[] icb = ReadAt(Lbn(icbRef, icbLoc), SectorSize); int t = Tag(icb);
                        if (t == 261 || t == 266) {
                            long sz; var exts = FileExtents(icb, icbRef, out sz);
                            int icbType = icb[27]; // 4 = directory in ICB file type too
                            bool isDir = (chars & 2) != 0 || icbType == 4;
                            var entry = new IsoEntry { Name = name, IsDir = isDir, Size = sz, Extents = exts, Modified = UdfTime(icb, t == 266 ? 92 : 84) };
                            if (isDir) entry.Loader = UdfDir;
                            list.Add(entry);
                        }
                    } catch { /* unreadable/corrupt ICB: skip the entry */ }
                }
                o += fidLen;
            }
            return list;
        }

        private static string DChars(byte[] d, int o, int len) {
            if (len <= 1) return "";
            byte comp = d[o];
            // The first byte is the compression ID: 16 (and 255 here) means UTF-16 big-endian, and
            // any other value is decoded as Latin-1 (code page 28591). len includes the ID byte.
            return comp == 16 || comp == 255
                ? Encoding.BigEndianUnicode.GetString(d, o + 1, (len - 1) & ~1)
                : Encoding.GetEncoding(28591).GetString(d, o + 1, len - 1);
        }

        private static string DString(byte[] d, int o, int size) {
            // The field's last byte holds the used length. For example, size 128 with a last byte
            // of 9 decodes bytes o through o+8; a length of 0 or one past the field gives "".
            int n = d[o + size - 1];
            return n <= 0 || n > size - 1 ? "" : DChars(d, o, n).Trim();
        }

        private static DateTime UdfTime(byte[] d, int o) {
            try {
                // The year is a 16-bit value at +2, followed by single bytes for month, day, hour,
                // minute and second. The time zone bytes at 0 are not used.
                int year = BitConverter.ToInt16(d, o + 2);
                return new DateTime(year, Math.Max(1, (int)d[o + 4]), Math.Max(1, (int)d[o + 5]), d[o + 6], d[o + 7], d[o + 8]);
            } catch { return DateTime.MinValue; }
        }

        // ---- extraction ----

        public long TotalSize(IEnumerable<IsoEntry> items, Func<IsoEntry, bool> include = null) {
            long total = 0;
            foreach (var e in items) {
                if (include != null && !include(e)) continue;
                // The include filter also applies to directories, so rejecting a directory drops
                // its whole subtree. A directory's size is the sum of its children's sizes.
                total += e.IsDir ? TotalSize(e.Children, include) : e.Size;
            }
            return total;
        }

        public void Extract(IEnumerable<IsoEntry> items, string target, Action<JobProgress> report, System.Threading.CancellationToken ct, Func<IsoEntry, bool> include = null) {
            var list = items.ToList();
            long total = TotalSize(list, include), done = 0;
            var start = DateTime.Now; int files = 0;
            Action<IsoEntry, string> walk = null;
            walk = (e, dest) => {
                ct.ThrowIfCancellationRequested();
                if (include != null && !include(e)) return;
                // Names are made safe before joining, so an entry name cannot add path separators
                // to the target.
                string safe = SafeName(e.Name), path = Path.Combine(dest, safe);
                if (e.IsDir) {
                    Directory.CreateDirectory(path);
                    // Directories return before the file counter, so files counts only written
                    // files.
                    foreach (var c in e.Children) walk(c, path); return;
                }
                using (var o = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20)) {
                    if (e.Extents.Count == 1 && embedded.ContainsKey(e.Extents[0])) {
                        // Embedded data is written up to the recorded size, and the whole size
                        // counts toward progress at once.
                        var bytes = embedded[e.Extents[0]]; o.Write(bytes, 0, (int)Math.Min(bytes.Length, e.Size)); done += e.Size;
                    } else {
                        long remaining = e.Size; var buf = new byte[1 << 20];
                        foreach (var ex in e.Extents) {
                            long n = Math.Min(ex.Length, remaining), pos = 0;
                            while (pos < n) {
                                ct.ThrowIfCancellationRequested();
                                int chunk = (int)Math.Min(buf.Length, n - pos);
                                if (ex.Sparse) Array.Clear(buf, 0, chunk);
                                else lock (fs) { fs.Position = ex.Offset + pos; chunk = fs.Read(buf, 0, chunk); }
                                // A zero-byte read before the extent's end means the image file is
                                // shorter than its directory claims.
                                if (chunk <= 0) throw new EndOfStreamException("The image ends inside " + e.Name + ": the ISO is incomplete.");
                                o.Write(buf, 0, chunk);
                                pos += chunk; done += chunk;
                                double elapsed = (DateTime.Now - start).TotalSeconds;
                                report(new JobProgress { Stage = "EXTRACTING", Percent = total > 0 ? done * 100f / total : 100, Remaining = elapsed > 2 && done > 0 ? (int)((total - done) / (done / elapsed)) : -1, Detail = e.Name });
                            }
                            remaining -= n;
                            if (remaining <= 0) break;
                        }
                    }
                }
                // Only dates after 1980 are applied, which leaves out DateTime.MinValue from
                // unreadable dates. A failure to set the time does not stop extraction.
                try { if (e.Modified > new DateTime(1980, 1, 1)) File.SetLastWriteTime(path, e.Modified); } catch { }
                files++;
            };
            foreach (var e in list) walk(e, target);
            report(new JobProgress { Stage = "EXTRACTED", Percent = 100, Log = files + " files extracted to " + target });
        }

        private static string SafeName(string n) {
            // Each character that is invalid in a file name becomes '_', so "a:b" is written as
            // "a_b".
            foreach (char c in Path.GetInvalidFileNameChars()) n = n.Replace(c, '_');
            // names made only of dots and spaces ("." / "..") would refer to the current or parent folder
            if (n.Trim('.', ' ').Length == 0) return "_";
            return string.IsNullOrWhiteSpace(n) ? "_" : n;
        }
    }
}
