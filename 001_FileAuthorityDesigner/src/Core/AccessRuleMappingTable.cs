/*
 * Builds the table that links each access-right column of the sheet to an AccessRuleType and its
 * rights mask, and registers it as the shared default in AccessRule.Mappings. Create returns a
 * Generic entry with no column (-1) and mask 0, then one entry for each ColumnNames name, 24 in
 * all. Special also has mask 0. Column numbers come from the caller's lookup or, by default, from
 * FIRST_COLUMN_INDEX plus the name's position, so reordering ColumnNames moves the default
 * columns.
 */
using System;
using System.Collections.Generic;
using System.Security.AccessControl;
using FileAuthorityDesigner.Lib;

namespace FileAuthorityDesigner.Core
{
	/// <summary>
	/// アクセス権列の列名と権利値の対応表。列番号は FIRST_COLUMN_INDEX から ColumnNames の並び順。
	/// </summary>
	internal static class AccessRuleMappingTable
	{
		/// <summary>先頭のアクセス権列の番号</summary>
		public const int FIRST_COLUMN_INDEX = 14;

		/// <summary>アクセス権列の列名。並びは列の並び</summary>
		public static readonly string[] ColumnNames = new string[]
		{
			"IsGenericRead",
			"IsGenericExecute",
			"IsGenericWrite",
			"IsGenericAll",
			"IsFullControl",
			"IsModify",
			"IsReadAndExecute",
			"IsRead",
			"IsWrite",
			"IsSpecial",
			// 特殊なアクセス許可の各項目
			"IsExecuteFile",
			"IsReadData",
			"IsReadAttributes",
			"IsReadExtendedAttributes",
			"IsCreateFiles",
			"IsAppendData",
			"IsWriteAttributes",
			"IsWriteExtendedAttributes",
			"IsDeleteSubdirectoriesAndFiles",
			"IsDelete",
			"IsReadPermissions",
			"IsChangePermissions",
			"IsTakeOwnership",
		};

		/// <summary>
		/// Serialises EnsureMappings so that concurrent first calls add the table only once.
		/// </summary>
		private static readonly object s_lock = new object();

		public static List<AccessRuleMapping> Create(Func<string, int> columnIndexOf = null)
		{
			// The default column is the position in ColumnNames plus 14. For example, "IsRead" at
			// position 7 gives 21 and "IsTakeOwnership" at 22 gives 36. A name missing from
			// ColumnNames would give 13, because Array.IndexOf returns -1.
			var index = columnIndexOf ?? ((string name) => (FIRST_COLUMN_INDEX + Array.IndexOf(ColumnNames, name)));
			// The generic bits are written as uint literals because FileSystemRights has no
			// members for them, and 0x80000000 does not fit in an int.
			return new List<AccessRuleMapping>
			{
				new AccessRuleMapping(AccessRuleType.Generic, (uint)0, -1),
				new AccessRuleMapping(AccessRuleType.GenericRead, 0x80000000u, index("IsGenericRead")),
				new AccessRuleMapping(AccessRuleType.GenericExecute, 0x20000000u, index("IsGenericExecute")),
				new AccessRuleMapping(AccessRuleType.GenericWrite, 0x40000000u, index("IsGenericWrite")),
				new AccessRuleMapping(AccessRuleType.GenericAll, 0x10000000u, index("IsGenericAll")),
				new AccessRuleMapping(AccessRuleType.FullControl, (uint)FileSystemRights.FullControl, index("IsFullControl")),
				new AccessRuleMapping(AccessRuleType.Modify, (uint)FileSystemRights.Modify, index("IsModify")),
				new AccessRuleMapping(AccessRuleType.ReadAndExecute, (uint)FileSystemRights.ReadAndExecute, index("IsReadAndExecute")),
				new AccessRuleMapping(AccessRuleType.Read, (uint)FileSystemRights.Read, index("IsRead")),
				new AccessRuleMapping(AccessRuleType.Write, (uint)FileSystemRights.Write, index("IsWrite")),
				new AccessRuleMapping(AccessRuleType.Special, (uint)0, index("IsSpecial")),
				new AccessRuleMapping(AccessRuleType.ExecuteFile, (uint)FileSystemRights.ExecuteFile, index("IsExecuteFile")),
				new AccessRuleMapping(AccessRuleType.ReadData, (uint)FileSystemRights.ReadData, index("IsReadData")),
				new AccessRuleMapping(AccessRuleType.ReadAttributes, (uint)FileSystemRights.ReadAttributes, index("IsReadAttributes")),
				new AccessRuleMapping(AccessRuleType.ReadExtendedAttributes, (uint)FileSystemRights.ReadExtendedAttributes, index("IsReadExtendedAttributes")),
				new AccessRuleMapping(AccessRuleType.CreateFiles, (uint)FileSystemRights.CreateFiles, index("IsCreateFiles")),
				new AccessRuleMapping(AccessRuleType.AppendData, (uint)FileSystemRights.AppendData, index("IsAppendData")),
				new AccessRuleMapping(AccessRuleType.WriteAttributes, (uint)FileSystemRights.WriteAttributes, index("IsWriteAttributes")),
				new AccessRuleMapping(AccessRuleType.WriteExtendedAttributes, (uint)FileSystemRights.WriteExtendedAttributes, index("IsWriteExtendedAttributes")),
				new AccessRuleMapping(AccessRuleType.DeleteSubdirectoriesAndFiles, (uint)FileSystemRights.DeleteSubdirectoriesAndFiles, index("IsDeleteSubdirectoriesAndFiles")),
				new AccessRuleMapping(AccessRuleType.Delete, (uint)FileSystemRights.Delete, index("IsDelete")),
				new AccessRuleMapping(AccessRuleType.ReadPermissions, (uint)FileSystemRights.ReadPermissions, index("IsReadPermissions")),
				new AccessRuleMapping(AccessRuleType.ChangePermissions, (uint)FileSystemRights.ChangePermissions, index("IsChangePermissions")),
				new AccessRuleMapping(AccessRuleType.TakeOwnership, (uint)FileSystemRights.TakeOwnership, index("IsTakeOwnership")),
			};
		}

		/// <summary>
		/// AccessRule.Mappings が空のときだけ既定の対応表を登録する
		/// </summary>
		public static void EnsureMappings()
		{
			lock (s_lock)
			{
				// A list that already holds any entry is left as it is, so mappings added
				// elsewhere first are kept and are never merged with these defaults.
				if (AccessRule.Mappings.Count == 0)
					AccessRule.Mappings.AddRange(Create());
			}
		}
	}
}
