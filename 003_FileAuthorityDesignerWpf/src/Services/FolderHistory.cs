/*
 * Keeps the back and forward navigation stacks, the current folder, and a list of recently visited
 * folders for a drop-down, saved as one pipe-separated string. Visit, Back and Forward each move
 * Current and push that folder to the front of the recent list. Folders are compared after
 * Normalize and ignoring case, and the recent list stores the normalized form.
 */
using System;
using System.Collections.Generic;

namespace FileAuthorityDesigner.Wpf.Services
{
    // 移動履歴とフォルダ履歴。
    //
    // 直線履歴とした。分岐しない（Back してから別先へ行くと先の Forward は消える）。
    internal sealed class FolderHistory
    {
        public const int MaxRecent = 10;
        const int MaxHistory = 100;

        readonly List<string> m_back = new List<string>();
        readonly List<string> m_forward = new List<string>();

        // 最近移動したフォルダ（ドロップダウン用）。
        readonly List<string> m_recent = new List<string>();

        public string Current { get; private set; }

        public bool CanBack { get { return m_back.Count > 0; } }
        public bool CanForward { get { return m_forward.Count > 0; } }

        public System.Collections.Generic.IList<string> Recent { get { return m_recent.AsReadOnly(); } }

        // 末尾の "\" を落とす（ドライブ直下は残す）。
        public static string Normalize(string strPath)
        {
            if (string.IsNullOrEmpty(strPath))
                return "";

            string strNormalized = strPath.Trim();
            // Length above 3 keeps a drive root: C:\Temp\\ becomes C:\Temp, but C:\ stays as it
            // is.
            while (strNormalized.Length > 3 && strNormalized.EndsWith("\\", StringComparison.Ordinal))
                strNormalized = strNormalized.Substring(0, strNormalized.Length - 1);
            return strNormalized;
        }

        // UNC パスの共有ルート（\\server\share）を返す。UNC でなければ null。
        public static string ShareRootOf(string strPath)
        {
            if (string.IsNullOrEmpty(strPath))
                return null;

            string strUnc = strPath;
            // The long UNC prefix is rewritten to plain UNC, so \\?\UNC\srv\sh\dir gives \\srv\sh.
            // Other device prefixes, paths not starting with two backslashes, and a UNC path with
            // no share part all give null.
            if (strUnc.StartsWith("\\\\?\\UNC\\", StringComparison.OrdinalIgnoreCase))
                strUnc = "\\\\" + strUnc.Substring(8);
            else if (strUnc.StartsWith("\\\\?\\", StringComparison.Ordinal)
                || strUnc.StartsWith("\\\\.\\", StringComparison.Ordinal)
                || ! strUnc.StartsWith("\\\\", StringComparison.Ordinal))
                return null;

            string[] strParts = strUnc.Substring(2).Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
            if (strParts.Length < 2)
                return null;
            return "\\\\" + strParts[0] + "\\" + strParts[1];
        }

        static bool Same(string strA, string strB)
        {
            return string.Equals(Normalize(strA), Normalize(strB), StringComparison.OrdinalIgnoreCase);
        }

        public void Visit(string strPath)
        {
            if (string.IsNullOrEmpty(strPath))
                return;

            AddRecent(strPath);

            // Revisiting the same folder only updates the stored spelling and leaves both stacks
            // unchanged.
            if (Current != null && Same(Current, strPath))
            {
                Current = strPath;
                return;
            }

            if (Current != null)
            {
                m_back.Add(Current);
                // The back stack holds at most 100 entries, and the oldest is dropped first.
                if (m_back.Count > MaxHistory)
                    m_back.RemoveAt(0);
            }
            // A new visit discards the forward stack, since history does not branch.
            m_forward.Clear();
            Current = strPath;
        }

        public string Back()
        {
            // Back and Forward return null on an empty stack and change nothing.
            if (m_back.Count == 0)
                return null;

            string strPrevious = m_back[m_back.Count - 1];
            m_back.RemoveAt(m_back.Count - 1);
            if (Current != null)
                m_forward.Add(Current);
            Current = strPrevious;
            AddRecent(strPrevious);
            return strPrevious;
        }

        public string Forward()
        {
            if (m_forward.Count == 0)
                return null;

            string strNext = m_forward[m_forward.Count - 1];
            m_forward.RemoveAt(m_forward.Count - 1);
            if (Current != null)
                m_back.Add(Current);
            Current = strNext;
            AddRecent(strNext);
            return strNext;
        }

        public void AddRecent(string strPath)
        {
            if (string.IsNullOrEmpty(strPath))
                return;

            m_recent.RemoveAll(s => Same(s, strPath));
            m_recent.Insert(0, Normalize(strPath));
            // Duplicates are removed before the insert, so the list stays unique and the cap of 10
            // trims the oldest entries.
            if (m_recent.Count > MaxRecent)
                m_recent.RemoveRange(MaxRecent, m_recent.Count - MaxRecent);
        }

        public void RemoveRecent(string strPath)
        {
            m_recent.RemoveAll(s => Same(s, strPath));
        }

        public string RecentText { get { return string.Join("|", m_recent); } }

        // 並びは「新しいものが先」を保つため、末尾から足していく。
        public void LoadRecent(string strText)
        {
            m_recent.Clear();
            if (string.IsNullOrEmpty(strText))
                return;

            string[] strParts = strText.Split('|');
            // Entries are added from last to first, so A|B|C loads as A, B, C. Where a folder
            // appears twice, its first position in the text wins, and only the first 10 are kept.
            for (int nIndex = strParts.Length - 1; nIndex >= 0; nIndex--)
            {
                string strTrim = strParts[nIndex].Trim();
                // Blank entries and entries containing a line break are skipped.
                if (strTrim.Length > 0 && strTrim.IndexOfAny(new[] { '\r', '\n' }) < 0)
                    AddRecent(strTrim);
            }
        }
    }
}
