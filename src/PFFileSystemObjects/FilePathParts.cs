using System;
using System.Data;
using System.Text;

namespace PFFileSystemObjects {
    /// <summary>
    /// Store the parts of a file into a storage class and utility for purposes
    /// other than that of a 'file name'.
    /// </summary>
    public struct FilePathParts {
        /// <summary>
        /// In default(FilePathParts) all four fields are null.
        /// </summary>
        private string pathRoot;
        private string folderPath;
        private string fileName;
        private string fileExtension;

        /// <summary>
        /// String value used to hold the path root of the file.
        /// </summary>
        public string PathRoot {
            get {
                return pathRoot;
            }
            set {
                pathRoot = value;
            }
        }
        /// <summary>
        /// String value used to hold the folder path where the file resides
        /// within the stored folder path.
        /// </summary>
        public string FolderPath {
            get {
                return folderPath;
            }
            set {
                folderPath = value;
            }
        }
        /// <summary>
        /// String value used to identify the file name (without file extension)
        /// of the stored file.
        /// </summary>
        public string FileName {
            get {
                return fileName;
            }
            set {
                fileName = value;
            }
        }
        /// <summary>
        /// String value used to identify the respective file extension of the
        /// file name stored (the extension with the dot that represents the extension).
        /// A simple '.' concatenated with the file extension comprises a file extension
        /// that is handled within this application.
        /// </summary>
        public string FileExtension {
            get {
                return fileExtension;
            }
            set {
                fileExtension = value;
            }
        }

        /// <summary>
        /// Initialize the file path parts struct
        /// </summary>
        /// <param name="root"></param>
        /// <param name="folder"></param>
        /// <param name="fileName"></param>
        /// <param name="fileExt"></param>
        public FilePathParts(string root, string folder, string fileName, string fileExt) {
            this.pathRoot = root;
            this.folderPath = folder;
            this.fileName = fileName;
            this.fileExtension = fileExt;
        }

        /// <summary>
        /// Return the stored values into a 
        /// single string structure that can be easily
        /// printed.
        /// </summary>
        /// <returns></returns>
        public override string ToString() {
            StringBuilder sb = new StringBuilder();
            Type t = this.GetType();
            // Reflection picks up every public instance property, so a property added later shows
            // up in this text without changes here. The order of GetProperties is not guaranteed,
            // so callers should not parse this output by position.
            System.Reflection.PropertyInfo[] pi = t.GetProperties();
            for (int idx = 0; idx <= pi.Length - 1; idx++) {
                System.Reflection.PropertyInfo ppi = pi[idx];
                // The null index argument fits these non-indexed properties; each call boxes a
                // copy of this struct, which is fine for reading.
                object val = ppi.GetValue(this, null);
                sb.Append(ppi.Name);
                sb.Append(": ");

                // Null and empty differ here: null prints "<null value>", while an empty string
                // prints nothing after the colon.
                if (val != null) {
                    sb.Append(val.ToString());
                }
                else {
                    sb.Append("<null value>");
                }
                // Every entry, including the last, ends with two spaces.
                sb.Append("  ");
            }

            return sb.ToString();
        }
    }
}
