using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using FileAuthorityDesigner.Core;
using FileAuthorityDesigner.Lib;

namespace FileAuthorityDesigner.Core
{
    // Takes apart the cost of applying a superblock rule to a tree (v3.0.32).
    //  (a) SetAccessControl on the root only (before)
    //  (b) tree only: enumeration + FileSystemRights + record, writes/undo/log all OFF
    //  (c) (b) + the read before a write
    //  (d) (c) + the undo file
    // A folder is prepared with 'fad speed prepare'.
    internal static class FadSpeedCheck
    {
        // Marker required for 'fad speed prepare' / 'fad speed run', so something like "fad speed run C:" cannot measure the top of a drive.
        public const string MarkerFileName = "FAD_SPEED_TEST.txt";

        // A test tree: dirs sub-folders x files each, plus the marker file at the top.
        public static string MakeTestTree(string parent, int dirs, int files)
        {
            // An 8-character random suffix keeps repeated prepares in the same parent from
            // colliding.
            string root = Path.Combine(parent, "FADSpeed_" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(root);
            // Run refuses any folder without this file.
            File.WriteAllText(Path.Combine(root, MarkerFileName), "FAD speed check test folder");
            for (int d = 0; d < dirs; d++)
            {
                string dir = Directory.CreateDirectory(Path.Combine(root, "d" + d)).FullName;
                for (int f = 0; f < files; f++)
                {
                    File.WriteAllText(Path.Combine(dir, "f" + f + ".txt"), "x");
                }
            }
            return root;
        }

        // Returns the result as text. Each line also goes to output as soon as it is written, so the
        // numbers survive even if setting or restoring the root raises an error. The DACLs of the
        // tree are saved to an undo file first and restored from it afterwards.
        public static string Run(string root, TextWriter output)
        {
            // The trailing backslash is trimmed so the combined path does not get a doubled
            // separator.
            if (!File.Exists(Path.Combine(LongPath.AddPrefix(root.TrimEnd('\\')), MarkerFileName)))
            {
                throw new InvalidOperationException("FadSpeedCheck: " + MarkerFileName + " is missing, so this is not treated as a test folder and is not measured: " + root);
            }
            StringBuilder sb = new StringBuilder();
            Action<string> line = delegate(string s)
            {
                sb.Append(s).Append("\r\n");
                if (output != null) { output.WriteLine(s); }
            };
            string apiRoot = TreeSecurityNative.ApiPath(root);
            // The snapshot is taken before anything changes. If it throws, the finally below is
            // never reached and the tree is untouched.
            string undo = Snapshot(apiRoot);

            // The count includes the root and is the divisor for items/s in every case.
            long items = FadItemCounter.Count(apiRoot, System.Threading.CancellationToken.None);
            line("root\t" + root);
            line("items\t" + items);
            line("case\tseconds\titems/s\twritten\tfailed\tundo bytes");

            SecurityIdentifier guests = new SecurityIdentifier(WellKnownSidType.BuiltinGuestsSid, null);
            FileSystemRights[] pattern = {
                FileSystemRights.Read,
                FileSystemRights.ReadAndExecute,
                FileSystemRights.ListDirectory | FileSystemRights.CreateFiles | FileSystemRights.AppendData
                    | FileSystemRights.ReadExtendedAttributes | FileSystemRights.WriteExtendedAttributes
                    | FileSystemRights.ReadAttributes | FileSystemRights.WriteAttributes | FileSystemRights.ReadPermissions,
                FileSystemRights.Modify
            };
            string[] names = { "(a) SetAccessControl", "(b) Tree only", "(c) Tree + read before", "(d) Tree + read + undo file" };
            try
            {
                for (int n = 0; n < 4; n++)
                {
                    // Each case starts from the root's current DACL, and any guests rule left by
                    // the previous case is removed first. Each pattern differs from the one
                    // before, so every case has real changes to make.
                    AccessRule m = new AccessRule(root, true);
                    m.RemoveAllRulesOf(guests);
                    m.AddRuleInMemory(new FileSystemAccessRule(guests, pattern[n], InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
                    // Only the apply is timed, not the rule setup or the item count.
                    var sw = Stopwatch.StartNew();
                    long written = items;
                    long failed = 0;
                    long bytes = 0;
                    if (n == 0)
                    {
                        m.SetAccessRuleToSecurity();
                    }
                    else
                    {
                        TreeApplyOptions opt = new TreeApplyOptions();
                        // Counting is already done above, so it is kept out of the timing.
                        opt.CountTotal = false;
                        // Case 1 captures nothing; cases 2 and 3 read before writing; only case 3
                        // writes the undo file.
                        opt.Capture = (n == 1) ? FadUndoCapture.None : FadUndoCapture.BeforeChanged;
                        opt.WriteUndoFile = (n == 3);
                        FadRunResult res = m.SetAccessRuleToSecurity(null, System.Threading.CancellationToken.None, opt);
                        written = res.Written;
                        failed = res.Failed;
                        if (res.UndoFile != null)
                        {
                            // The size is taken before the file is deleted.
                            bytes = new FileInfo(res.UndoFile).Length;
                            TryDelete(res.UndoFile);
                        }
                    }
                    sw.Stop();
                    double sec = sw.Elapsed.TotalSeconds;
                    // A zero elapsed time prints "-" instead of a rate.
                    line(names[n] + "\t" + sec.ToString("0.000") + "\t" + (sec > 0 ? (items / sec).ToString("0") : "-") + "\t" + written + "\t" + failed + "\t" + bytes);
                }
            }
            finally
            {
                // Restores from the snapshot even if a case threw. On failure the snapshot path is
                // printed so it can be reapplied.
                FadRunResult restored = UndoRun.Apply(undo, null, System.Threading.CancellationToken.None);
                bool ok = restored.Failed == 0 && !restored.IsCancelled;
                line("restore\t" + (ok ? "ok" : "failed " + restored.Failed.ToString() + " (" + undo + ")") + "\t" + restored.Written);
                // Only the file produced by the restore run is deleted; the snapshot file stays.
                if (ok) { TryDelete(restored.UndoFile); }
            }
            return sb.ToString();
        }

        // Writes an undo file with the current DACL of root and of every item under it.
        // Returns the path to the file.
        private static string Snapshot(string apiPath)
        {
            uint error;
            string sddl = TreeSecurityNative.GetDaclSddl(apiPath, out error);
            if (sddl == null) { throw new IOException(TreeSecurityNative.ErrorText(error)); }
            using (UndoWriter w = UndoWriter.Create("speedcheck", apiPath, true, sddl, sddl))
            {
                Stack<string> dirs = new Stack<string>();
                dirs.Push(apiPath);
                while (dirs.Count > 0)
                {
                    string dir = dirs.Pop();
                    foreach (FileSystemInfo fsi in new DirectoryInfo(dir).EnumerateFileSystemInfos())
                    {
                        // Joined from the popped path rather than FullName, so children keep the
                        // same path form as apiPath.
                        string p = dir.TrimEnd('\\') + "\\" + fsi.Name;
                        bool isDir = (fsi.Attributes & FileAttributes.Directory) != 0;
                        string item = TreeSecurityNative.GetDaclSddl(p, out error);
                        // Any unreadable item aborts the snapshot. The counter skips such folders
                        // instead, but nothing may be changed without a complete backup.
                        if (item == null) { throw new IOException(p + ": " + TreeSecurityNative.ErrorText(error)); }
                        w.WriteItem(p, isDir, item);
                        // Reparse points are recorded but not entered, matching Count.
                        if (isDir && (fsi.Attributes & FileAttributes.ReparsePoint) == 0) { dirs.Push(p); }
                    }
                }
                return w.Path;
            }
        }

        private static void TryDelete(string path)
        {
            // A failed delete only leaves a stray file behind, so it is ignored.
            try { File.Delete(path); } catch (Exception) { }
        }
    }
}
