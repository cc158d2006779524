// Stand-in for the outside library Alsarex.Shared (not available): only the members this program calls.
using System;
using System.IO;

namespace Alsarex.Shared
{
    public static class AppEnvironment
    {
        /// <summary>The folder of the running program, without a trailing separator.</summary>
        public static string ExecutableDirectory
        {
            get { return Path.GetDirectoryName(Path.Combine(AppContext.BaseDirectory, "_")); }
        }
    }
}
