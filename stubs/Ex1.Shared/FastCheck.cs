// Stand-in for the outside library Ex1.Shared (not available): only the members this program calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using OpenMcdf;

namespace Ex1.Shared
{
    /// <summary>
    /// Tells from a file's own structure whether it needs a password to open.
    /// </summary>
    public static class FastCheck
    {
        private const string PROTECTED = "-1";
        private const string NOT_PROTECTED = "-2";
        private const string BAD_FILE = "-7";

        // The 32-byte padding of the PDF standard security handler (an empty password padded).
        private static readonly byte[] s_pdfPadding =
        {
            0x28, 0xBF, 0x4E, 0x5E, 0x4E, 0x75, 0x8A, 0x41, 0x64, 0x00, 0x4E, 0x56, 0xFF, 0xFA, 0x01, 0x08,
            0x2E, 0x2E, 0x00, 0xB6, 0xD0, 0x68, 0x3E, 0x80, 0x2F, 0x0C, 0xA9, 0xFE, 0x64, 0x53, 0x69, 0x7A
        };

        /// <summary>
        /// Checks a file of a kind (EXCEL, WORD, PPOINT, ZIP, PDF). Element 0 is the code: "-1"
        /// needs a password (or a certificate, or rights management), "-2" opens without one, "-7"
        /// is damaged or not of its kind. Element 1 is a note key or "". Opening or reading
        /// failures (access denied, in use) are thrown.
        /// </summary>
        public static string[] Check(string path, string kind)
        {
            using (FileStream file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                try
                {
                    switch (kind)
                    {
                        case "ZIP":
                            List<KeyValuePair<string, bool>> entries = ZipEntries(file);
                            return Answer(entries == null ? BAD_FILE : entries.Any(e => e.Value) ? PROTECTED : NOT_PROTECTED);
                        case "PDF":
                            return CheckPdf(file);
                        case "EXCEL":
                        case "WORD":
                        case "PPOINT":
                            return CheckOffice(file, kind);
                        default:
                            return Answer(BAD_FILE);
                    }
                }
                catch (Exception ex) when (!(ex is IOException) || ex is EndOfStreamException)
                {
                    // A structure that does not hold together.
                    return Answer(BAD_FILE);
                }
            }
        }

        private static string[] Answer(string code, string note = "")
        {
            return new string[] { code, note };
        }

        // ---- ZIP ----

        /// <summary>The names of a zip's entries and whether each is encrypted (flag bit 0), from its central directory; null when the file is no zip.</summary>
        private static List<KeyValuePair<string, bool>> ZipEntries(Stream file)
        {
            int nTail = (int)Math.Min(file.Length, 22 + 65535);
            byte[] tail = ReadAt(file, file.Length - nTail, nTail);
            int nEnd = -1;
            for (int i = nTail - 22; i >= 0 && nEnd < 0; i--)
            {
                if (U32(tail, i) == 0x06054b50)
                {
                    nEnd = i;
                }
            }
            if (nEnd < 0)
            {
                return null;
            }
            long lCount = U16(tail, nEnd + 10);
            long lSize = U32(tail, nEnd + 12);
            long lOffset = U32(tail, nEnd + 16);
            if ((lOffset == 0xFFFFFFFF || lCount == 0xFFFF) && nEnd >= 20 && U32(tail, nEnd - 20) == 0x07064b50)
            {
                // ZIP64: the real figures are in the ZIP64 end record the locator points to.
                byte[] end64 = ReadAt(file, (long)U64(tail, nEnd - 12), 56);
                if (U32(end64, 0) != 0x06064b50)
                {
                    return null;
                }
                lCount = (long)U64(end64, 32);
                lSize = (long)U64(end64, 40);
                lOffset = (long)U64(end64, 48);
            }

            byte[] directory = ReadAt(file, lOffset, (int)lSize);
            List<KeyValuePair<string, bool>> entries = new List<KeyValuePair<string, bool>>();
            int nAt = 0;
            for (long l = 0; l < lCount; l++)
            {
                if (U32(directory, nAt) != 0x02014b50)
                {
                    return null;
                }
                int nFlags = U16(directory, nAt + 8);
                int nName = U16(directory, nAt + 28);
                string strName = Encoding.UTF8.GetString(directory, nAt + 46, nName);
                entries.Add(new KeyValuePair<string, bool>(strName, (nFlags & 1) != 0));
                nAt += 46 + nName + U16(directory, nAt + 30) + U16(directory, nAt + 32);
            }
            return entries;
        }

        // ---- Office ----

        private static string[] CheckOffice(FileStream file, string kind)
        {
            byte[] head = ReadAt(file, 0, (int)Math.Min(8, file.Length));
            if (head.Length >= 4 && U32(head, 0) == 0x04034b50)
            {
                // Open XML: a plain package. An encrypted one is a compound file (below).
                List<KeyValuePair<string, bool>> entries = ZipEntries(file);
                return Answer(entries != null && entries.Any(e => e.Key == "[Content_Types].xml") ? NOT_PROTECTED : BAD_FILE);
            }
            if (head.Length < 8 || U64(head, 0) != 0xE11AB1A1E011CFD0)
            {
                return Answer(BAD_FILE);
            }

            file.Position = 0;
            using (RootStorage root = RootStorage.Open(file, StorageModeFlags.LeaveOpen))
            {
                if (Names(root).Any(n => n.IndexOf("DRM", StringComparison.Ordinal) >= 0))
                {
                    return Answer(PROTECTED, "CLS_ALL_MSG_IRM");   // rights management (DataSpaces DRM transform, DRMContent)
                }
                if (root.ContainsEntry("EncryptionInfo") && root.ContainsEntry("EncryptedPackage"))
                {
                    return Answer(PROTECTED);   // Open XML encrypted with a password
                }

                CfbStream stream;
                switch (kind)
                {
                    case "WORD":
                        // FIB: fEncrypted is bit 8 of the flags at offset 10.
                        if (!root.TryOpenStream("WordDocument", out stream))
                        {
                            return Answer(BAD_FILE);
                        }
                        using (stream)
                        {
                            return Answer((ReadAt(stream, 0, 12)[11] & 0x01) != 0 ? PROTECTED : NOT_PROTECTED);
                        }
                    case "EXCEL":
                        // BIFF: a FILEPASS record (0x002F) before the end (0x000A) of the workbook globals.
                        if (!root.TryOpenStream("Workbook", out stream) && !root.TryOpenStream("Book", out stream))
                        {
                            return Answer(BAD_FILE);
                        }
                        using (stream)
                        {
                            byte[] record = new byte[4];
                            while (stream.Read(record, 0, 4) == 4)
                            {
                                int nType = U16(record, 0);
                                if (nType == 0x002F)
                                {
                                    return Answer(PROTECTED);
                                }
                                if (nType == 0x000A)
                                {
                                    break;
                                }
                                stream.Seek(U16(record, 2), SeekOrigin.Current);
                            }
                            return Answer(NOT_PROTECTED);
                        }
                    default:
                        // PowerPoint: the CurrentUserAtom's header token tells an encrypted document.
                        if (!root.ContainsEntry("PowerPoint Document") || !root.TryOpenStream("Current User", out stream))
                        {
                            return Answer(BAD_FILE);
                        }
                        using (stream)
                        {
                            uint nToken = U32(ReadAt(stream, 0, 16), 12);
                            return Answer(nToken == 0xF3D1C4DF ? PROTECTED : nToken == 0xE391C05F ? NOT_PROTECTED : BAD_FILE);
                        }
                }
            }
        }

        /// <summary>The names of every storage and stream in the compound file.</summary>
        private static IEnumerable<string> Names(Storage storage)
        {
            foreach (EntryInfo entry in storage.EnumerateEntries())
            {
                yield return entry.Name;
                if (entry.Type == EntryType.Storage)
                {
                    foreach (string strName in Names(storage.OpenStorage(entry.Name)))
                    {
                        yield return strName;
                    }
                }
            }
        }

        // ---- PDF ----

        private static string[] CheckPdf(FileStream file)
        {
            Encoding latin1 = Encoding.GetEncoding(28591);
            string strHead = latin1.GetString(ReadAt(file, 0, (int)Math.Min(1024, file.Length)));
            int nTail = (int)Math.Min(file.Length, 2048);
            string strTail = latin1.GetString(ReadAt(file, file.Length - nTail, nTail));
            Match start = Regex.Match(strTail, @"startxref\s+(\d+)\s+%%EOF(?![\s\S]*startxref)");
            long lXref;
            if (strHead.IndexOf("%PDF-", StringComparison.Ordinal) < 0 || !start.Success
                || !long.TryParse(start.Groups[1].Value, out lXref) || lXref >= file.Length)
            {
                return Answer(BAD_FILE);
            }

            // The last trailer: after the xref table, or the dictionary of the xref stream.
            string strXref = latin1.GetString(ReadAt(file, lXref, (int)Math.Min(file.Length - lXref, 1 << 20))).TrimStart();
            int nTrailer = strXref.StartsWith("xref", StringComparison.Ordinal) ? strXref.IndexOf("trailer", StringComparison.Ordinal)
                : Regex.IsMatch(strXref, @"^\d+\s+\d+\s+obj\s*<<") ? 0 : -1;
            string strTrailer = nTrailer < 0 ? "" : Dictionary(strXref, strXref.IndexOf("<<", nTrailer, StringComparison.Ordinal));
            Match encrypt = Regex.Match(strTrailer, @"/Encrypt\s*(?:(\d+)\s+(\d+)\s+R|(<<))");
            if (!encrypt.Success)
            {
                return Answer(strTrailer.Length > 0 ? NOT_PROTECTED : BAD_FILE);
            }

            string strEncrypt = encrypt.Groups[3].Success
                ? Dictionary(strTrailer, encrypt.Groups[3].Index)
                : FindObject(file, latin1, encrypt.Groups[1].Value + @"\s+" + encrypt.Groups[2].Value);
            if (Regex.IsMatch(strEncrypt, @"/Filter\s*/Adobe\.PubSec"))
            {
                return Answer(PROTECTED, "CLS_ALL_MSG_PDF_CERT");
            }
            // Only a permissions (owner) password: it opens without one.
            return OpensWithEmptyPassword(strEncrypt, strTrailer) ? Answer(NOT_PROTECTED, "CLS_ALL_MSG_PDF_OWNERONLY") : Answer(PROTECTED);
        }

        /// <summary>The dictionary starting at nStart ("&lt;&lt;" ... matching "&gt;&gt;"), or "".</summary>
        private static string Dictionary(string strText, int nStart)
        {
            if (nStart < 0)
            {
                return "";
            }
            int nDepth = 0;
            for (int i = nStart; i + 1 < strText.Length; i++)
            {
                if (strText[i] == '(')
                {
                    i = SkipString(strText, i);
                }
                else if (strText[i] == '<' && strText[i + 1] == '<')
                {
                    nDepth++;
                    i++;
                }
                else if (strText[i] == '>' && strText[i + 1] == '>' && --nDepth == 0)
                {
                    return strText.Substring(nStart, i + 2 - nStart);
                }
            }
            return "";
        }

        private static int SkipString(string strText, int nOpen)
        {
            int nDepth = 0;
            for (int i = nOpen; i < strText.Length; i++)
            {
                if (strText[i] == '\\')
                {
                    i++;
                }
                else if (strText[i] == '(')
                {
                    nDepth++;
                }
                else if (strText[i] == ')' && --nDepth == 0)
                {
                    return i;
                }
            }
            return strText.Length;
        }

        /// <summary>The dictionary of object "n g obj", searched through the file (the encryption dictionary is never in an object stream).</summary>
        private static string FindObject(FileStream file, Encoding latin1, string strNumber)
        {
            Regex header = new Regex(@"(?<![0-9])" + strNumber + @"\s+obj\s*<<");
            const int CHUNK = 1 << 20;
            for (long lAt = 0; lAt < file.Length; lAt += CHUNK)
            {
                string strChunk = latin1.GetString(ReadAt(file, lAt, (int)Math.Min(file.Length - lAt, CHUNK + 4096)));
                Match m = header.Match(strChunk);
                if (m.Success)
                {
                    return Dictionary(latin1.GetString(ReadAt(file, lAt + m.Index, (int)Math.Min(file.Length - lAt - m.Index, 65536))), m.Length - 2);
                }
            }
            return "";
        }

        /// <summary>Whether the standard security handler accepts the empty user password (only an owner password is set).</summary>
        private static bool OpensWithEmptyPassword(string strEncrypt, string strTrailer)
        {
            int nRevision = (int)Number(strEncrypt, "R", 0);
            byte[] owner = PdfString(strEncrypt, "O");
            byte[] user = PdfString(strEncrypt, "U");
            if (user == null || user.Length < 32)
            {
                return false;
            }
            if (nRevision >= 5)
            {
                // AES-256: the hash of the password and the validation salt U[32..40] is U[0..32].
                byte[] salt = user.Skip(32).Take(8).ToArray();
                byte[] hash = nRevision == 5 ? SHA256.Create().ComputeHash(salt) : Hash2B(salt);
                return hash.Take(32).SequenceEqual(user.Take(32));
            }
            if (owner == null || owner.Length < 32)
            {
                return false;
            }

            // Algorithm 2: the file key from the padded empty password.
            byte[] fileId = PdfString(strTrailer, "ID") ?? new byte[0];   // the first element of /ID
            // Revision 4 keeps a 128-bit key (its /Length may be the crypt filter's, in bytes).
            int nKey = nRevision == 2 ? 5 : nRevision == 4 ? 16 : (int)Number(strEncrypt, "Length", 40) / 8;
            long lPermissions = Number(strEncrypt, "P", 0);
            List<byte> input = new List<byte>(s_pdfPadding);
            input.AddRange(owner.Take(32));
            input.AddRange(BitConverter.GetBytes((int)lPermissions));
            input.AddRange(fileId);
            if (nRevision >= 4 && Regex.IsMatch(strEncrypt, @"/EncryptMetadata\s*false"))
            {
                input.AddRange(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF });
            }
            MD5 md5 = MD5.Create();
            byte[] key = md5.ComputeHash(input.ToArray()).Take(nKey).ToArray();
            for (int i = 0; nRevision >= 3 && i < 50; i++)
            {
                key = md5.ComputeHash(key).Take(nKey).ToArray();
            }

            if (nRevision == 2)
            {
                return Rc4(key, s_pdfPadding).SequenceEqual(user.Take(32));   // Algorithm 4
            }
            // Algorithm 5: RC4 of MD5(padding + ID) with the key, then 19 times with key XOR i.
            byte[] check = Rc4(key, md5.ComputeHash(s_pdfPadding.Concat(fileId).ToArray()));
            for (int i = 1; i <= 19; i++)
            {
                check = Rc4(key.Select(b => (byte)(b ^ i)).ToArray(), check);
            }
            return check.SequenceEqual(user.Take(16));
        }

        /// <summary>Algorithm 2.B (revision 6) for the empty password and a salt.</summary>
        private static byte[] Hash2B(byte[] salt)
        {
            byte[] k = SHA256.Create().ComputeHash(salt);
            using (Aes aes = Aes.Create())
            {
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.None;
                for (int nRound = 0; ; nRound++)
                {
                    byte[] k1 = Enumerable.Repeat(k, 64).SelectMany(b => b).ToArray();
                    byte[] e;
                    using (ICryptoTransform encryptor = aes.CreateEncryptor(k.Take(16).ToArray(), k.Skip(16).Take(16).ToArray()))
                    {
                        e = encryptor.TransformFinalBlock(k1, 0, k1.Length);
                    }
                    int nSum = e.Take(16).Sum(b => b) % 3;
                    HashAlgorithm next = nSum == 0 ? (HashAlgorithm)SHA256.Create() : nSum == 1 ? (HashAlgorithm)SHA384.Create() : SHA512.Create();
                    k = next.ComputeHash(e);
                    if (nRound >= 63 && e[e.Length - 1] <= nRound - 31)
                    {
                        return k.Take(32).ToArray();
                    }
                }
            }
        }

        private static byte[] Rc4(byte[] key, byte[] data)
        {
            byte[] s = Enumerable.Range(0, 256).Select(i => (byte)i).ToArray();
            for (int i = 0, j = 0; i < 256; i++)
            {
                j = (j + s[i] + key[i % key.Length]) & 0xFF;
                byte t = s[i]; s[i] = s[j]; s[j] = t;
            }
            byte[] result = new byte[data.Length];
            for (int n = 0, i = 0, j = 0; n < data.Length; n++)
            {
                i = (i + 1) & 0xFF;
                j = (j + s[i]) & 0xFF;
                byte t = s[i]; s[i] = s[j]; s[j] = t;
                result[n] = (byte)(data[n] ^ s[(s[i] + s[j]) & 0xFF]);
            }
            return result;
        }

        private static long Number(string strDictionary, string strKey, long lDefault)
        {
            Match m = Regex.Match(strDictionary, "/" + strKey + @"\s+(-?\d+)(?![\d.]|\s+\d+\s+R)");
            return m.Success ? long.Parse(m.Groups[1].Value) : lDefault;
        }

        /// <summary>The bytes of the string after /key: a hex string &lt;...&gt; or a literal string (...) with its escapes.</summary>
        private static byte[] PdfString(string strDictionary, string strKey)
        {
            Match m = Regex.Match(strDictionary, "/" + strKey + @"\s*(?:\[\s*)?(<(?!<)[^>]*>|\()");
            if (!m.Success)
            {
                return null;
            }
            List<byte> bytes = new List<byte>();
            int nAt = m.Groups[1].Index;
            if (strDictionary[nAt] == '<')
            {
                string strHex = Regex.Replace(m.Groups[1].Value.Trim('<', '>'), @"\s", "");
                for (int i = 0; i < strHex.Length; i += 2)
                {
                    bytes.Add(Convert.ToByte(strHex.Substring(i, Math.Min(2, strHex.Length - i)).PadRight(2, '0'), 16));
                }
                return bytes.ToArray();
            }
            int nEnd = SkipString(strDictionary, nAt);
            for (int i = nAt + 1; i < nEnd; i++)
            {
                char c = strDictionary[i];
                if (c != '\\')
                {
                    bytes.Add((byte)c);
                    continue;
                }
                c = strDictionary[++i];
                int nOctal = 0, nDigits = 0;
                while (nDigits < 3 && strDictionary[i] >= '0' && strDictionary[i] <= '7')
                {
                    nOctal = nOctal * 8 + strDictionary[i++] - '0';
                    nDigits++;
                }
                if (nDigits > 0)
                {
                    bytes.Add((byte)nOctal);
                    i--;
                }
                else if (c == '\r' || c == '\n')
                {
                    // A line continuation.
                    if (c == '\r' && strDictionary[i + 1] == '\n')
                    {
                        i++;
                    }
                }
                else
                {
                    int nEscape = "nrtbf".IndexOf(c);
                    bytes.Add(nEscape >= 0 ? (byte)"\n\r\t\b\f"[nEscape] : (byte)c);
                }
            }
            return bytes.ToArray();
        }

        // ---- bytes ----

        private static byte[] ReadAt(Stream stream, long lOffset, int nCount)
        {
            if (lOffset < 0 || nCount < 0 || lOffset + nCount > stream.Length)
            {
                throw new EndOfStreamException();
            }
            byte[] buffer = new byte[nCount];
            stream.Position = lOffset;
            for (int nRead = 0, n; nRead < nCount; nRead += n)
            {
                if ((n = stream.Read(buffer, nRead, nCount - nRead)) == 0)
                {
                    throw new EndOfStreamException();
                }
            }
            return buffer;
        }

        private static int U16(byte[] b, int i)
        {
            return b[i] | b[i + 1] << 8;
        }

        private static uint U32(byte[] b, int i)
        {
            return (uint)(U16(b, i) | U16(b, i + 2) << 16);
        }

        private static ulong U64(byte[] b, int i)
        {
            return U32(b, i) | (ulong)U32(b, i + 4) << 32;
        }
    }
}
