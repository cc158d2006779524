using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using FileAuthorityDesigner.Lib;
using Microsoft.Win32.SafeHandles;

namespace FileAuthorityDesigner.DiskUsage
{
    /// <summary>
    /// Disk usage analysis. Instead of walking the directory tree, read the $MFT itself from the volume and
    /// build the folder-sum tree (TreeSize/WizTree method). One pass gathers everything.
    /// Hardlinks are summed per path: if one file has several names, each name is added separately.
    /// </summary>
    internal sealed class MftScanner
    {
        /// <summary>
        /// The root directory's record number in NTFS. Path building and summing stop here.
        /// </summary>
        public const long VolumeRecordNumber = 5;

        /// <summary>
        /// Arrays are indexed by record number and hold Count entries. Records never named or not
        /// in use keep null, false or 0.
        /// </summary>
        public sealed class Result
        {
            public string Drive;
            public DateTime ScannedAt;
            public long Elapsed;          // ms
            public int Count;

            // Indexed by MFT record number.
            public string[] Name;
            public long[] Parent;         // -1 = unknown
            public bool[] IsDir;
            public bool[] InUse;
            public long[] FileSize;       // Logical size of the record's unnamed data stream

            // Subtotals over each folder's subtree.
            public long[] Total;          // Logical total size of the self+subtree
            public long[] OnDisk;         // Allocated total size of the self+subtree
            public long[] Files;          // Number of files
            public long[] Dirs;           // Number of folders

            /// <summary>
            /// Child folder record numbers for each directory: those whose <see cref="Parent"/> is that number,
            /// sorted by <see cref="OnDisk"/> in descending order.
            /// </summary>
            public int[][] Children;

            /// <summary>Rebuild the full path by following the parent chain up to the root.</summary>
            public string PathOf(long frn)
            {
                List<string> lsParts = new List<string>();
                long nCurrent = frn;
                int nGuard = 0;
                // Stops at the root, at an unknown parent (-1), or after 1024 steps, so a cyclic
                // parent chain still ends. The root's own name is never included.
                while (nCurrent != VolumeRecordNumber && nCurrent >= 0 && nCurrent < Count && nGuard++ < 1024)
                {
                    lsParts.Insert(0, Name[nCurrent]);
                    nCurrent = Parent[nCurrent];   // Check the bounds with the next iteration
                }

                return Drive + ":\\" + string.Join("\\", lsParts.ToArray());
            }
        }

        /// <summary>
        /// Why it failed, with the Win32 error code (or a negative code for a broken volume).
        /// </summary>
        public class ScanException : Exception
        {
            public readonly int ErrorCode;
            public ScanException(string message, int nErrorCode) : base(message) { ErrorCode = nErrorCode; }
        }

        /// <param name="progress">0-100.</param>
        /// <param name="IsCancel">When it returns true, the scan stops and null is returned.</param>
        /// <exception cref="ScanException">The volume could not be opened, is not NTFS, or MFT record 0 is broken.</exception>
        public static Result Scan(string strDrive, Action<int> progress, Func<bool> IsCancel)
        {
            System.Diagnostics.Stopwatch lsw = System.Diagnostics.Stopwatch.StartNew();
            string strLetter = strDrive.Substring(0, 1).ToUpperInvariant();

            // Open the volume for raw reading.
            using (SafeFileHandle hVolume = NativeMethods.CreateFile(
                "\\\\.\\" + strLetter + ":",
                0x80000000 /*GENERIC_READ*/,
                (uint)(FileShare.Read | FileShare.Write),
                IntPtr.Zero, 3 /*OPEN_EXISTING*/, 0, IntPtr.Zero))
            {
                if (hVolume.IsInvalid)
                {
                    int nError = Marshal.GetLastWin32Error();  // Evaluate immediately (later calls would overwrite it)
                    throw new ScanException("open volume " + strLetter + ": error " + nError, nError);
                }

                using (FileStream fs = new FileStream(hVolume, FileAccess.Read, 1 << 20))
                {
                    byte[] sector = new byte[512];
                    ReadFully(fs, sector, 512);
                    // Offset 3 of the boot sector holds the 8-byte OEM id, padded with spaces.
                    if (Encoding.ASCII.GetString(sector, 3, 8) != "NTFS    ")
                    {
                        throw new ScanException("not NTFS", -1);
                    }

                    // Example: 512 bytes per sector and 8 sectors per cluster give a 4096-byte
                    // cluster. Offset 48 is the $MFT start cluster.
                    int nSector = BitConverter.ToUInt16(sector, 11);
                    long nCluster = (long)nSector * sector[13];
                    long frnMft = BitConverter.ToInt64(sector, 48);
                    sbyte nRecord = (sbyte)sector[64];
                    // Byte 64 is signed. A positive value counts clusters per record; a negative n
                    // means 2^-n bytes, e.g. -10 gives 1024.
                    int nMftSize = nRecord > 0 ? (int)(nRecord * nCluster) : 1 << -nRecord;

                    byte[] mft0 = new byte[nMftSize];
                    fs.Position = frnMft * nCluster;
                    ReadFully(fs, mft0, nMftSize);
                    // Record 0 describes $MFT itself, and its run list says where the rest of the
                    // table lies.
                    if (!Fixup(mft0, 0, nSector)) { throw new ScanException("MFT record 0 is broken", -2); }

                    long nMftSized;
                    List<KeyValuePair<long, long>> lsRuns = MftRuns(mft0, out nMftSized);
                    // Example: a 256 MiB $MFT with 1024-byte records holds 262144 records. The cap
                    // keeps the count usable as an array size.
                    int nCount = (int)Math.Min(int.MaxValue, nMftSized / nMftSize);

                    Builder builder = new Builder(nCount);

                    // Read the $MFT through the volume handle along its run list (do not open it by name).
                    byte[] buf = new byte[4 << 20];
                    // Record numbers follow the runs' order, so nFrn carries on across runs
                    // instead of restarting.
                    long nFrn = 0;
                    foreach (KeyValuePair<long, long> run in lsRuns)
                    {
                        long nRemain = run.Value * nCluster;
                        fs.Position = run.Key * nCluster;
                        while (nRemain > 0 && nFrn < nCount)
                        {
                            // Cancel is checked once per buffer, i.e. at most every 4 MiB.
                            if (IsCancel != null && IsCancel())
                            {
                                return null;
                            }

                            int nRead = ReadFully(fs, buf, (int)Math.Min(buf.Length, nRemain));
                            if (nRead <= 0) { break; }   // End of data: continue with the next run

                            for (int nAt = 0; nAt + nMftSize <= nRead && nFrn < nCount; nAt += nMftSize, nFrn++)
                            {
                                builder.Parse(buf, nAt, nSector, nFrn);
                            }

                            nRemain -= nRead;
                            if (progress != null)
                            {
                                // Max(1, ...) avoids division by zero when the table has no
                                // records.
                                progress((int)(nFrn * 100 / Math.Max(1, nCount)));
                            }
                        }
                    }

                    Result result = builder.Build(strLetter);
                    result.ScannedAt = DateTime.Now;
                    result.Elapsed = lsw.ElapsedMilliseconds;
                    return result;
                }
            }
        }

        /// <summary>
        /// Fill buf as much as it can and return the number of bytes read (Read can finish with fewer bytes).
        /// </summary>
        private static int ReadFully(Stream s, byte[] buf, int nCount)
        {
            int nTotal = 0;
            while (nTotal < nCount)
            {
                int nRead = s.Read(buf, nTotal, nCount - nTotal);
                if (nRead <= 0)
                {
                    break;
                }
                nTotal += nRead;
            }

            return nTotal;
        }

        // Update Sequence fixup (§2.3): recover the last 2 bytes of each 512-byte block from the USA.
        private static bool Fixup(byte[] b, int o, int nSector)
        {
            // Offset 4 is the update sequence array's offset and offset 6 its entry count: one
            // sequence number plus one saved word per sector.
            int nUsaOffset = BitConverter.ToUInt16(b, o + 4);
            int nUsaCount = BitConverter.ToUInt16(b, o + 6);
            // Example: a 1024-byte record on 512-byte sectors has 3 entries; at offset 48 the
            // array ends at byte 54.
            if (nUsaOffset + nUsaCount * 2 > nSector * 2 + 64)
            {
                return false;
            }

            ushort w0 = BitConverter.ToUInt16(b, o + nUsaOffset);
            // The buffer is patched in place, so a record may go through this only once. A second
            // pass would find the restored bytes where the sequence number was.
            for (int i = 1; i < nUsaCount; i++)
            {
                // The last two bytes of 512-byte block i, e.g. bytes 510-511 for i = 1 and 1022-1023
                // for i = 2.
                int nt = o + i * 512 - 2;
                if (BitConverter.ToUInt16(b, nt) != w0)
                {
                    return false;   // Parsing something with a broken tail is worse than leaving it out.
                }

                b[nt] = b[o + nUsaOffset + i * 2];
                b[nt + 1] = b[o + nUsaOffset + i * 2 + 1];
            }

            return true;
        }

        // The run list of the non-resident $DATA of record 0 (§2.5). Each run's start is relative to the previous one.
        private static List<KeyValuePair<long, long>> MftRuns(byte[] rec, out long lMftSize)
        {
            List<KeyValuePair<long, long>> runs = new List<KeyValuePair<long, long>>();   // startLCN, clusters
            lMftSize = 0;
            // Offset 20 is the first attribute; offset 24 is the bytes in use.
            int nAttr = BitConverter.ToUInt16(rec, 20);
            int nUsed = BitConverter.ToInt32(rec, 24);
            while (nAttr + 8 < nUsed)
            {
                int nType = BitConverter.ToInt32(rec, nAttr);
                if (nType == -1) break;
                int nLen = BitConverter.ToInt32(rec, nAttr + 4);
                if (nLen <= 0) break;
                // Type 128 is $DATA. Byte 8 = 1 means non-resident, and byte 9 = 0 means unnamed.
                if (nType == 128 && rec[nAttr + 8] == 1 && rec[nAttr + 9] == 0)
                {
                    // Offset 48 is the stream's real size; offset 32 is the run list's offset.
                    lMftSize = BitConverter.ToInt64(rec, nAttr + 48);
                    int nP = nAttr + BitConverter.ToUInt16(rec, nAttr + 32);
                    long nLcn = 0;
                    while (nP < nAttr + nLen && rec[nP] != 0)
                    {
                        byte nh = rec[nP];
                        // In the header byte, the low nibble is the size of the length field and
                        // the high nibble the size of the offset field. For example, 0x31 means 1
                        // length byte and 3 offset bytes.
                        int nfo = nh & 0xF, nfl = nh >> 4;
                        long nLn = 0;
                        for (int k = 0; k < nfo; k++) nLn |= (long)rec[nP + 1 + k] << (8 * k);
                        long nOff = 0;
                        for (int k = 0; k < nfl; k++) nOff |= (long)rec[nP + 1 + nfo + k] << (8 * k);
                        // The offset is signed and is sign-extended when the top bit of its last
                        // byte is set, e.g. a 1-byte 0xFF means -1.
                        if (nfl > 0 && (rec[nP + nfo + nfl] & 0x80) != 0) nOff -= 1L << (8 * nfl);
                        nLcn += nOff;
                        runs.Add(new KeyValuePair<long, long>(nLcn, nLn));
                        nP += 1 + nfo + nfl;
                    }
                }

                nAttr += nLen;
            }

            return runs;
        }

        /// <summary>Pick up name-resolved records into the arrays and sum them onto the parent folders.</summary>
        private sealed class Builder
        {
            private readonly int m_nCount;
            private readonly string[] m_name;
            private readonly long[] m_parent;
            private readonly int[] m_rank;      // 2: Win32 or Win32&DOS, 1: POSIX, 0: DOS (8.3) only, -1: no name yet
            private readonly bool[] m_isDir;
            private readonly bool[] m_inUse;
            private readonly long[] m_size;
            private readonly long[] m_alloc;
            private readonly Dictionary<long, List<KeyValuePair<long, string>>> m_links
                = new Dictionary<long, List<KeyValuePair<long, string>>>();

            public Builder(int nCount)
            {
                m_nCount = nCount;
                m_name = new string[nCount];
                m_parent = new long[nCount];
                m_rank = new int[nCount];
                m_isDir = new bool[nCount];
                m_inUse = new bool[nCount];
                m_size = new long[nCount];
                m_alloc = new long[nCount];
                // -1 marks both "no name seen" and "parent unknown".
                for (int i = 0; i < nCount; i++) { m_rank[i] = -1; m_parent[i] = -1; }
            }

            public void Parse(byte[] b, int o, int nSector, long frn)
            {
                if (b[o] != 0x46 || b[o + 1] != 0x49 || b[o + 2] != 0x4C || b[o + 3] != 0x45) { return; }  // "FILE"
                if (!Fixup(b, o, nSector)) { return; }

                int nFlags = BitConverter.ToUInt16(b, o + 22);
                if ((nFlags & 0x1) == 0) { return; }     // Records not in use are skipped entirely.

                // A non-zero base reference marks an extension record. Its attributes are credited
                // to the base record, but only the base record sets InUse and IsDir.
                long nBase = BitConverter.ToInt64(b, o + 32) & 0xFFFFFFFFFFFFL;
                long lNumber = nBase != 0 ? nBase : frn;
                // Guards against base references that point past the table.
                if (lNumber >= m_nCount) { return; }
                if (nBase == 0)
                {
                    m_inUse[lNumber] = true;
                    m_isDir[lNumber] = (nFlags & 0x2) != 0;
                }

                // Walks only the used part of the record, never more than 4096 bytes.
                int nAttrEnd = o + Math.Min(BitConverter.ToInt32(b, o + 24), 4096);

                int nAttr = o + BitConverter.ToUInt16(b, o + 20);
                while (nAttr + 8 < nAttrEnd)
                {
                    int nType = BitConverter.ToInt32(b, nAttr);
                    if (nType == -1) { break; }
                    int nLen = BitConverter.ToInt32(b, nAttr + 4);
                    // A zero or overrunning length ends the walk, so a damaged record cannot loop
                    // or read past its end.
                    if (nLen <= 0 || nAttr + nLen > nAttrEnd) { break; }

                    if (nType == 0x30 && b[nAttr + 8] == 0)      // $FILE_NAME resident
                    {
                        // Offset 20 holds the content offset. The name length at content offset 64
                        // counts UTF-16 characters.
                        int nContent = nAttr + BitConverter.ToUInt16(b, nAttr + 20);
                        long nParent = BitConverter.ToInt64(b, nContent) & 0xFFFFFFFFFFFFL;   // Low 48 bits are the record number
                        int nNameLen = b[nContent + 64];
                        // Namespace 0 is POSIX, 1 is Win32, 2 is DOS and 3 is Win32&DOS.
                        int nNameSpace = b[nContent + 65];
                        if (nNameSpace != 2)    // Exclude the 8.3 alias only.
                        {
                            string strName = Encoding.Unicode.GetString(b, nContent + 66, nNameLen * 2);
                            // AddLink must run before m_name and m_parent change, because it seeds
                            // its list with the name kept so far.
                            AddLink(lNumber, nParent, strName);
                            int nRank = nNameSpace == 0 ? 1 : 2;    // POSIX < Win32 (when there are several, keep the one that is easier for the user to read)
                            // Strictly greater, so among equal ranks the first name seen is kept.
                            if (nRank > m_rank[lNumber])
                            {
                                m_rank[lNumber] = nRank;
                                m_name[lNumber] = strName;
                                m_parent[lNumber] = nParent;
                            }
                        }
                        else if (m_rank[lNumber] < 0)           // If there is only the 8.3 alias so far, use that
                        {
                            m_rank[lNumber] = 0;
                            m_name[lNumber] = Encoding.Unicode.GetString(b, nContent + 66, nNameLen * 2);
                            m_parent[lNumber] = nParent;
                        }
                    }
                    else if (nType == 0x80 && b[nAttr + 9] == 0) // $DATA unnamed
                    {
                        if (b[nAttr + 8] == 0)                   // Resident: the content length is the size
                        {
                            // Offset 16 is the value length. A resident stream adds nothing to the
                            // allocated size.
                            m_size[lNumber] += BitConverter.ToUInt32(b, nAttr + 16);
                        }
                        else if (BitConverter.ToInt64(b, nAttr + 16) == 0)  // Pick it up from the first fragment only (so it will not count twice)
                        {
                            // Offset 48 is the real size, 40 the allocated size and 64 the
                            // compressed size.
                            m_size[lNumber] += BitConverter.ToInt64(b, nAttr + 48);   // Real size
                            // Flag 0x0001 is compressed and 0x8000 is sparse. The compressed-size
                            // field exists only when the run list starts at offset 72 or later.
                            bool IsComp = (BitConverter.ToUInt16(b, nAttr + 12) & 0x8001) != 0
                                          && BitConverter.ToUInt16(b, nAttr + 32) >= 72;
                            // Compressed or sparse streams use the compressed size; the others use the allocated size.
                            m_alloc[lNumber] += BitConverter.ToInt64(b, nAttr + (IsComp ? 64 : 40));
                        }
                    }

                    nAttr += nLen;
                }
            }

            /// <summary>
            /// Lists every distinct (parent, name) of a file once a second name turns up. A file
            /// with a single name gets no list and is summed through m_parent. No list is started
            /// while only an 8.3 alias is kept.
            /// </summary>
            private void AddLink(long nTarget, long nParent, string strName)
            {
                List<KeyValuePair<long, string>> links;
                if (!m_links.TryGetValue(nTarget, out links))
                {
                    if (m_name[nTarget] == null || m_rank[nTarget] == 0) { return; }
                    links = new List<KeyValuePair<long, string>> { new KeyValuePair<long, string>(m_parent[nTarget], m_name[nTarget]) };
                    m_links.Add(nTarget, links);
                }

                foreach (KeyValuePair<long, string> link in links)
                {
                    if (link.Key == nParent && string.Equals(link.Value, strName, StringComparison.OrdinalIgnoreCase))
                    {
                        return;     // The same name in the same folder is counted once.
                    }
                }

                links.Add(new KeyValuePair<long, string>(nParent, strName));
            }

            public Result Build(string strDrive)
            {
                Result r = new Result();
                r.Drive = strDrive;
                r.Count = m_nCount;
                r.Name = m_name;
                r.Parent = m_parent;
                r.IsDir = m_isDir;
                r.InUse = m_inUse;
                r.FileSize = m_size;
                r.Total = new long[m_nCount];
                r.OnDisk = new long[m_nCount];
                r.Files = new long[m_nCount];
                r.Dirs = new long[m_nCount];
                List<int>[] children = new List<int>[m_nCount];

                for (int frn = 0; frn < m_nCount; frn++)
                {
                    // Unused records, unnamed records and the root itself are not summed.
                    if (!m_inUse[frn] || m_name[frn] == null || frn == VolumeRecordNumber) { continue; }
                    if (m_isDir[frn])
                    {
                        long nP = m_parent[frn];
                        if (nP >= 0 && nP < m_nCount)
                        {
                            if (children[nP] == null) { children[nP] = new List<int>(); }
                            children[nP].Add(frn);
                        }

                        // Counts the folder in its parent and every ancestor, not in itself.
                        AddUp(r.Dirs, nP, 1, null, 0);
                        // This also clears Result.FileSize, which shares this array.
                        m_size[frn] = 0;    // Folders have no size of their own.
                    }
                    else
                    {
                        List<KeyValuePair<long, string>> links;
                        if (m_links.TryGetValue(frn, out links))
                        {
                            // Each distinct name adds the size and one file to its own folder
                            // chain. Example: a 100-byte file named in two folders adds 100 to
                            // each, and 200 to a common ancestor.
                            foreach (KeyValuePair<long, string> link in links)
                            {
                                AddUp(r.Total, link.Key, m_size[frn], r.Files, 1);
                            }
                        }
                        else
                        {
                            AddUp(r.Total, m_parent[frn], m_size[frn], r.Files, 1);
                        }

                        // Allocated space is added once, under the kept name only.
                        AddUp(r.OnDisk, m_parent[frn], m_alloc[frn], null, 0);
                    }
                }

                r.Children = new int[m_nCount][];
                for (int i = 0; i < m_nCount; i++)
                {
                    if (children[i] != null)
                    {
                        long[] totals = r.OnDisk;
                        // Biggest subtree first. Folders without child folders keep a null entry.
                        children[i].Sort((x, y) => totals[y].CompareTo(totals[x]));
                        r.Children[i] = children[i].ToArray();
                    }
                }

                return r;
            }

            /// <summary>
            /// Adds from p upward, so a record's totals hold only what lies below it. Stops after
            /// adding VolumeRecordNumber, at -1, at an out-of-range number, or after 1024 levels.
            /// </summary>
            private void AddUp(long[] values, long p, long value, long[] counts, long count)
            {
                int nGuard = 0;
                while (p >= 0 && p < m_nCount && nGuard++ < 1024)   // Depth limit guards against cycles
                {
                    values[p] += value;
                    if (counts != null) { counts[p] += count; }
                    if (p == VolumeRecordNumber) { break; }
                    p = m_parent[p];
                }
            }
        }
    }
}
