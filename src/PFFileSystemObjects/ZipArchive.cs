using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

using C1.C1Zip;

namespace PFFileSystemObjects {
    /// <summary>
    /// Wrapper around a C1Zip archive file.
    /// </summary>
    public class ZipArchive {
        private C1ZipFile _zip;
        private StringBuilder _msg = new StringBuilder();

        public ZipArchive(string fileName) {
            _zip = new C1ZipFile(fileName);
        }
        public ZipArchive(string fileName, string password) {
            _zip = new C1ZipFile(fileName);
            _zip.Password = password;
        }

        public string FileName {
            get { return _zip.FileName; }
        }
        public int Count {
            get {
                C1ZipEntryCollection entries = _zip.Entries;
                return entries.Count;
            }
        }
        public string[] Entries {
            get { return GetArrayOfArchiveEntries(); }
        }

        public string Comment {
            get { return _zip.Comment; }
            set { _zip.Comment = value; }
        }
        public ZipCompressionLevel CompressionLevel {
            get { return _zip.CompressionLevel; }
            set { _zip.CompressionLevel = value; }
        }
        public int MemoryThreshold {
            get { return _zip.MemoryThreshold; }
            set { _zip.MemoryThreshold = value; }
        }
        public bool OverwriteHidden {
            get { return _zip.OverwriteHidden; }
            set { _zip.OverwriteHidden = value; }
        }
        public bool OverwriteReadOnly {
            get { return _zip.OverwriteReadOnly; }
            set { _zip.OverwriteReadOnly = value; }
        }
        public bool OverwriteSystem {
            get { return _zip.OverwriteSystem; }
            set { _zip.OverwriteSystem = value; }
        }
        public string TempFileName {
            get { return _zip.TempFileName; }
            set { _zip.TempFileName = value; }
        }
        public bool UseUtf8Encoding {
            get { return _zip.UseUtf8Encoding; }
            set { _zip.UseUtf8Encoding = value; }
        }

        /// <summary>
        /// Compress a file into a ZIP file.  This method is analogous to ZipIt.AddFile()
        /// method, except that we compress files in the DEFAULT compression mode.
        /// </summary>
        /// <param name="sourceFile"></param>
        /// <returns></returns>
        public bool AddFile(string sourceFile) {
            bool success = false;
            try {
                _zip.Entries.Add(sourceFile);
                success = true;
            }
            catch (Exception ex) {
                throw new Exception(ex.Message);
            }
            return success;
        }
        /// <summary>
        /// Compress a file into a ZIP file.  The suorce file path will be explicitly
        /// declared in the ZIP file.  This method is analogous to ZipIt.AddFileEx(),
        /// except in that in the DEFAULT compression mode.
        /// </summary>
        /// <param name="sourceFile"></param>
        /// <param name="pathLevel"></param>
        /// <returns></returns>
        public bool AddFile(string sourceFile, int pathLevel) {
            bool success = false;
            try {
                _zip.Entries.Add(sourceFile, pathLevel);
                success = true;
            }
            catch (Exception ex) {
                throw new Exception(ex.Message);
            }
            return success;
        }
        /// <summary>
        /// Compress a file into a ZIP file, where the file to be zipped has
        /// a different name than the source file.
        /// </summary>
        /// <param name="sourceFile"></param>
        /// <param name="entryName"></param>
        /// <returns></returns>
        public bool AddFile(string sourceFile, string entryName) {
            bool success = false;
            try {
                _zip.Entries.Add(sourceFile, entryName);
                success = true;
            }
            catch (Exception ex) {
                throw new Exception(ex.Message);
            }
            return success;
        }
        /// <summary>
        /// Compress multiple files superficially into a ZIP file.  This
        /// method is analogous to ZipIt.AddFiles().
        /// </summary>
        /// <param name="sourceFiles"></param>
        /// <returns></returns>
        public bool AddFiles(string[] sourceFiles) {
            bool success = false;
            try {
                _zip.Entries.Add(sourceFiles);
                success = true;
            }
            catch (Exception ex) {
                throw new Exception(ex.Message);
            }
            return success;
        }
        /// <summary>
        /// Compress all the files within a folder into a ZIP file, where
        /// the file path to the folder is implemented as it is in the source
        /// directory. This method is analogous to ZipIt.AddFolderEx()
        /// </summary>
        /// <param name="folderName"></param>
        /// <returns></returns>
        public bool AddFolder(string folderName) {
            bool success = false;
            try {
                _zip.Entries.AddFolder(folderName);
                success = true;
            }
            catch (Exception ex) {
                throw new Exception(ex.Message);
            }
            return success;
        }
        /// <summary>
        /// Compress all the files within a folder into a ZIP file.  We
        /// can specify a wildcard pattern that will provide a level of
        /// filtering when you want to compress non-identical files within
        /// a single folder.
        /// </summary>
        /// <param name="folderName"></param>
        /// <param name="searchPattern"></param>
        /// <returns></returns>
        public bool AddFolder(string folderName, string searchPattern) {
            bool success = false;
            try {
                _zip.Entries.AddFolder(folderName, searchPattern);
                success = true;
            }
            catch (Exception ex) {
                throw new Exception(ex.Message);
            }
            return success;
        }
        /// <summary>
        /// Compress all the files within a folder into a ZIP file.  We
        /// can specify a wildcard pattern that will provide a level of
        /// filtering when you want to compress non-identical files within
        /// a single folder.  We can also specify whether or not to include 
        /// the files within sub-directories.
        /// </summary>
        /// <param name="folderName"></param>
        /// <param name="searchPattern"></param>
        /// <param name="includeSubFolders"></param>
        /// <returns></returns>
        public bool AddFolder(string folderName, string searchPattern, bool includeSubFolders) {
            bool success = false;
            try {
                _zip.Entries.AddFolder(folderName, searchPattern, includeSubFolders);
                success = true;
            }
            catch (Exception ex) {
                throw new Exception(ex.Message);
            }
            return success;
        }
        /// <summary>
        /// Add multiple folders to a ZIP file.  This method will implement the
        /// equivalent of the ZipIt.AddFolderEx() method.  All folders implement
        /// their respective folder hierarchy paths.
        /// </summary>
        /// <param name="folderNames"></param>
        /// <returns></returns>
        public bool AddFolders(string[] folderNames) {
            bool success = false;
            try {
                if (folderNames == null) { throw new Exception("folderNames parameter cannot be null."); }

                /*
                 * Loops through each folder listed as source folder.  Obtain all
                 * files within the column (Zip or self-extract) - any filtering is
                 * done within the called method.
                 */
                for (int i = 0; i < folderNames.Length; i++) {
                    AddFolder(folderNames[i]);
                }
                success = true;
            }
            catch (Exception ex) {
                throw new Exception(ex.Message);
            }
            return success;
        }
        /// <summary>
        /// Add multiple folders to a ZIP file.  This method will implement the
        /// equivalent of the ZipIt.AddFolderEx() method.  All folders implement
        /// their respective folder hierarchy paths.  The wildcard pattern we specify
        /// is applied to all files within the folders we identify.
        /// </summary>
        /// <param name="folderNames"></param>
        /// <param name="searchPattern"></param>
        /// <returns></returns>
        public bool AddFolders(string[] folderNames, string searchPattern) {
            bool success = false;
            try {
                if (folderNames == null) { throw new Exception("folderNames parameter cannot be null."); }

                /*
                 * Loops through each folder listed as source folder.  Obtain all
                 * files within the column (Zip or self-extract) - any filtering is
                 * done within the called method.
                 */
                for (int i = 0; i < folderNames.Length; i++) {
                    AddFolder(folderNames[i], searchPattern);
                }
                success = true;
            }
            catch (Exception ex) {
                throw new Exception(ex.Message);
            }
            return success;
        }
        /// <summary>
        /// Add multiple folders to a ZIP file.  This method will implement the
        /// equivalent of the ZipIt AddFolderEx method.  All folders implement
        /// their respective folder hierarchy paths.  The wildcard pattern we specify
        /// is applied to all files within the folders we identify.  The subfolders
        /// are also included depending on the search pattern we place.
        /// </summary>
        /// <param name="folderNames"></param>
        /// <param name="searchPattern"></param>
        /// <param name="includeSubFolders"></param>
        /// <returns></returns>
        public bool AddFolders(string[] folderNames, string searchPattern, bool includeSubFolders) {
            bool success = false;
            try {
                if (folderNames == null) { throw new Exception("folderNames parameter cannot be null."); }

                /*
                 * Loops through each folder listed as source folder.  Obtain all
                 * files within the column (Zip or self-extract) - any filtering is
                 * done within the called method.
                 */
                for (int i = 0; i < folderNames.Length; i++) {
                    AddFolder(folderNames[i], searchPattern, includeSubFolders);
                }
                success = true;
            }
            catch (Exception ex) {
                throw new Exception(ex.Message);
            }
            return success;
        }
        /// <summary>
        /// Compress all the files within the designated folder into our ZIP file.
        /// We will implement the source file path with all path declaration and we
        /// will make sure that all file within the folder will be included.  The search
        /// pattern will be specified by default to *.*.  We will make sure we handle
        /// sub-directories (or sub-folders) appropriately.  This method is analogous to
        /// ZipIt.AddFolderEx()
        /// </summary>
        /// <param name="folderName"></param>
        /// <returns></returns>
        public bool AddFolderEx(string folderName) {
            int pathLevels = 0;
            try {
                pathLevels = GetNumberOfPathLevels(folderName);
            }
            catch (Exception ex) {
                throw new Exception(ex.Message);
            }
            return AddFolderEx(folderName, "*.*", true, pathLevels);
        }
        /// <summary>
        /// Compress all the files within the designated folder into our ZIP file.
        /// We will implement the source file path with all path declaration and we
        /// will make sure that all file within the folder will be included.  The search
        /// pattern will be specified by default to *.*.  By specifying true for the
        /// 'includeSubFolders' boolean parameter, we will make sure we handle sub-directories 
        /// (or sub-folders) appropriately.  This method is analogous to ZipIt.AddFolderEx().
        /// </summary>
        /// <param name="folderName"></param>
        /// <param name="includeSubFolders"></param>
        /// <returns></returns>
        public bool AddFolderEx(string folderName, bool includeSubFolders) {
            int pathLevels = 0;
            try {
                pathLevels = GetNumberOfPathLevels(folderName);
            }
            catch (Exception ex) {
                throw new Exception(ex.Message);
            }
            return AddFolderEx(folderName, "*.*", includeSubFolders, pathLevels);
        }
        /// <summary>
        /// Compress all the files within the designated folder into our ZIP file.
        /// </summary>
        /// <param name="folderName"></param>
        /// <param name="includeSubFolders"></param>
        /// <param name="pathLevels"></param>
        /// <returns></returns>
        public bool AddFolderEx(string folderName, bool includeSubFolders, int pathLevels) {
            return AddFolderEx(folderName, "*.*", includeSubFolders, pathLevels);
        }
        /// <summary>
        /// Compress all the files within the designated folder into our ZIP file.
        /// </summary>
        /// <param name="folderName"></param>
        /// <param name="pathLevels"></param>
        /// <returns></returns>
        public bool AddFolderEx(string folderName, int pathLevels) {
            return AddFolderEx(folderName, "*.*", true, pathLevels);
        }
        /// <summary>
        /// Compress all the files within the designated folder into our ZIP file,
        /// using a wildcard pattern to provide file filtering.
        /// </summary>
        /// <param name="folderName"></param>
        /// <param name="searchPattern"></param>
        /// <returns></returns>
        public bool AddFolderEx(string folderName, string searchPattern) {
            int pathLevels = 0;
            try {
                pathLevels = GetNumberOfPathLevels(folderName);
            }
            catch (Exception ex) {
                throw new Exception(ex.Message);
            }
            return AddFolderEx(folderName, searchPattern, true, pathLevels);
        }
        /// <summary>
        /// Compress all the files within the designated folder into our ZIP file,
        /// using a wildcard pattern to provide file filtering.
        /// </summary>
        /// <param name="folderName"></param>
        /// <param name="searchPattern"></param>
        /// <param name="includeSubFolders"></param>
        /// <returns></returns>
        public bool AddFolderEx(string folderName, string searchPattern, bool includeSubFolders) {
            int pathLevels = 0;
            try {
                pathLevels = GetNumberOfPathLevels(folderName);
            }
            catch (Exception ex) {
                throw new Exception(ex.Message);
            }
            return AddFolderEx(folderName, searchPattern, includeSubFolders, pathLevels);
        }
        /// <summary>
        ///  Compress all the files within the designated folder into our ZIP file,
        /// using a wildcard pattern to provide file filtering.
        /// </summary>
        /// <param name="folderName"></param>
        /// <param name="searchPattern"></param>
        /// <param name="includeSubFolders"></param>
        /// <param name="pathLevels"></param>
        /// <returns></returns>
        public bool AddFolderEx(string folderName, string searchPattern, bool includeSubFolders, int pathLevels) {
            bool success = false;
            string source_folder = folderName;
            PFFileSpec fileSpec = new PFFileSpec(searchPattern);
            try {
                if (!source_folder.EndsWith(Path.DirectorySeparatorChar.ToString())) { source_folder += Path.DirectorySeparatorChar; }
                string[] files = Directory.GetFiles(source_folder);

                foreach (string file in files) {
                    if (fileSpec.IsMatch(file)) {
                        /*
                         * We will use the lower-level C1Zip method 
                         * to obtain our desired goals (i.e. that of
                         * creating a zip archive file with as many
                         * folders as desired + zipped to keep original 
                         * source folder path).
                         */
                        _zip.Entries.Add(file, pathLevels);
                    }
                }

                if (includeSubFolders) {
                    string[] folders = Directory.GetDirectories(source_folder);
                    foreach (string folder in folders) {
                        AddFolderEx(folder, searchPattern, includeSubFolders, pathLevels + 1);
                    }
                }
                success = true;
            }
            catch (Exception ex) {
                throw new Exception(ex.Message);
            }
            return success;
        }
        /// <summary>
        ///  Compress all the files within the designated folder into our ZIP file,
        /// using a wildcard pattern to provide file filtering.
        /// We will apply this method to multiple folders as well, where we will
        /// specify as many folders as source folders as desired.
        /// </summary>
        /// <param name="folderNames"></param>
        /// <param name="searchPattern"></param>
        /// <param name="includeSubFolders"></param>
        /// <param name="pathLevels"></param>
        /// <returns></returns>
        public bool AddFoldersEx(string[] folderNames, string searchPattern, bool includeSubFolders, int pathLevels) {
            bool success = false;
            try {
                if (folderNames == null) { throw new Exception("folderNames parameter cannot be null."); }

                /*
             * Loops through each folder listed as source folder.  Obtain all
             * files within the column (Zip or self-extract) - any filtering is
             * done within the called method.
             */
                for (int i = 0; i < folderNames.Length; i++) {
                    AddFolderEx(folderNames[i], searchPattern, includeSubFolders, pathLevels);
                }

                success = true;
            }
            catch (Exception ex) {
                throw new Exception(ex.Message);
            }
            return success;
        }
        /// <summary>
        /// Compress all the files within the designated folder into our ZIP file,
        /// using a wildcard pattern to provide file filtering.
        /// We will apply this method to multiple folders as well, where we will
        /// specify as many folders as source folders as desired.
        /// </summary>
        /// <param name="folderNames"></param>
        /// <param name="searchPattern"></param>
        /// <param name="includeSubFolders"></param>
        /// <returns></returns>
        public bool AddFoldersEx(string[] folderNames, string searchPattern, bool includeSubFolders) {
            bool success = false;
            try {
                if (folderNames == null) { throw new Exception("folderNames parameter cannot be null."); }
                /*
                 * Loops through each folder listed as source folder.  Obtain all
                 * files within the column (Zip or self-extract) - any filtering is
                 * done within the called method.
                 */
                for (int i = 0; i < folderNames.Length; i++) {
                    int pathLevels = GetNumberOfPathLevels(folderNames[i]);
                    AddFolderEx(folderNames[i], searchPattern, includeSubFolders, pathLevels);
                }
                success = true;
            }
            catch (Exception ex) {
                throw new Exception(ex.Message);
            }
            return success;
        }
        /// <summary>
        /// Compress all the files within the designated folder into our ZIP file.
        /// We will apply this method to multiple folders as well, where we will
        /// specify as many folders as source folders as desired.
        /// </summary>
        /// <param name="folderNames"></param>
        /// <param name="includeSubFolders"></param>
        /// <returns></returns>
        public bool AddFoldersEx(string[] folderNames, bool includeSubFolders) {
            bool success = false;
            try {
                if (folderNames == null) { throw new Exception("folderNames parameter cannot be null."); }
                /*
                 * Loops through each folder listed as source folder.  Obtain all
                 * files within the column (Zip or self-extract) - any filtering is
                 * done within the called method.
                 */
                for (int i = 0; i < folderNames.Length; i++) {
                    int pathLevels = GetNumberOfPathLevels(folderNames[i]);
                    AddFolderEx(folderNames[i], "*.*", includeSubFolders, pathLevels);
                }
                success = true;
            }
            catch (Exception ex) {
                throw new Exception(ex.Message);
            }
            return success;
        }
        /// <summary>
        /// Compress all the files within the designated folder into our ZIP file.
        /// We will apply this method to multiple folders as well, where we will
        /// specify as many folders as source folders as desired.
        /// </summary>
        /// <param name="folderNames"></param>
        /// <param name="includeSubFolders"></param>
        /// <param name="pathLevels"></param>
        /// <returns></returns>
        public bool AddFoldersEx(string[] folderNames, bool includeSubFolders, int pathLevels) {
            bool success = false;
            try {
                if (folderNames == null) { throw new Exception("folderNames parameter cannot be null."); }
                /*
                 * Loops through each folder listed as source folder.  Obtain all
                 * files within the column (Zip or self-extract) - any filtering is
                 * done within the called method.
                 */
                for (int i = 0; i < folderNames.Length; i++) {
                    AddFolderEx(folderNames[i], "*.*", includeSubFolders, pathLevels);
                }
                success = true;
            }
            catch (Exception ex) {
                throw new Exception(ex.Message);
            }
            return success;
        }
        /// <summary>
        /// Compress all the files within the designated folder into our ZIP file.
        /// We will apply this method to multiple folders as well, where we will
        /// specify as many folders as source folders as desired.
        /// </summary>
        /// <param name="folderNames"></param>
        /// <param name="pathLevels"></param>
        /// <returns></returns>
        public bool AddFoldersEx(string[] folderNames, int pathLevels) {
            bool success = false;
            try {
                if (folderNames == null) { throw new Exception("folderNames parameter cannot be null."); }
                /*
                 * Loops through each folder listed as source folder.  Obtain all
                 * files within the column (Zip or self-extract) - any filtering is
                 * done within the called method.
                 */
                for (int i = 0; i < folderNames.Length; i++) {
                    AddFolderEx(folderNames[i], "*.*", true, pathLevels);
                }
                success = true;
            }
            catch (Exception ex) {
                throw new Exception(ex.Message);
            }
            return success;
        }
        /// <summary>
        /// Compress all the files within the designated folder into our ZIP file,
        /// using a wildcard pattern to provide file filtering.
        /// We will apply this method to multiple folders as well, where we will
        /// specify as many folders as source folders as desired.
        /// </summary>
        /// <param name="folderNames"></param>
        /// <param name="searchPattern"></param>
        /// <returns></returns>
        public bool AddFoldersEx(string[] folderNames, string searchPattern) {
            bool success = false;
            try {
                if (folderNames == null) { throw new Exception("folderNames parameter cannot be null."); }
                /*
                 * Loops through each folder listed as source folder.  Obtain all
                 * files within the column (Zip or self-extract) - any filtering is
                 * done within the called method.
                 */
                for (int i = 0; i < folderNames.Length; i++) {
                    int pathLevels = GetNumberOfPathLevels(folderNames[i]);
                    AddFolderEx(folderNames[i], searchPattern, true, pathLevels);
                }
                success = true;
            }
            catch (Exception ex) {
                throw new Exception(ex.Message);
            }
            return success;
        }
        /// <summary>
        /// Compress all the files within the designated folder into our ZIP file.  This
        /// method will accept multiple folder names.
        /// </summary>
        /// <param name="folderNames"></param>
        /// <returns></returns>
        public bool AddFoldersEx(string[] folderNames) {
            bool success = false;
            try {
                if (folderNames == null) { throw new Exception("folderNames parameter cannot be null."); }
                /*
                 * Loops through each folder listed as source folder.  Obtain all
                 * files within the column (Zip or self-extract) - any filtering is
                 * done within the called method.
                 */
                for (int i = 0; i < folderNames.Length; i++) {
                    int pathLevels = GetNumberOfPathLevels(folderNames[i]);
                    AddFolderEx(folderNames[i], "*.*", true, pathLevels);
                }
                success = true;
            }
            catch (Exception ex) {
                throw new Exception(ex.Message);
            }
            return success;
        }

        /// <summary>
        /// Decompress a single file from the zip archive file. The file must
        /// be defined with the file name path applied as it was originally entered
        /// into the archive.
        /// </summary>
        /// <param name="entryName"></param>
        /// <returns></returns>
        public int Extract(string entryName) {
            int extracted = 0;
            try {
                if (_zip.Entries.Contains(entryName)) {
                    _zip.Entries.Extract(entryName);
                    extracted = 1;
                }
            }
            catch (Exception ex) {
                throw new Exception(ex.Message);
            }
            return extracted;
        }
        /// <summary>
        /// Decompress a single file from the zip archive file.  Since we will 
        /// explicitly be entering a file name, we will also be able to provide
        /// it a new file name to extract the file as.
        /// </summary>
        /// <param name="entryName"></param>
        /// <param name="destFileName"></param>
        /// <returns></returns>
        public int Extract(string entryName, string destFileName) {
            int extracted = 0;
            try {
                if (_zip.Entries.Contains(entryName)) {
                    _zip.Entries.Extract(entryName, destFileName);
                    extracted = 1;
                }
            }
            catch (Exception ex) {
                throw new Exception(ex.Message);
            }
            return extracted;
        }
        /// <summary>
        /// Decompress multiple files from the zip file, where the file names
        /// provided are specific (file paths included, since we will not auto check
        /// against a potential wild card).
        /// </summary>
        /// <param name="entryNames"></param>
        /// <returns></returns>
        public int Extract(string[] entryNames) {
            int extracted = 0;
            int fileCount = entryNames == null ? 0 : entryNames.Length;
            try {
                if (fileCount > 0) {
                    for (int i = 0; i < fileCount; i++) {
                        if (_zip.Entries.Contains(entryNames[i])) {
                            if (_zip.Entries.Contains(entryNames[i])) {
                                _zip.Entries.Extract(entryNames[i]);
                                extracted++;
                            }
                        }
                    }
                }
            }
            catch (Exception ex) {
                _msg.Length = 0;
                _msg.Append(AppGlobals.AppMessages.FormatErrorMessage(ex));

                throw new Exception(_msg.ToString());
            }
            return extracted;
        }
        /// <summary>
        /// Decompress multiple files from the zip file, where the file names
        /// provided are specific (file paths included, since we will not auto check
        /// against a potential wild card).  We will also specify a 
        /// destination folder to extract the files in.
        /// </summary>
        /// <param name="entryNames"></param>
        /// <param name="destinationFolder"></param>
        /// <returns></returns>
        public int Extract(string[] entryNames, string destinationFolder) {
            int extracted = 0;
            int fileCount = entryNames == null ? 0 : entryNames.Length;
            string dest_file = string.Empty;
            try {
                if (fileCount > 0) {
                    for (int i = 0; i < fileCount; i++) {
                        if (_zip.Entries.Contains(entryNames[i])) {
                            if (_zip.Entries.Contains(entryNames[i])) {
                                dest_file = GetEntryDestination(destinationFolder, entryNames[i]);
                                _zip.Entries.Extract(entryNames[i], dest_file);
                                extracted++;
                            }
                        }
                    }
                }
            }
            catch (Exception ex) {
                _msg.Length = 0;
                _msg.Append(AppGlobals.AppMessages.FormatErrorMessage(ex));

                throw new Exception(_msg.ToString());
            }
            return extracted;
        }
        /// <summary>
        /// Decompress all files within an archive file matching
        /// a wild card search pattern into the source folder (in
        /// other words, the file was explicitly defined in ZIP file,
        /// and hence, it will be extracted thus).
        /// </summary>
        /// <param name="searchPattern"></param>
        /// <returns></returns>
        public int ExtractWildcard(string searchPattern) {
            int extracted = 0;
            int fileCount = _zip.Entries.Count;
            PFFileSpec fileSpec = new PFFileSpec(searchPattern);
            try {
                if (fileCount > 0) {
                    for (int idx = 0; idx < fileCount; idx++) {
                        C1ZipEntry file = _zip.Entries[idx];
                        /*
                        * We will check for a potential wildcard and then filter based
                        * on the wildcard pattern.  This will be used to indicate whether
                        * the file should be extracted out of the ZIP file or not.
                        */
                        if (fileSpec.IsMatch(file.FileName)) {
                            GetEntryDestination(string.Empty, file.FileName);
                            _zip.Entries.Extract(file.FileName);
                            extracted++;
                        }
                    }
                }
            }
            catch (Exception ex) {
                _msg.Length = 0;
                _msg.Append(AppGlobals.AppMessages.FormatErrorMessage(ex));
                throw new Exception(_msg.ToString());
            }
            return extracted;
        }
        /// <summary>
        /// Decompress all files within an archive file matching
        /// a wild card search pattern into the specified destination
        /// folder (in other words, the file was explicitly defined in ZIP 
        /// file, and hence, it will be extracted thus).
        /// </summary>
        /// <param name="destinationFolder"></param>
        /// <param name="searchPattern"></param>
        /// <returns></returns>
        public int ExtractWildcard(string destinationFolder, string searchPattern) {
            int extracted = 0;
            int fileCount = _zip.Entries.Count;
            string dest_file = string.Empty;
            PFFileSpec fileSpec = new PFFileSpec(searchPattern);
            try {
                if (fileCount > 0) {
                    for (int idx = 0; idx < fileCount; idx++) {
                        C1ZipEntry file = _zip.Entries[idx];
                        /*
                        * We will check for a potential wildcard and then filter based
                        * on the wildcard pattern.  This will be used to indicate whether
                        * the file should be extracted out of the ZIP file or not.
                        */
                        if (fileSpec.IsMatch(file.FileName)) {
                            dest_file = GetEntryDestination(destinationFolder, file.FileName);
                            _zip.Entries.Extract(file.FileName, dest_file);
                            extracted++;
                        }
                    }
                }
            }
            catch (Exception ex) {
                _msg.Length = 0;
                _msg.Append(AppGlobals.AppMessages.FormatErrorMessage(ex));
                throw new Exception(_msg.ToString());
            }
            return extracted;
        }
        /// <summary>
        /// Decompress the entire archive into a specified folder.  If
        /// the destination folder does not exist, it will be created.
        /// </summary>
        /// <param name="destinationFolder"></param>
        /// <returns></returns>
        public int ExtractAll(string destinationFolder) {
            int extracted = 0;
            try {
                foreach (C1ZipEntry entry in _zip.Entries) {
                    GetEntryDestination(destinationFolder, entry.FileName);
                }
                if (!Directory.Exists(destinationFolder)) {
                    Directory.CreateDirectory(destinationFolder);
                }
                _zip.Entries.ExtractFolder(destinationFolder);
                extracted = this.Count;
            }
            catch (Exception ex) {
                _msg.Length = 0;
                _msg.Append(AppGlobals.AppMessages.FormatErrorMessage(ex));
                throw new Exception(_msg.ToString());
            }
            return extracted;
        }
        /// <summary>
        /// Decompress the entire archive into a specified folder.  If
        /// the destination folder does not exist, it will be created.
        /// </summary>
        /// <param name="destinationFolder"></param>
        /// <returns></returns>
        public int ExtractFolder(string destinationFolder) {
            return ExtractAll(destinationFolder);
        }

        /// <summary>
        /// Determine if the ZIP file archive contains a specific file entry name.
        /// </summary>
        /// <param name="entryName"></param>
        /// <returns></returns>
        public bool Contains(string entryName) {
            bool found = false;
            try {
                if (_zip.Entries.Contains(entryName)) { found = true; }
            }
            catch (Exception ex) {
                throw new Exception(ex.Message);
            }
            return found;
        }
        /// <summary>
        /// Remove a single file from the zip archive file. The file must
        /// be defined with the file name path applied as it was originally entered
        /// into the archive.  If the file is found, it will be removed from
        /// the archive.
        /// </summary>
        /// <param name="entryName"></param>
        /// <returns></returns>
        public int Remove(string entryName) {
            int removed = 0;
            try {
                if (_zip.Entries.Contains(entryName)) {
                    _zip.Entries.Remove(entryName);
                    removed = 1;
                }
            }
            catch (Exception ex) {
                _msg.Length = 0;
                _msg.Append(AppGlobals.AppMessages.FormatErrorMessage(ex));
                throw new Exception(_msg.ToString());
            }
            return removed;
        }
        /// <summary>
        /// Remove multiple files from the zip file, where the file names
        /// provided are specific (file paths included, since we will not auto check
        /// against a potential wild card).  Once we have identified
        /// the file, we will remove it from the ZIP archive file.
        /// </summary>
        /// <param name="entryNames"></param>
        /// <returns></returns>
        public int Remove(string[] entryNames) {
            int removed = 0;
            try {
                for (int i = 0; i < entryNames.Length; i++) {
                    /*
                     * We need to cycle through all files that we have or 
                     * the length of the array of files.
                     */
                    if (_zip.Entries.Contains(entryNames[i])) {
                        /*
                         * The Zip entry exists in the ZIP file before we can
                         * remove the offender.  We will pass it to the single
                         * remove execution method.
                         */
                        this.Remove(entryNames[i]);
                        removed++;
                    }
                }
            }
            catch (Exception ex) {
                _msg.Length = 0;
                _msg.Append(AppGlobals.AppMessages.FormatErrorMessage(ex));
                throw new Exception(_msg.ToString());
            }
            return removed;
        }
        /// <summary>
        /// Remove all files from the Zip archive file.  Obtain all names and
        /// remove all file/entries from the archive.
        /// </summary>
        /// <returns></returns>
        public int RemoveAll() {
            int removed = 0;
            string[] filesObtained = null;
            try {
                if (_zip.Entries.Count > 0) {
                    filesObtained = new string[_zip.Entries.Count];
                    for (int idx = 0; idx < _zip.Entries.Count; idx++) {
                        filesObtained[idx] = _zip.Entries[idx].FileName;
                    }
                    for (int i = 0; i < filesObtained.Length; i++) {
                        _zip.Entries.Remove(filesObtained[i]);
                        removed++;
                    }
                }
            }
            catch (Exception ex) {
                _msg.Length = 0;
                _msg.Append(AppGlobals.AppMessages.FormatErrorMessage(ex));
                throw new Exception(_msg.ToString());
            }
            return removed;
        }
        /// <summary>
        /// Remove all files within an archive file matching
        /// a wild card search pattern.
        /// </summary>
        /// <param name="searchPattern"></param>
        /// <returns></returns>
        public int RemoveWildcard(string searchPattern) {
            int removed = 0;
            string[] filesObtained = null;
            PFFileSpec fileSpec = new PFFileSpec(searchPattern);
            try {
                if (_zip.Entries.Count > 0) {
                    filesObtained = new string[_zip.Entries.Count];
                    for (int idx = 0; idx < _zip.Entries.Count; idx++) {
                        filesObtained[idx] = _zip.Entries[idx].FileName;
                    }
                    for (int i = 0; i < filesObtained.Length; i++) {
                        /*
                        * We will check for a potential wildcard and then filter based
                        * on the wildcard pattern.  This will be used to indicate whether
                        * the file should be removed from the ZIP file or not.
                        */
                        if (fileSpec.IsMatch(filesObtained[i])) {
                            _zip.Entries.Remove(filesObtained[i]);
                            removed++;
                        }
                    }
                }
            }
            catch (Exception ex) {
                _msg.Length = 0;
                _msg.Append(AppGlobals.AppMessages.FormatErrorMessage(ex));
                throw new Exception(_msg.ToString());
            }
            return removed;
        }

        /// <summary>
        /// Returns the true number of path levels in a source directory.  Used primarily
        /// for defining the 'pathLevel' parameter in the ZipFileEntryCollection.Add() method.
        /// </summary>
        /// <param name="sourcePath"></param>
        /// <returns></returns>
        public static int GetNumberOfPathLevels(string sourcePath) {
            int pathLevels = 0;
            string[] dirs = null;
            string source_path = sourcePath;

            if (sourcePath.Length > 0) {
                if (!source_path.EndsWith(Path.DirectorySeparatorChar.ToString())) { source_path = source_path + Path.DirectorySeparatorChar; }
                dirs = source_path.Split(new char[] { Path.DirectorySeparatorChar });
                pathLevels = dirs.Length;

                if (pathLevels > 0) {
                    /*
                     * If the UNC notation was specified and included
                     * the first two path notation commands were they
                     * are zero-based and will affect path calculation.
                     */
                    if (dirs[0].StartsWith(@"\\")) { pathLevels = pathLevels - 1; }

                    for (int i = 0; i < dirs.Length; i++) {
                        if (dirs[i].Contains(":")) { pathLevels = pathLevels - 1; }
                        if (dirs[i].Trim().Length == 0) { pathLevels = pathLevels - 1; }
                    }
                }

                if (pathLevels < 0) { pathLevels = 0; }
            }

            return pathLevels;
        }

        private static string GetEntryDestination(string baseFolder, string entryName) {
            string root = Path.GetFullPath(baseFolder.Length == 0 ? "." : baseFolder);
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString())) { root += Path.DirectorySeparatorChar; }
            string dest = Path.GetFullPath(Path.Combine(root, entryName));
            if (!dest.StartsWith(root, StringComparison.OrdinalIgnoreCase)) {
                throw new Exception("Entry " + entryName + " resolves outside of the destination folder.");
            }
            return dest;
        }

        string[] GetArrayOfArchiveEntries() {
            List<string> fileNames = new List<string>();
            foreach (C1ZipEntry entry in _zip.Entries) {
                fileNames.Add(entry.FileName);
            }

            return fileNames.ToArray();
        }
    }
}
