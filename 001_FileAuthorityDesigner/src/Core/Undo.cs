using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using FileAuthorityDesigner.Lib;

namespace FileAuthorityDesigner.Core
{
    /// <summary>
    /// Writes an undo file: a JSON line with the kind of run, its root and the DACL it writes there
    /// ({"kind","root","after"}), then one JSON line per item with its DACL before the change
    /// ({"p": path, "d": folder or not or null, "sddl": SDDL of the DACL}), the root first. Each
    /// line is flushed before the caller goes on to change the item.
    /// </summary>
    internal sealed class UndoWriter : IDisposable
    {
        /// <summary>The folder of the undo files: undo\ beside the program.</summary>
        public static string Folder
        {
            get { return System.IO.Path.Combine(AppFolder.ExeFolder, "undo"); }
        }

        public readonly string Path;
        private readonly StreamWriter m_writer;

        /// <summary>The number of item lines written so far; the next item gets this index in UndoReader.</summary>
        public long ItemCount { get; private set; }

        private UndoWriter(string path)
        {
            Path = path;
            m_writer = new StreamWriter(new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read | FileShare.Delete), new UTF8Encoding(false));
            m_writer.AutoFlush = true;
        }

        /// <summary>Creates a new undo file for a run of kind on root, with the root as its first item.</summary>
        public static UndoWriter Create(string kind, string rootPath, bool isDirectory, string beforeSddl, string afterSddl)
        {
            Directory.CreateDirectory(Folder);
            string name = kind + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff", CultureInfo.InvariantCulture) + "_"
                + Guid.NewGuid().ToString("N").Substring(0, 6) + ".jsonl";
            UndoWriter writer = new UndoWriter(System.IO.Path.Combine(Folder, name));
            try
            {
                writer.m_writer.WriteLine(new JsonText().BeginObject().Property("kind", kind).Property("root", rootPath)
                    .Property("after", afterSddl).EndObject().ToString());
                writer.WriteItem(rootPath, isDirectory, beforeSddl);
            }
            catch (Exception)
            {
                writer.Dispose();
                throw;
            }
            return writer;
        }

        public void WriteItem(string path, bool? isDirectory, string sddl)
        {
            JsonText json = new JsonText().BeginObject().Property("p", path).Name("d");
            if (isDirectory.HasValue)
            {
                json.Value(isDirectory.Value);
            }
            else
            {
                json.Value((string)null);
            }
            m_writer.WriteLine(json.Property("sddl", sddl).EndObject().ToString());
            ItemCount++;
        }

        public void Dispose()
        {
            m_writer.Dispose();
        }
    }

    /// <summary>
    /// Reads the items of an undo file by index. The lines are indexed when it opens; a last line
    /// without its line break (the writer stopped in the middle of it) is not an item.
    /// </summary>
    internal sealed class UndoReader : IDisposable
    {
        private readonly FileStream m_stream;
        /// <summary>Where each complete line starts, the header first.</summary>
        private readonly List<long> m_lines = new List<long>();

        /// <summary>The root of the run that wrote the file.</summary>
        public readonly string RootPath;

        public UndoReader(string path)
        {
            // The writer may still have the file open.
            m_stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            try
            {
                byte[] buffer = new byte[65536];
                long start = 0;
                long position = 0;
                int count;
                while ((count = m_stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    for (int i = 0; i < count; i++)
                    {
                        if (buffer[i] == (byte)'\n')
                        {
                            m_lines.Add(start);
                            start = position + i + 1;
                        }
                    }
                    position += count;
                }
                if (m_lines.Count == 0)
                {
                    throw new InvalidDataException(path);
                }
                RootPath = JsonLine.GetString(ReadLine(0), "root");
            }
            catch (Exception)
            {
                m_stream.Dispose();
                throw;
            }
        }

        public int ItemCount
        {
            get { return m_lines.Count - 1; }
        }

        /// <summary>Item index (0 is the root): its "p", "d" and "sddl".</summary>
        public Dictionary<string, object> ReadItem(int index)
        {
            return ReadLine(index + 1);
        }

        private Dictionary<string, object> ReadLine(int line)
        {
            m_stream.Position = m_lines[line];
            MemoryStream bytes = new MemoryStream();
            int b;
            while ((b = m_stream.ReadByte()) >= 0 && b != '\n')
            {
                bytes.WriteByte((byte)b);
            }
            return JsonLine.Parse(Encoding.UTF8.GetString(bytes.ToArray()).TrimEnd('\r'));
        }

        public void Dispose()
        {
            m_stream.Dispose();
        }
    }

    /// <summary>
    /// One line of an undo file: a flat JSON object of strings, booleans, numbers and nulls.
    /// </summary>
    internal static class JsonLine
    {
        /// <summary>The text of the member, or null when it is missing or not text.</summary>
        public static string GetString(Dictionary<string, object> item, string key)
        {
            object value;
            return item != null && item.TryGetValue(key, out value) ? value as string : null;
        }

        /// <summary>Throws FormatException for anything but a flat object.</summary>
        public static Dictionary<string, object> Parse(string line)
        {
            Dictionary<string, object> item = new Dictionary<string, object>();
            int i = 0;
            Expect(line, ref i, '{');
            if (Peek(line, ref i) == '}')
            {
                i++;
            }
            else
            {
                while (true)
                {
                    string key = ReadString(line, ref i);
                    Expect(line, ref i, ':');
                    item[key] = ReadValue(line, ref i);
                    char c = Peek(line, ref i);
                    i++;
                    if (c == '}')
                    {
                        break;
                    }
                    if (c != ',')
                    {
                        throw new FormatException(line);
                    }
                }
            }
            if (Peek(line, ref i) != '\0')
            {
                throw new FormatException(line);
            }
            return item;
        }

        private static object ReadValue(string line, ref int i)
        {
            char c = Peek(line, ref i);
            if (c == '"')
            {
                return ReadString(line, ref i);
            }
            int start = i;
            while (i < line.Length && line[i] != ',' && line[i] != '}' && !char.IsWhiteSpace(line[i]))
            {
                i++;
            }
            string word = line.Substring(start, i - start);
            double number;
            if (word == "true" || word == "false")
            {
                return word == "true";
            }
            if (word == "null")
            {
                return null;
            }
            if (double.TryParse(word, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
            {
                return number;
            }
            throw new FormatException(line);
        }

        private static string ReadString(string line, ref int i)
        {
            Expect(line, ref i, '"');
            StringBuilder sb = new StringBuilder();
            while (true)
            {
                if (i >= line.Length)
                {
                    throw new FormatException(line);
                }
                char c = line[i++];
                if (c == '"')
                {
                    return sb.ToString();
                }
                if (c != '\\')
                {
                    sb.Append(c);
                    continue;
                }
                if (i >= line.Length)
                {
                    throw new FormatException(line);
                }
                c = line[i++];
                switch (c)
                {
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'u':
                        if (i + 4 > line.Length)
                        {
                            throw new FormatException(line);
                        }
                        sb.Append((char)int.Parse(line.Substring(i, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                        i += 4;
                        break;
                    default: sb.Append(c); break;
                }
            }
        }

        private static void Expect(string line, ref int i, char c)
        {
            if (Peek(line, ref i) != c)
            {
                throw new FormatException(line);
            }
            i++;
        }

        /// <summary>The next character after white space, '\0' at the end.</summary>
        private static char Peek(string line, ref int i)
        {
            while (i < line.Length && char.IsWhiteSpace(line[i]))
            {
                i++;
            }
            return i < line.Length ? line[i] : '\0';
        }
    }

    /// <summary>
    /// Puts back the DACLs an undo file recorded, each item exactly as it was (SetDaclExact, no
    /// walk of the tree). The DACLs found there first go to a new undo file of their own.
    /// </summary>
    internal static class UndoRun
    {
        public const string UndoKind = "undo";

        public static FadRunResult Apply(string undoFile, IProgress<FadProgress> progress, CancellationToken token)
        {
            FadRunResult result = new FadRunResult();
            FadProgressReporter reporter = new FadProgressReporter(progress, result);
            UndoWriter redo = null;
            try
            {
                using (UndoReader reader = new UndoReader(undoFile))
                {
                    result.RootPath = reader.RootPath;
                    reporter.Total = reader.ItemCount;
                    for (int i = 0; i < reader.ItemCount; i++)
                    {
                        if (token.IsCancellationRequested)
                        {
                            result.IsCancelled = true;
                            break;
                        }
                        Dictionary<string, object> item = reader.ReadItem(i);
                        string path = JsonLine.GetString(item, "p");
                        string sddl = JsonLine.GetString(item, "sddl");
                        reporter.CurrentPath = path;
                        // An item whose DACL could not be read before the change has nothing to
                        // put back.
                        if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(sddl))
                        {
                            result.Skipped++;
                            reporter.Skipped++;
                            reporter.Tick();
                            continue;
                        }
                        Restore(path, item, sddl, ref redo, result, reporter);
                        reporter.Tick();
                    }
                }
            }
            catch (Exception ex)
            {
                FADLog.Error("UndoRun.Apply", ex);
                result.AddFailure(undoFile, Messages.Message(10712) + " " + ex.Message);
            }
            finally
            {
                if (redo != null)
                {
                    redo.Dispose();
                }
                result.Total = reporter.Total;
                result.NotWritten = Math.Max(0, reporter.Total - reporter.Done);
                result.Elapsed = reporter.Elapsed;
                reporter.Final();
            }

            if (result.Written == 0 && result.UndoFile != null)
            {
                try
                {
                    File.Delete(result.UndoFile);
                }
                catch (Exception)
                {
                }
                result.UndoFile = null;
            }
            if (result.Failures.Count > 0)
            {
                WriteErrors(result, undoFile);
            }
            FadRunEventLog.WriteUndone(result);
            return result;
        }

        private static void Restore(string path, Dictionary<string, object> item, string sddl, ref UndoWriter redo,
            FadRunResult result, FadProgressReporter reporter)
        {
            uint error;
            string current = TreeSecurityNative.GetDaclSddl(path, out error);
            if (current == null)
            {
                result.AddFailure(path, Messages.Message(10710) + TreeSecurityNative.ErrorText(error));
                reporter.Failed++;
                return;
            }
            object isDirectory;
            item.TryGetValue("d", out isDirectory);
            if (redo == null)
            {
                redo = UndoWriter.Create(UndoKind, path, (isDirectory as bool?) == true, current, sddl);
                result.UndoFile = redo.Path;
            }
            else
            {
                redo.WriteItem(path, isDirectory as bool?, current);
            }
            error = TreeSecurityNative.SetDaclExact(path, sddl);
            if (error != TreeSecurityNative.ERROR_SUCCESS)
            {
                result.AddFailure(path, TreeSecurityNative.ErrorText(error));
                reporter.Failed++;
                return;
            }
            result.Written++;
            result.LastPath = path;
            reporter.Succeeded++;
        }

        /// <summary>The failed items, one per line, in .errors.txt beside the undo file.</summary>
        private static void WriteErrors(FadRunResult result, string undoFile)
        {
            StringBuilder text = new StringBuilder();
            foreach (KeyValuePair<string, string> failure in result.Failures)
            {
                text.Append(LongPath.RemovePrefix(failure.Key ?? "")).Append('\t').Append(failure.Value).Append("\r\n");
            }
            try
            {
                File.WriteAllText((result.UndoFile ?? undoFile) + ".errors.txt", text.ToString(), new UTF8Encoding(true));
            }
            catch (Exception ex)
            {
                FADLog.Error("UndoRun.WriteErrors", ex);
            }
        }
    }
}
