using System;
using System.Security.AccessControl;
using FileAuthorityDesigner.Core;
using FileAuthorityDesigner.Lib;

namespace FileAuthorityDesigner.Wpf.Services
{
    // ACL の表とアクセス許可エントリの画面の選択肢（種類・アクセス・適用先・基本と詳細の権限）と文言。
    // 適用先とアクセスの番号は ExplorerView（Explorer と同じ折りたたみ）と同じ。
    internal static class RightsChoices
    {
        /// <summary>
        /// The rights of the access choices, each with Synchronize as Windows writes them. Index 7
        /// (ExplorerView.SPECIAL_INDEX) is special and has none.
        /// </summary>
        public static readonly FileSystemRights[] AccessRights =
        {
            FileSystemRights.FullControl,
            FileSystemRights.Modify,
            FileSystemRights.ReadAndExecute,
            FileSystemRights.Read,
            FileSystemRights.Write | FileSystemRights.Synchronize,
            FileSystemRights.ReadAndExecute | FileSystemRights.Write,
            FileSystemRights.Read | FileSystemRights.Write,
        };

        /// <summary>The basic permissions of the entry window, in the order of BasicNames.</summary>
        public static readonly FileSystemRights[] BasicRights =
        {
            FileSystemRights.FullControl,
            FileSystemRights.Modify,
            FileSystemRights.ReadAndExecute,
            FileSystemRights.ReadAndExecute,   // フォルダーの内容の一覧表示（フォルダーだけ）
            FileSystemRights.Read,
            FileSystemRights.Write,
        };

        /// <summary>The advanced permissions, in the order of DetailNames (texts 331-343).</summary>
        public static readonly FileSystemRights[] DetailBits =
        {
            FileSystemRights.ExecuteFile,
            FileSystemRights.ReadData,
            FileSystemRights.ReadAttributes,
            FileSystemRights.ReadExtendedAttributes,
            FileSystemRights.WriteData,
            FileSystemRights.AppendData,
            FileSystemRights.WriteAttributes,
            FileSystemRights.WriteExtendedAttributes,
            FileSystemRights.DeleteSubdirectoriesAndFiles,
            FileSystemRights.Delete,
            FileSystemRights.ReadPermissions,
            FileSystemRights.ChangePermissions,
            FileSystemRights.TakeOwnership,
        };

        // The texts are read on every use, so they follow a change of the language.
        public static string[] TypeNames => AccessRuleChoices.AccessControlTypeItems;

        public static string[] FolderAppliesToNames =>
            AccessRuleChoices.ApplyOntoItems[..(AccessRuleChoices.ApplyOntoEnd_Directory + 1)];

        public static string[] FileAppliesToNames => new[] { Messages.Message(10962) };

        public static string[] BasicNames => new[]
        {
            Messages.Message(10254), Messages.Message(10255), Messages.Message(10256),
            Messages.Message(10257), Messages.Message(10258), Messages.Message(10259),
        };

        /// <summary>
        /// Texts 331-343 hold their lines bottom first for the sheet headings ("ファイルの実行\r\nフォルダーのスキャン/"),
        /// so the lines are joined in reverse for one check box line.
        /// </summary>
        public static string[] DetailNames
        {
            get
            {
                string[] names = new string[DetailBits.Length];
                for (int i = 0; i < names.Length; i++)
                {
                    string[] lines = Messages.Message(331 + i).Split(new[] { "\r\n" }, StringSplitOptions.None);
                    Array.Reverse(lines);
                    names[i] = string.Concat(lines);
                }
                return names;
            }
        }

        public static string FullControlName => Messages.Message(10254);
        public static string SpecialName => Messages.Message(330);
        public static string EntryTitleFormat => Messages.Message(10963);
        public static string InheritedNote => Messages.Message(10966);
        public static string ShowBasicText => Messages.Message(10964);
        public static string ShowAdvancedText => Messages.Message(10965);

        /// <summary>"Only apply these permissions to objects and/or containers within this container", with the access key T.</summary>
        public static string NoPropagateText =>
            AccessKeyText.ToWpf(Messages.Message(320).Replace("\r\n", "") + "(&T)", FADLanguages.Current.Code);

        /// <summary>The access choice of the rights; 7 when no choice matches (special).</summary>
        public static int AccessIndexOf(FileSystemRights rights)
        {
            return ExplorerView.AccessIndexOf(rights);
        }

        public static int AppliesToIndexOf(InheritanceFlags inheritance, PropagationFlags propagation)
        {
            return ExplorerView.ToIndex(ExplorerView.ToBits(inheritance, propagation));
        }

        /// <summary>The flags of an applies-to choice, without NoPropagateInherit.</summary>
        public static void AppliesToFlags(int nIndex, out InheritanceFlags inheritance, out PropagationFlags propagation)
        {
            Tuple<InheritanceFlags, PropagationFlags> flags = ItemApplyOntoSpec.ToFileSystemType((ItemApplyOntoType)nIndex, false);
            inheritance = flags.Item1;
            propagation = flags.Item2;
        }
    }
}
