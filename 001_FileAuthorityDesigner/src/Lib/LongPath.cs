using System;

namespace FileAuthorityDesigner.Lib
{
	/// <summary>
	/// Handles the \\?\ prefix of long paths.
	/// </summary>
	internal static class LongPath
	{
		private const string UNC_PREFIX = @"\\";
		private const string LONG_PREFIX = @"\\?\";
		private const string LONG_UNC_PREFIX = @"\\?\UNC\";

		/// <summary>
		/// Remove the prefix of Long.
		/// </summary>
		public static string RemovePrefix(string fullPath)
		{
			if (fullPath == "")
				return fullPath;
			// The UNC form is tested first because \\?\UNC\ also starts with \\?\. For example,
			// \\?\UNC\srv\share becomes \\srv\share.
			if (fullPath.StartsWith(LONG_UNC_PREFIX))
				return UNC_PREFIX + fullPath.Remove(0, LONG_UNC_PREFIX.Length);
			if (fullPath.StartsWith(LONG_PREFIX))
				return fullPath.Remove(0, LONG_PREFIX.Length);
			return fullPath;
		}

		/// <summary>
		/// Add the prefix of Long.
		/// </summary>
		public static string AddPrefix(string fullPath)
		{
			if (fullPath == "")
				return fullPath;

			// A path that already has a prefix is returned unchanged, so applying AddPrefix twice
			// adds nothing more.
			if (fullPath.StartsWith(LONG_UNC_PREFIX) || fullPath.StartsWith(LONG_PREFIX))
				return fullPath;
			// For example, \\srv\share becomes \\?\UNC\srv\share, and C:\a becomes \\?\C:\a.
			if (fullPath.StartsWith(UNC_PREFIX))
				return LONG_UNC_PREFIX + fullPath.Remove(0, UNC_PREFIX.Length);
			return LONG_PREFIX + fullPath;
		}

		/// <summary>
		/// Corrects a full path for use as a long path.
		/// [Directory only] A trailing \ is added when missing.
		/// [File only] A trailing U+3000 space gets a "." appended so that it is not dropped.
		/// </summary>
		public static string GetFullPathFix(string fullPath, bool isDirectory)
		{
			// fullPath must hold at least one character, or Substring is given a negative start.
			string fullPathLast = fullPath.Substring(fullPath.Length - 1);
			if (isDirectory) {
				if (fullPathLast != @"\") {
					fullPath += @"\";
				}
			} else {
				// The compared character is U+3000, the ideographic space, not an ASCII space.
				if (fullPathLast == "　") {
					fullPath += ".";
				}
			}
			return AddPrefix(fullPath);
		}
	}
}
