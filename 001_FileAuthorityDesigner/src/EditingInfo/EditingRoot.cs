using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.AccessControl;
using System.Text;
using System.Xml.Serialization;
using FileAuthorityDesigner.EditingInfo.Adaptor;
using FileAuthorityDesigner.Lib;

namespace FileAuthorityDesigner.EditingInfo
{
    /// <summary>
    /// The change list: a tree of the files and folders to change, under a root without a name.
    /// The names of the nodes are lower case, one path element each (the first is "c:\" or
    /// "\\server\share\").
    /// </summary>
    public class EditingRoot
    {
        public EditingDirectoryInfo Root = new EditingDirectoryInfo();

        /// <summary>Saves the list as XML.</summary>
        public void SaveFile(string path)
        {
            using (StreamWriter writer = new StreamWriter(path, false, new UTF8Encoding(true)))
            {
                new XmlSerializer(typeof(EditingRoot)).Serialize(writer, this);
            }
        }

        /// <summary>Saves the list as TSV version 2 (BatchTsv).</summary>
        public void SaveFileTsv(string path)
        {
            BatchTsv.Write(this, path);
        }

        /// <summary>Reads a list saved by SaveFile in place of this one.</summary>
        internal void LoadXml(string path)
        {
            using (StreamReader reader = new StreamReader(path, true))
            {
                Root = ((EditingRoot)new XmlSerializer(typeof(EditingRoot)).Deserialize(reader)).Root;
            }
            Root.SetParents();
        }

        /// <summary>Whether the list changes this file or folder itself.</summary>
        public bool HasDiff(string path)
        {
            EditingFileInfo node = GetNode(path, false, false);
            return node != null && node.HasSettings;
        }

        /// <summary>Turns the inheritance from the parent on.</summary>
        public void SetInheritance(string path)
        {
            EditSecurity(path, delegate (FileSystemSecurity security) { security.SetAccessRuleProtection(false, false); });
        }

        /// <summary>Turns the inheritance from the parent off, copying or removing the inherited rules.</summary>
        public void RemoveInheritance(string path, RemoveInheritanceOption option)
        {
            bool isCopy = option == RemoveInheritanceOption.CopyAce;
            try
            {
                EditSecurity(path, delegate (FileSystemSecurity security) { security.SetAccessRuleProtection(true, isCopy); });
            }
            catch (Exception ex) when (isCopy)
            {
                throw new InvalidOperationException(string.Format(Messages.Message(11094), path, ex.Message), ex);
            }
        }

        /// <summary>Marks the folder to replace the rules of everything under it with inheritance.</summary>
        public void ExecuteReplace(string path)
        {
            ((EditingDirectoryInfo)GetNode(path, true, true)).IsExecuteReplace = true;
        }

        /// <summary>Drops the changes of this file or folder from the list (the ones under it stay).</summary>
        public void ClearEditingData(string path)
        {
            EditingFileInfo node = GetNode(path, false, false);
            if (node == null)
            {
                return;
            }
            node.Inherited = null;
            node.Mode = null;
            node.AccessRules.Clear();
            EditingDirectoryInfo dir = node as EditingDirectoryInfo;
            if (dir != null)
            {
                dir.IsExecuteReplace = false;
            }
            Prune(node);
        }

        /// <summary>
        /// The node of path; with create, it and the folders above it are added when missing
        /// (the last one as a folder when isDirectory). Null when it is missing.
        /// </summary>
        internal EditingFileInfo GetNode(string path, bool isDirectory, bool create)
        {
            string[] elements = PathEx.SeparateElement(LongPath.RemovePrefix(path).ToLower(CultureInfo.CurrentCulture));
            EditingFileInfo node = Root;
            for (int i = 0; i < elements.Length; i++)
            {
                EditingDirectoryInfo dir = node as EditingDirectoryInfo;
                if (dir == null)
                {
                    // A file cannot hold anything under it.
                    return null;
                }
                node = dir.Children.Find(delegate (EditingFileInfo child) { return child.Name == elements[i]; });
                if (node == null)
                {
                    if (!create)
                    {
                        return null;
                    }
                    node = (i < elements.Length - 1 || isDirectory) ? new EditingDirectoryInfo() : new EditingFileInfo();
                    node.Name = elements[i];
                    node.Parent = dir;
                    dir.Children.Add(node);
                }
            }
            return node;
        }

        /// <summary>Removes the node, and the folders above it, while they hold nothing.</summary>
        internal static void Prune(EditingFileInfo node)
        {
            while (node.Parent != null && !node.HasSettings
                && !(node is EditingDirectoryInfo && ((EditingDirectoryInfo)node).Children.Count > 0))
            {
                EditingDirectoryInfo parent = node.Parent;
                parent.Children.Remove(node);
                node = parent;
            }
        }

        /// <summary>
        /// Edits the security of path as the list shows it, and keeps the result in the list.
        /// </summary>
        private void EditSecurity(string path, Action<FileSystemSecurity> edit)
        {
            MergedSecurity merged = EditingExtensions.GetMergedSecurity(this, path);
            string pathFAD = LongPath.AddPrefix(path);
            FileSystemSecurity security = Directory.Exists(pathFAD)
                ? (FileSystemSecurity)new DirectoryInfo(pathFAD).GetAccessControlEx(merged)
                : new FileInfo(pathFAD).GetAccessControlEx(merged);
            edit(security);
            EditingExtensions.SetDiffData(merged, security);
        }
    }

    /// <summary>A file of the change list, and the base of the folders.</summary>
    [XmlInclude(typeof(EditingDirectoryInfo))]
    public class EditingFileInfo
    {
        /// <summary>The runs of BatchExecutor; Mode holds one as a number.</summary>
        public enum ModeType
        {
            /// <summary>diff: the explicit rules of each account in the list are replaced by its rows.</summary>
            FADMode,
            FADToolBatchMode_Overwrite_NoCheckInheritedAuthority,
            FADToolBatchMode_Overwrite_CheckInheritedAuthority,
            FADToolBatchMode_Add_CheckInheritedAuthority,
            FADToolBatchMode_Add_NoCheckInheritedAuthority,
        }

        public string Name;

        /// <summary>true: inherit from the parent, false: do not, null: leave as it is.</summary>
        public bool? Inherited;

        /// <summary>A ModeType; null is FADMode.</summary>
        public int? Mode;

        public List<EditingAccessRule> AccessRules = new List<EditingAccessRule>();

        /// <summary>Where the change came from (the line of a TSV list), for the log.</summary>
        public string CellPosition;

        [XmlIgnore]
        public EditingDirectoryInfo Parent;

        public virtual bool IsDirectory
        {
            get { return false; }
        }

        internal virtual bool HasSettings
        {
            get { return Inherited.HasValue || AccessRules.Count > 0; }
        }

        public string GetFullPath()
        {
            if (Parent == null)
            {
                return Name ?? "";
            }
            string parent = Parent.GetFullPath();
            return (parent.Length == 0 || parent.EndsWith("\\", StringComparison.Ordinal)) ? parent + Name : parent + "\\" + Name;
        }
    }

    /// <summary>A folder of the change list.</summary>
    public class EditingDirectoryInfo : EditingFileInfo
    {
        /// <summary>Replace the rules of everything under the folder with inheritance only.</summary>
        public bool IsExecuteReplace;

        public List<EditingFileInfo> Children = new List<EditingFileInfo>();

        public override bool IsDirectory
        {
            get { return true; }
        }

        internal override bool HasSettings
        {
            get { return IsExecuteReplace || base.HasSettings; }
        }

        internal void SetParents()
        {
            foreach (EditingFileInfo child in Children)
            {
                child.Parent = this;
                EditingDirectoryInfo dir = child as EditingDirectoryInfo;
                if (dir != null)
                {
                    dir.SetParents();
                }
            }
        }
    }

    /// <summary>One rule of the change list.</summary>
    public class EditingAccessRule
    {
        public enum EditingTypeEnum
        {
            /// <summary>The rule is added.</summary>
            Add,
            /// <summary>The explicit rules of the account are removed (see BatchExecutor).</summary>
            Remove,
        }

        public EditingTypeEnum EditingType;

        /// <summary>The account: its name or SID text.</summary>
        public object Identity;

        [XmlIgnore]
        public FileSystemRights FileSystemRights;

        /// <summary>FileSystemRights as a number: generic rights have no name that XML could hold.</summary>
        [XmlElement("FileSystemRights")]
        public int FileSystemRightsValue
        {
            get { return (int)FileSystemRights; }
            set { FileSystemRights = (FileSystemRights)value; }
        }

        public InheritanceFlags InheritanceFlags;
        public PropagationFlags PropagationFlags;
        public AccessControlType AccessControlType;
    }

    /// <summary>What turning the inheritance off does with the inherited rules.</summary>
    public enum RemoveInheritanceOption
    {
        CopyAce,
        RemoveAce,
    }
}
