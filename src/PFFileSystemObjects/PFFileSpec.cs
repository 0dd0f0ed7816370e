using System;
using System.Text.RegularExpressions;

namespace PFFileSystemObjects {
    /// <summary>
    /// A wildcard file specification ('*' any characters, '?' one character, a closing '.*' also
    /// matching no extension, case ignored). A pattern without a folder is matched against the file
    /// name alone, one with a folder against the whole path ('\' and '/' alike).
    /// </summary>
    public class PFFileSpec {
        private Regex _regex;
        private bool _wholePath;

        public PFFileSpec(string searchPattern) {
            string pattern = searchPattern.Replace('\\', '/');
            _wholePath = pattern.Contains("/");
            string rx = Regex.Escape(pattern).Replace(@"\*", ".*").Replace(@"\?", ".");
            if (rx.EndsWith(@"\..*")) { rx = rx.Substring(0, rx.Length - 4) + @"(\..*)?"; }
            _regex = new Regex("^" + rx + "$", RegexOptions.IgnoreCase);
        }

        public bool IsMatch(string fileName) {
            string name = fileName.Replace('\\', '/');
            return _regex.IsMatch(_wholePath ? name : name.Substring(name.LastIndexOf('/') + 1));
        }
    }
}
