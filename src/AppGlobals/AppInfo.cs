using System;
using System.IO;
using System.Reflection;

namespace AppGlobals
{
    public static class AppInfo
    {
        /// <summary>
        /// Full path of the program that was started; the calling assembly when the process has no managed entry assembly.
        /// </summary>
        public static string CurrentEntryAssembly
        {
            get { return (Assembly.GetEntryAssembly() ?? Assembly.GetCallingAssembly()).Location; }
        }

        public static string CurrentEntryAssemblyDirectory
        {
            get { return Path.GetDirectoryName(CurrentEntryAssembly); }
        }
    }
}
