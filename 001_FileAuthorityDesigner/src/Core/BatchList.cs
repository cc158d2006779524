using System;
using System.Collections.Generic;
using System.Globalization;
using FileAuthorityDesigner.EditingInfo;
using FileAuthorityDesigner.EditingInfo.Adaptor;
using FileAuthorityDesigner.Lib;

namespace FileAuthorityDesigner.Core
{
	/// <summary>
	/// Items of the inheritance batch execution list (Out_010)
	/// </summary>
	internal sealed class BatchListItem
	{
		/// <summary>
		/// Target node in the editing tree
		/// The folder that executes replacement, and the folder containing one that has an access control lists
		/// </summary>
		public EditingFileInfo Node;

		/// <summary>
		/// Path on the disk
		/// </summary>
		public string Path;

		/// <summary>
		/// Whether this is a folder
		/// </summary>
		public bool IsDirectory;

		/// <summary>
		/// Inheritance setting of the node
		/// </summary>
		public bool? Inherited;

		/// <summary>
		/// Number of entries added
		/// </summary>
		public int Added;

		/// <summary>
		/// Number of entries deleted
		/// </summary>
		public int Removed;

		/// <summary>
		/// Folder that executes replacement
		/// </summary>
		public bool IsReplace;

		/// <summary>
		/// <see cref="EditingFileInfo.Mode"/> value (0 when not set)
		/// </summary>
		public int Mode;
	}

	/// <summary>
	/// The list in which batch execution targets are shown.
	/// Both the checkbox display (Out_010) and the print output use this list.
	/// </summary>
	internal static class BatchList
	{
		/// <summary>
		/// Collects, per node, the targets that the current settings will modify.
		/// </summary>
		public static List<BatchListItem> Items(EditingRoot root)
		{
			List<BatchListItem> items = new List<BatchListItem>();
			if (root != null && root.Root != null)
			{
				Walk(root.Root, items);
			}
			return items;
		}

		/// <summary>
		/// Walks in preorder, so every folder is listed before anything under it. The undo pass in
		/// BatchApplyRun depends on this order to skip entries already captured under a folder. A
		/// replacement folder is listed and still descended into.
		/// </summary>
		private static void Walk(EditingFileInfo node, List<BatchListItem> items)
		{
			EditingDirectoryInfo dir = node as EditingDirectoryInfo;
			bool isReplace = dir != null && dir.IsExecuteReplace;

			// Items with no settings are not shown in the list. The root scan entry is not listed.
			if (node.Parent != null
				&& (isReplace || node.Inherited.HasValue || node.AccessRules.Count > 0))
			{
				BatchListItem item = new BatchListItem();
				item.Node = node;
				item.Path = LongPath.RemovePrefix(node.GetFullPath());
				item.IsDirectory = node.IsDirectory;
				item.Inherited = node.Inherited;
				item.IsReplace = isReplace;
				item.Mode = node.Mode ?? 0;
				// Every editing type other than Add counts as a removal.
				foreach (EditingAccessRule rule in node.AccessRules)
				{
					if (rule.EditingType == EditingAccessRule.EditingTypeEnum.Add)
					{
						item.Added++;
					}
					else
					{
						item.Removed++;
					}
				}
				items.Add(item);
			}

			if (dir != null)
			{
				foreach (EditingFileInfo child in dir.Children)
				{
					Walk(child, items);
				}
			}
		}

		/// <summary>
		/// Marks whether to change the given folder's own setting.
		///
		/// The editing tree is consulted directly.
		/// </summary>
		public static bool IsFolderMarked(EditingRoot root, string strPath)
		{
			if (root == null || root.Root == null || string.IsNullOrEmpty(strPath))
			{
				return false;
			}

			string[] elements;
			try
			{
				// Each element is lower-cased here, then compared ordinally with the node names
				// below.
				elements = PathEx.SeparateElement(
					LongPath.RemovePrefix(strPath).ToLower(CultureInfo.CurrentCulture));
			}
			catch (Exception)
			{
				// A path that cannot be split into elements counts as not marked.
				return false;
			}

			EditingDirectoryInfo dir = root.Root;
			foreach (string element in elements)
			{
				// The folder that executes replacement marks this folder and everything under it.
				if (dir.IsExecuteReplace)
				{
					return true;
				}

				EditingDirectoryInfo child = null;
				foreach (EditingFileInfo info in dir.Children)
				{
					EditingDirectoryInfo f = info as EditingDirectoryInfo;
					if (f != null
						&& string.Equals(f.Name.TrimEnd('\\'), element.TrimEnd('\\'),
							StringComparison.Ordinal))
					{
						child = f;
						break;
					}
				}

				if (child == null)
				{
					// A path that has no node in the tree is not marked.
					return false;
				}
				dir = child;
			}

			// If the path has no elements, the root itself is tested here.
			if (dir.IsExecuteReplace || dir.Inherited.HasValue || dir.AccessRules.Count > 0)
			{
				return true;
			}

			// The child files directly under the folder also count as a change of this folder.
			foreach (EditingFileInfo info in dir.Children)
			{
				if (info is EditingDirectoryInfo)
				{
					continue;
				}
				if (info.Inherited.HasValue || info.AccessRules.Count > 0)
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Load an editing tree from an access control list file.
		/// </summary>
		public static EditingRoot Load(string strFile)
		{
			EditingRoot root = new EditingRoot();
			EditingExtensions.LoadFile(root, strFile);
			return root;
		}
	}
}
