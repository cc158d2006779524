using System;
using System.Collections.Generic;
using System.Security.AccessControl;
using System.Security.Principal;
using FileAuthorityDesigner.EditingInfo;
using FileAuthorityDesigner.EditingInfo.Adaptor;
using FileAuthorityDesigner.Lib;

namespace FileAuthorityDesigner.Core
{
	/// <summary>
	/// Batch inheritance replacement runner (Out_010): applies the batch operation file.
	/// </summary>
	internal static class BatchApplyRun
	{
		public const string UndoKind = "batch";

		/// <summary>
		/// Applies the batch operation file in the given editing tree.
		///
		/// The kind, number and order of operations all follow the tree (
		/// <see cref="BatchExecutor"/>).
		///
		/// Undo captures the DACL immediately before the first operation on each target in the batch
		/// operation file. Folders also capture the DACLs of everything under them.
		/// When a DACL cannot be captured, the run halts before anything is written.
		/// </summary>
		public static FadRunResult Run(EditingRoot root,
			List<string> log, IProgress<FadProgress> progress, System.Threading.CancellationToken token)
		{
			return Run(root, RealFileSystem.Instance, log, progress, token);
		}

		// captureUndo false writes no snapshot.
		internal static FadRunResult Run(EditingRoot root, IFileSystem fileSystem,
			List<string> log, IProgress<FadProgress> progress, System.Threading.CancellationToken token,
			bool captureUndo = true)
		{
			FadRunResult result = new FadRunResult();
			FadProgressReporter reporter = new FadProgressReporter(progress, result);

			// Capture the operation list once on the caller thread.
			List<BatchListItem> batchItems = BatchList.Items(root);

			UndoWriter undo = null;
			CountingFileSystem counting = null;
			try
			{
				if (batchItems.Count == 0)
				{
					result.Total = 0;
					return result;
				}
				// In preorder the first listed item is the topmost one.
				result.RootPath = TreeSecurityNative.ApiPath(batchItems[0].Path);

				// Replacement on a folder re-applies its explicit entries on every descendant
				// (TreeSecurityApply), so count that as real work, not one line per folder.
				long total = batchItems.Count;

				if (captureUndo)
				{
					// Dry run: undo is captured here first, and the total is counted up-front.
					reporter.Stage = FadStage.Counting;
					List<string> pre = new List<string>();
					foreach (BatchListItem item in batchItems)
					{
						if (token.IsCancellationRequested)
						{
							result.IsCancelled = true;
							break;
						}
						string api = TreeSecurityNative.ApiPath(item.Path);
						reporter.CurrentPath = api;
						// The folder's PreScan has already captured this item, and preorder puts
						// the folder first.
						if (IsUnder(api, pre))
						{
							continue;
						}
						try
						{
							uint status;
							string sddl = TreeSecurityNative.GetDaclSddl(api, out status);
							// The first target creates the undo file and records "" when its DACL
							// is unreadable. Later targets are written only when their DACL could
							// be read.
							if (undo == null)
							{
								undo = UndoWriter.Create(BatchApplyRun.UndoKind, api, item.IsDirectory, sddl ?? "", "");
								result.UndoFile = undo.Path;
							}
							else if (sddl != null)
							{
								undo.WriteItem(api, item.IsDirectory, sddl);
							}
							if (sddl == null)
							{
								result.NotUndoable++;
							}

							if (item.IsDirectory)
							{
								// Replacement descends to every descendant, the folder itself excluded.
								long underReplace = TreeSecurityApply.PreScan(api, undo, result, reporter,
									token) - 1;
								if (item.IsReplace)
								{
									total += underReplace;
								}
								// Every folder is recorded, not only replacement folders, because
								// PreScan captured its subtree either way.
								pre.Add(api);
							}
							reporter.Counted++;
							reporter.Tick();
						}
						catch (Exception ex)
						{
							// No snapshot of the target: halt rather than write.
							result.AddFailure(api, Messages.Message(10711) + ex.Message);
							result.IsCancelled = true;
							break;
						}
					}
					if (token.IsCancellationRequested)
					{
						result.IsCancelled = true;
					}
					if (result.IsCancelled)
					{
						// Counts listed items, not the expanded total, because nothing has been
						// written yet.
						result.NotWritten = batchItems.Count;
						return result;
					}
				}

				reporter.Stage = FadStage.Writing;
				reporter.Total = total;
				result.Total = total;
				counting = new CountingFileSystem(fileSystem, result, reporter);
				// The executor writes through the counting wrapper, so each SetAccessControl call
				// updates progress and the Written and Failed counts.
				BatchExecutor.Execute(counting, root.Root,
					delegate(string message)
					{
						if (log != null)
						{
							log.Add(message);
						}
						// The failure is attributed to the path most recently opened through
						// GetCurrentFileSystemInfo.
						result.AddFailure(counting.CurrentPath ?? "", message);
					},
					delegate { return token.IsCancellationRequested; });
				result.IsCancelled = token.IsCancellationRequested;
				// For example, a total of 10 with 7 done leaves 3. Max keeps this at 0 if more
				// writes happen than were counted.
				result.NotWritten = Math.Max(0, total - counting.Done);
			}
			finally
			{
				if (undo != null)
				{
					// The file is closed here, even on an exception, before the deletion below can
					// remove it.
					undo.Dispose();
				}
				result.Elapsed = reporter.Elapsed;
				reporter.Final();
			}

			// Nothing written, so keep no undo file.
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
			// Only a stop after a partial write goes to the event log.
			if (result.IsCancelled && result.Written > 0)
			{
				FadRunEventLog.WriteStopped(result);
			}
			return result;
		}

		private static bool IsUnder(string apiPath, List<string> folders)
		{
			foreach (string f in folders)
			{
				// The trailing separator keeps "C:\A" from matching "C:\AB". Matching ignores
				// case.
				string prefix = f.TrimEnd('\\') + "\\";
				if (apiPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
					|| string.Equals(apiPath, f, StringComparison.OrdinalIgnoreCase))
				{
					return true;
				}
			}
			return false;
		}

		// Progress is counted here so every write, including those under a replacement,
		// is reflected without touching the shared executor.
		private sealed class CountingFileSystem : IFileSystem
		{
			private readonly IFileSystem m_inner;
			private readonly FadRunResult m_result;
			private readonly FadProgressReporter m_reporter;
			public string CurrentPath;
			public long Done;

			public CountingFileSystem(IFileSystem inner, FadRunResult result, FadProgressReporter reporter)
			{
				m_inner = inner;
				m_result = result;
				m_reporter = reporter;
			}

			public IFileSystemInfo GetCurrentFileSystemInfo(string path)
			{
				CurrentPath = path;
				return new CountingInfo(m_inner.GetCurrentFileSystemInfo(path), path, this);
			}

			public IFileSystemAccessRule CreateFileSystemAccessRule(object identity,
				FileSystemRights fileSystemRights, InheritanceFlags inheritanceFlags,
				PropagationFlags propagationFlags, AccessControlType accessControlType)
			{
				return m_inner.CreateFileSystemAccessRule(identity, fileSystemRights, inheritanceFlags,
					propagationFlags, accessControlType);
			}

			public IFileSystemSecurity CreateEmptySystemSecurity(string path)
			{
				return m_inner.CreateEmptySystemSecurity(path);
			}

			public string[] GetFilesAndDirectories(string path)
			{
				return m_inner.GetFilesAndDirectories(path);
			}

			public bool IsDirectory(string path)
			{
				return m_inner.IsDirectory(path);
			}

			internal void Written(string path, bool ok)
			{
				// Counts both successful and failed writes, so Total minus Done is what was never
				// attempted.
				Done++;
				if (ok)
				{
					m_result.Written++;
					m_result.LastPath = path;
					m_reporter.Succeeded++;
				}
				else
				{
					m_result.Failed++;
					m_reporter.Failed++;
				}
				m_reporter.CurrentPath = path;
				m_reporter.Tick();
			}
		}

		private sealed class CountingInfo : IFileSystemInfo
		{
			private readonly IFileSystemInfo m_inner;
			private readonly string m_strPath;
			private readonly CountingFileSystem m_owner;

			public CountingInfo(IFileSystemInfo inner, string path, CountingFileSystem owner)
			{
				m_inner = inner;
				m_strPath = path;
				m_owner = owner;
			}

			public IFileSystemSecurity GetAccessControl()
			{
				return m_inner.GetAccessControl();
			}

			public void SetAccessControl(IFileSystemSecurity security)
			{
				try
				{
					m_inner.SetAccessControl(security);
				}
				catch (Exception)
				{
					// The failure is recorded, then rethrown so the executor still handles the
					// error.
					m_owner.Written(m_strPath, false);
					throw;
				}
				m_owner.Written(m_strPath, true);
			}
		}
	}
}
