/*
 * Counts every folder and file under a root, plus the root itself, with an explicit stack instead
 * of recursion. Start runs the count on a pool thread, passes the total to the callback only when
 * not cancelled, and logs any exception instead of throwing it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace FileAuthorityDesigner.Core
{
    // Counts the number of items (folders + files combined) in the tree; the count can be cancelled.
    // Folders whose contents cannot be read are skipped.
    internal static class FadItemCounter
    {
        public static Task Start(string root, Action<long> setTotal, CancellationToken token)
        {
            return Task.Run(delegate()
            {
                try
                {
                    long n = Count(root, token);
                    // A cancelled count is partial, so it is dropped rather than reported.
                    if (token.IsCancellationRequested) { return; }
                    setTotal(n);
                }
                catch (Exception ex)
                {
                    FADLog.Error("FadItemCounter", ex);
                }
            });
        }

        public static long Count(string root, CancellationToken token)
        {
            // Starts at 1 so the root is included: a root holding two files and one empty
            // subfolder gives 4.
            long n = 1;
            Stack<string> dirs = new Stack<string>();
            dirs.Push(root);

            while (dirs.Count > 0)
            {
                // Returns the partial count so far; Start discards it.
                if (token.IsCancellationRequested) { return n; }

                DirectoryInfo di = new DirectoryInfo(dirs.Pop());
                try
                {
                    foreach (FileSystemInfo fsi in di.EnumerateFileSystemInfos())
                    {
                        n++;
                        // Reparse points are counted but not descended into, so links are not
                        // followed out of the tree or around in cycles.
                        if ((fsi.Attributes & FileAttributes.Directory) != 0 && (fsi.Attributes & FileAttributes.ReparsePoint) == 0)
                        {
                            dirs.Push(fsi.FullName);
                        }
                    }
                }
                catch (Exception) { /* Access denied: skip this directory. */ }
            }
            return n;
        }
    }
}
