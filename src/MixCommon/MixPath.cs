using System;
using System.IO;

namespace MixCommon
{
    /// <summary>
    /// The folders shared by the programs that use the library.
    /// </summary>
    public static class MixPath
    {
        private static string Root
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "MixHardware"); }
        }

        /// <summary>
        /// The shared data folder, ending with a directory separator.
        /// </summary>
        public static string CommonDataDirectory
        {
            get { return Path.Combine(Root, "Data") + Path.DirectorySeparatorChar; }
        }

        /// <summary>
        /// The log folder, without a trailing separator.
        /// </summary>
        public static string LogDirectory
        {
            get { return Path.Combine(Root, "Log"); }
        }
    }
}
