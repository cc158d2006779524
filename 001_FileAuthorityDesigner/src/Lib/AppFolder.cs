using System;
using System.IO;
//
// Folder of the executable, also in single file mode
//
namespace FileAuthorityDesigner.Lib
{
    //
    // Folder of the executable
    //
    internal static class AppFolder
    {
        // Folder of the EXE process, taken from AppContext.BaseDirectory.
        public static string ExeFolder
        {
            // Taking the directory of "_" drops the trailing separator, e.g. "C:\App\" gives
            // "C:\App".
            get { return Path.GetDirectoryName(Path.Combine(AppContext.BaseDirectory, "_")); }
        }
    }
}
