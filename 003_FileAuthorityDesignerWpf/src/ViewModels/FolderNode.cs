/*
 * View model for one node of the folder tree: a real folder, a virtual node whose children come
 * from a supplied loader, or a placeholder child. A node that can have children starts with one
 * placeholder so the tree shows an expander; expanding it runs a one-time background load that
 * replaces the children and raises Children. The static settings ColorTones, FetchDirs and
 * BatchMarker are read at load time and affect nodes loaded after they change. Batch marks are set
 * on newly loaded children and can be refreshed down the loaded subtree.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using FileAuthorityDesigner.Wpf.Services;

namespace FileAuthorityDesigner.Wpf.ViewModels
{
    public sealed class FolderNode : INotifyPropertyChanged
    {
        bool m_bExpanded;
        bool m_bSelected;
        bool m_bLoaded;
        Task m_loading;
        readonly Func<List<FolderNode>> m_loader;

        /// <summary>
        /// Predicate over a full path; when set, children take their batch mark from it as they
        /// load.
        /// </summary>
        public static Func<string, bool> BatchMarker;

        public static bool ColorTones;
        public static bool FetchDirs; // 子フォルダ事前取得の設定のコピー。

        /// <summary>
        /// Virtual nodes have no FullPath and are flagged as a computer node; only their loader can
        /// fill or reload them.
        /// </summary>
        public static FolderNode Virtual(string strName, Func<List<FolderNode>> loader, string strShellPath)
        {
            return new FolderNode(strName, loader, strShellPath);
        }

        ObservableCollection<FolderNode> m_children = new ObservableCollection<FolderNode>();

        bool m_bBatchMarked;
        public bool IsBatchMarked
        {
            get { return m_bBatchMarked; }
            set
            {
                if (m_bBatchMarked == value)
                    return;
                m_bBatchMarked = value;
                OnPropertyChanged(nameof(IsBatchMarked));
                OnPropertyChanged(nameof(BatchStatus));
            }
        }

        public string BatchStatus
        {
            get { return m_bBatchMarked ? FileAuthorityDesigner.Lib.Messages.Message(374) : ""; }
        }

        public void RefreshBatchMarks(Func<string, bool> marker)
        {
            // Placeholders have no path and never take a mark. The walk covers only children
            // already loaded, and a null marker clears every mark.
            if (IsPlaceholder)
                return;

            IsBatchMarked = marker != null && FullPath != null && marker(FullPath);
            foreach (var child in m_children)
                child.RefreshBatchMarks(marker);
        }

        /// <summary>
        /// Numbers each load so that only the latest one may publish its children.
        /// </summary>
        int m_nLoadGeneration;

        public string Tone { get; private set; } = "";
        public string Name { get; private set; }
        internal void Rename(string strName)
        {
            Name = strName;
            OnPropertyChanged(nameof(Name));
        }

        public string FullPath { get; private set; }
        public bool IsDrive { get; private set; }
        public bool IsPlaceholder { get; private set; }
        public bool IsComputer { get; private set; }
        public bool IsNetworkRoot { get; internal set; }
        public bool IsNetworkPlace { get; internal set; }
        public string ShellPath { get; private set; }

        FolderNode(string strName, Func<List<FolderNode>> loader, string strShellPath)
        {
            Name = strName;
            FullPath = null;
            ShellPath = strShellPath;
            IsComputer = true;
            m_loader = loader;
            // The placeholder child makes the tree show an expander before anything is read.
            m_children.Add(new FolderNode(
                FileAuthorityDesigner.Lib.Messages.Message(10930), null, false));
        }

        public FolderNode(string strName, string strFullPath, bool IsDrive = false)
        {
            Name = strName;
            FullPath = strFullPath;
            this.IsDrive = IsDrive;
            // A null path makes this node a placeholder: loaded, empty and not expandable.
            IsPlaceholder = strFullPath == null;
            ShellPath = strFullPath;

            if (strFullPath != null)
            {
                m_children.Add(new FolderNode(
                    FileAuthorityDesigner.Lib.Messages.Message(10930), null, false));
            }
            else
            {
                m_bLoaded = true;
            }
        }

        public ObservableCollection<FolderNode> Children
        {
            get { return m_children; }
            private set
            {
                m_children = value;
                OnPropertyChanged(nameof(Children));
            }
        }

        public bool IsExpanded
        {
            get { return m_bExpanded; }
            set
            {
                if (m_bExpanded == value)
                    return;

                m_bExpanded = value;
                OnPropertyChanged(nameof(IsExpanded));

                // Only expanding starts a load, and the task is not awaited here; collapsing keeps
                // the loaded children.
                if (value)
                {
                    LoadChildrenAsync();
                }
            }
        }

        public bool IsSelected
        {
            get { return m_bSelected; }
            set
            {
                if (m_bSelected == value)
                    return;

                m_bSelected = value;
                OnPropertyChanged(nameof(IsSelected));
            }
        }

        public Task LoadChildrenAsync()
        {
            // Repeated calls share the one in-flight task; once loaded, they return at once until
            // ReloadAsync clears the flag.
            if (m_bLoaded)
                return Task.CompletedTask;

            if (m_loading == null)
                m_loading = LoadCoreAsync();

            return m_loading;
        }

        internal static string ToneText(Core.InheritanceToneKind kind)
        {
            switch (kind)
            {
                case Core.InheritanceToneKind.Protected:
                    return "Protected";
                case Core.InheritanceToneKind.Partial:
                    return "Partial";
                default:
                    return "";
            }
        }

        // 子フォルダなし／ある。
        // 判定できなかったときは「ある」扱い（+ を残して従来どおり展開時に読みに行く）。
        static bool HasSubfolder(string strDir)
        {
            try
            {
                // Reading a single entry is enough, and with inaccessible entries not ignored, an
                // access error falls into the catch.
                using (IEnumerator<string> it = Directory.EnumerateDirectories(strDir, "*", s_probe).GetEnumerator())
                    return it.MoveNext();
            }
            catch (Exception)
            {
                return true; // 中身を見られない → 確認できないので + を残す。
            }
        }
        static readonly EnumerationOptions s_probe = new EnumerationOptions()
        {
            IgnoreInaccessible = false,
            AttributesToSkip = FileAttributes.None,
            RecurseSubdirectories = false,
        };

        public Task ReloadAsync()
        {
            // 仮想ノード再読込は loader 経由に限定。
            if ((FullPath == null && m_loader == null) || (m_loading != null && ! m_loading.IsCompleted))
                return m_loading ?? Task.CompletedTask;

            m_bLoaded = false;
            m_loading = null;

            // A collapsed node only gets a fresh placeholder and reads again on its next expand;
            // an expanded node reloads now.
            if (! m_bExpanded)
            {
                Children = new ObservableCollection<FolderNode>
                {
                    new FolderNode(FileAuthorityDesigner.Lib.Messages.Message(10930), null, false),
                };
                return Task.CompletedTask;
            }

            return LoadChildrenAsync();
        }

        async Task LoadCoreAsync()
        {
            // gen を退避→+1→読んで反映の前に照合することで、先行が遅く後発が速くなる順序入れ替わりの
            // 上書きだけを防ぐ。
            int nGeneration = ++m_nLoadGeneration;
            var strPath = FullPath;
            var loader = m_loader;

            // Path and loader are copied before the read runs on the thread pool. When the load is
            // started from the UI thread, the code after the await runs back on that thread.
            var list = await Task.Run(() => loader != null ? loader() : ReadFolders(strPath));

            // A superseded load drops its result and leaves the node marked unloaded.
            if (nGeneration != m_nLoadGeneration)
                return;

            var pred = BatchMarker;
            if (pred != null)
            {
                foreach (var c in list)
                    c.IsBatchMarked = (c.FullPath != null) && pred(c.FullPath);
            }
            // Replacing the whole collection raises one Children change instead of one per item.
            Children = new ObservableCollection<FolderNode>(list);
            m_bLoaded = true;
        }

        static List<FolderNode> ReadFolders(string strPath)
        {
            var list = new List<FolderNode>();

            try
            {
                var opts = new EnumerationOptions()
                {
                    IgnoreInaccessible = true,
                    AttributesToSkip = FileAttributes.None,
                    RecurseSubdirectories = false,
                };
                // The settings are read once per load, so all children of one folder follow the
                // same values.
                bool bTones = ColorTones;
                bool bFetchDirs = FetchDirs;

                foreach (var d in Directory.EnumerateDirectories(strPath, "*", opts))
                {
                    var child = new FolderNode(Path.GetFileName(d), d);
                    // With pre-fetch on, a folder with no subfolders loses its placeholder, so no
                    // expander is shown.
                    if (bFetchDirs && !HasSubfolder(d))
                    {
                        child.m_children.Clear();
                        child.m_bLoaded = true; // 空のまま + を出さない。
                    }
                    if (bTones)
                        child.Tone = ToneText(Core.InheritanceTone.Of(d, isDirectory: true));
                    list.Add(child);
                }
            }
            catch (Exception)
            {
                // アクセス不能は握りつぶし、読めた分だけ返す。
            }

            // Whatever was read before a failure is still sorted in shell name order and returned.
            list.Sort((a, b) => ExplorerNameComparer.Instance.Compare(a.Name, b.Name));
            return list;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        void OnPropertyChanged(string strName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(strName));
        }

        public override string ToString()
        {
            return Name ?? "";
        }
    }
}
