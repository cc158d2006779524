/*
 * Reads the access rules and file info of a folder's items on pool threads, ahead of a writer that
 * takes them by index. Begin can start the first PARALLELISM reads early, and passing its tasks to
 * the constructor keeps them from being started twice. Each Take starts any unstarted read in its
 * window and then blocks on the one it asks for. Paths, infos and tasks share the same index.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using FileAuthorityDesigner.Lib;

namespace FileAuthorityDesigner
{
    /// <summary>
    /// フォルダ内の項目の AccessRule（権限とファイル情報）を、出力の順に先読みする。
    /// 同時に読むのは PARALLELISM 件まで
    /// </summary>
    internal sealed class AccessRulePrefetcher
    {
        public const int PARALLELISM = 8;

        /// <summary>
        /// 先読みの結果。読込みに失敗しても accessRule は入る（exception に失敗を持つ）
        /// </summary>
        internal sealed class Loaded
        {
            public AccessRule accessRule;
            public Exception exception;
        }

        private readonly string[] m_paths;
        private readonly bool m_IsDirectory;
        private readonly FileSystemInfo[] m_infos;
        private readonly Task<Loaded>[] m_loads;

        /// <param name="loads">reads already started by Begin for the same items, or null</param>
        public AccessRulePrefetcher(string[] paths, bool IsDirectory, FileSystemInfo[] infos, Task<Loaded>[] loads)
        {
            m_paths = paths;
            m_IsDirectory = IsDirectory;
            m_infos = infos;
            // Without tasks from Begin every slot starts null, and Take starts the reads as it
            // goes.
            m_loads = loads ?? new Task<Loaded>[paths.Length];
        }

        /// <summary>
        /// 先頭から PARALLELISM 件の読込みを始める（フォルダ一覧の先読みから呼ぶ）
        /// </summary>
        internal static Task<Loaded>[] Begin(string[] paths, bool IsDirectory, FileSystemInfo[] infos)
        {
            Task<Loaded>[] loads = new Task<Loaded>[paths.Length];
            // With fewer items than PARALLELISM only that many reads start, e.g. 3 paths start 3
            // reads.
            for (int i = 0; i < loads.Length && i < PARALLELISM; i++)
            {
                loads[i] = Load(paths[i], IsDirectory, infos[i]);
            }
            return loads;
        }

        /// <summary>
        /// index 番目の結果を待って受け取る。受け取りは先頭から順に行う
        /// </summary>
        public Loaded Take(int nIndex)
        {
            // The window moves with each take, so at most PARALLELISM reads run ahead of the
            // writer.
            for (int i = nIndex; i < m_loads.Length && i < nIndex + PARALLELISM; i++)
            {
                // A slot is filled once, so reads from Begin or an earlier Take are reused. With
                // 20 items, Take(0) starts 0 to 7 and Take(1) starts only 8.
                if (m_loads[i] == null)
                {
                    m_loads[i] = Load(m_paths[i], m_IsDirectory, m_infos[i]);
                }
            }
            long tWait = OutputTiming.Start();
            // Result blocks until this read is done; the wait is timed as its own phase.
            Loaded loaded = m_loads[nIndex].Result;
            OutputTiming.Add(OutputTiming.Phase.Wait, tWait);
            return loaded;
        }

        private static Task<Loaded> Load(string strPath, bool IsDirectory, FileSystemInfo info)
        {
            return Task.Run(() =>
            {
                Loaded loaded = new Loaded();
                // The rule is made before the try, so a read that fails inside it still returns an
                // item with its path.
                loaded.accessRule = new AccessRule(LongPath.GetFullPathFix(strPath, IsDirectory), IsDirectory);
                loaded.accessRule.SetFileSystemInfo(info);
                try
                {
                    long tAcl = OutputTiming.Start();
                    loaded.accessRule.ForceLoad_AccessControl();
                    OutputTiming.Add(OutputTiming.Phase.AclRead, tAcl);
                    long tFileInfo = OutputTiming.Start();
                    loaded.accessRule.ForceLoad_FileInfo();
                    OutputTiming.Add(OutputTiming.Phase.FileInfo, tFileInfo);
                    OutputTiming.AddDacl(loaded.accessRule);
                }
                catch (Exception ex)
                {
                    loaded.exception = ex;
                }
                return loaded;
            });
        }
    }
}
