using System;
using System.Collections.Generic;
using FileAuthorityDesigner.ExcelApply;
using FileAuthorityDesigner.Lib;

namespace FileAuthorityDesigner.Core
{
	/// <summary>
	/// Excel read-back apply runner: applies the selected items of the confirmation dialog. Undo
	/// captures every selected item with the value read before the write.
	/// </summary>
	internal static class ExcelApplyRun
	{
		public const string UndoKind = "excelapply";

		/// <summary>
		/// Applies the selected items of the plan.
		/// </summary>
		public static FadRunResult Run(ApplyPlan plan, Action<int, int> progress,
			System.Threading.CancellationToken token)
		{
			FadRunResult result = new FadRunResult();
			// There is no progress sink. The reporter serves PreScan and the elapsed time.
			FadProgressReporter reporter = new FadProgressReporter(null, result);

			// Select on the caller thread.
			List<KeyValuePair<string, bool>> targets = SelectedPaths(plan);
			// One per distinct selected path. Folder descendants are not counted.
			result.Total = targets.Count;
			UndoWriter undo = null;
			try
			{
				if (targets.Count == 0)
				{
					return result;
				}
				result.RootPath = TreeSecurityNative.ApiPath(targets[0].Key);

				// Every selected item is snapshotted before its apply, including the contents of
				// selected folders. Without a snapshot nothing is applied.
				reporter.Stage = FadStage.Counting;
				List<string> pre = new List<string>();
				foreach (KeyValuePair<string, bool> item in targets)
				{
					if (token.IsCancellationRequested)
					{
						result.IsCancelled = true;
						break;
					}
					string api = TreeSecurityNative.ApiPath(item.Key);
					// Already captured by the PreScan of a selected folder earlier in the list.
					if (IsUnder(api, pre))
					{
						continue;
					}
					try
					{
						uint status;
						string sddl = TreeSecurityNative.GetDaclSddl(api, out status);
						if (undo == null)
						{
							// item.Value is the IsDirectory flag from SelectedPaths.
							undo = UndoWriter.Create(ExcelApplyRun.UndoKind, api, item.Value, sddl ?? "", "");
							result.UndoFile = undo.Path;
						}
						else if (sddl != null)
						{
							undo.WriteItem(api, item.Value, sddl);
						}
						if (sddl == null)
						{
							result.NotUndoable++;
						}
						if (item.Value)
						{
							// The apply may descend to every descendant, so their DACLs are snapshotted too.
							TreeSecurityApply.PreScan(api, undo, result, reporter, token);
							pre.Add(api);
						}
					}
					catch (Exception ex)
					{
						result.AddFailure(api, Messages.Message(10711) + ex.Message);
						// A missing snapshot stops the run before any item is applied.
						result.IsCancelled = true;
						break;
					}
				}
			}
			finally
			{
				if (undo != null)
				{
					// The undo file is closed before the apply below starts.
					undo.Dispose();
				}
			}
			if (token.IsCancellationRequested)
			{
				result.IsCancelled = true;
			}
			if (!result.IsCancelled)
			{
				ExcelApplyPlan.Apply(plan,
					delegate { return token.IsCancellationRequested; }, progress);
				result.IsCancelled = token.IsCancellationRequested;
			}
			// Counted from the plan items' own flags, so a cancelled apply still reports what it
			// wrote.
			foreach (ApplyItem i in plan.Items)
			{
				if (i.IsApplied)
				{
					result.Written++;
				}
			}
			result.Elapsed = reporter.Elapsed;
			// Nothing was written, so the undo file is not kept.
			if (result.Written == 0 && result.UndoFile != null)
			{
				try
				{
					System.IO.File.Delete(result.UndoFile);
				}
				catch (Exception)
				{
				}
				result.UndoFile = null;
			}
			if (result.IsCancelled && result.Written > 0)
			{
				FadRunEventLog.WriteStopped(result);
			}
			return result;
		}

		// Selected items, deduplicated by path, in display order; errors are never applied.
		internal static List<KeyValuePair<string, bool>> SelectedPaths(ApplyPlan plan)
		{
			List<KeyValuePair<string, bool>> list = new List<KeyValuePair<string, bool>>();
			// Duplicates are matched ignoring case, and the first occurrence in display order is
			// kept.
			HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			foreach (ApplyItem item in plan.Items)
			{
				if (item.IsSelected && item.Kind != ApplyKind.Error && seen.Add(item.Path))
				{
					list.Add(new KeyValuePair<string, bool>(item.Path, item.IsDirectory));
				}
			}
			return list;
		}

		private static bool IsUnder(string apiPath, List<string> folders)
		{
			foreach (string f in folders)
			{
				string prefix = f.TrimEnd('\\') + "\\";
				if (apiPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
					|| string.Equals(apiPath, f, StringComparison.OrdinalIgnoreCase))
				{
					return true;
				}
			}
			return false;
		}
	}
}
