using System;
using System.Collections.Generic;

namespace FileAuthorityDesigner.EditingInfo
{
    internal static class PathEx
    {
        /// <summary>
        /// Splits a full path (without the long-path prefix) into the names of the editing tree:
        /// the root first, with its backslash ("C:\" or "\\server\share\"), then each folder or
        /// file. "C:\Data\Sales\" gives "C:\", "Data", "Sales". A path that is not a full path
        /// (drive or UNC) throws ArgumentException.
        /// </summary>
        public static string[] SeparateElement(string path)
        {
            string root;
            if (path.Length >= 2 && path[1] == ':' && char.IsLetter(path[0]) && (path.Length == 2 || path[2] == '\\'))
            {
                root = path.Substring(0, 2) + "\\";
            }
            else if (path.StartsWith(@"\\", StringComparison.Ordinal))
            {
                string[] unc = path.Substring(2).Split('\\');
                if (unc.Length < 2 || unc[0].Length == 0 || unc[1].Length == 0)
                {
                    throw new ArgumentException(path);
                }
                root = @"\\" + unc[0] + "\\" + unc[1] + "\\";
            }
            else
            {
                throw new ArgumentException(path);
            }

            List<string> elements = new List<string>();
            elements.Add(root);
            foreach (string element in path.Substring(Math.Min(root.Length, path.Length)).Split('\\'))
            {
                if (element.Length > 0)
                {
                    elements.Add(element);
                }
            }
            return elements.ToArray();
        }
    }
}
