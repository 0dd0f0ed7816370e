/*
 * Runs every key store action behind the main window of the PGP key store manager: creating and
 * opening a key store file, listing, creating, importing, exporting and deleting keys, changing a
 * private key password, and launching the external configuration manager. Most public methods take
 * the MainForm, read its text boxes and check lists, call the form's PGPKeyManager held in
 * frm._km, and write the outcome back to the form and to message boxes. frm._km must already hold
 * a key manager, set by NewKeyStore or OpenKeyStore, before the key methods are called. One
 * StringBuilder is shared for every message, and errors are caught per method and shown through
 * AppGlobals.AppMessages.
 */
using System;
using System.IO;
using System.Text;
using System.Net.Sockets;
using System.Configuration;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Security.Cryptography;



namespace pfPgpKeyStoreManager
{
    /// <summary>
    /// This class performs all operations for the PGP Key Store Manager application
    /// </summary>
    public class PFAppProcessor
    {
        #region Private Member Variables
        /// <summary>
        /// Shared message buffer that every method uses. Each use first sets Length to 0 and then
        /// appends, so text from an earlier message never carries over. The text must be read with
        /// ToString before calling another method of this class, because that method clears it
        /// again.
        /// </summary>
        private System.Text.StringBuilder _msg = new System.Text.StringBuilder();
        /// <summary>
        /// Separate buffer that ExportKey uses to build the default export file name, so building
        /// that name does not overwrite the text in _msg.
        /// </summary>
        private System.Text.StringBuilder _str = new System.Text.StringBuilder();

        /// <summary>
        /// File name of the configuration manager program. ShowAppConfigManager looks for it first
        /// in the entry assembly's folder.
        /// </summary>
        private string _appConfigManagerExe = "pfAppConfigManager.exe";
        private bool _saveErrorMessagesToAppLog;

        private List<PFPgpEncryptionObjects.PGPKeyInformation> keys = new List<PFPgpEncryptionObjects.PGPKeyInformation>();

        private MainForm _frm;
        private string _helpFilePath = string.Empty;
        #endregion

        #region Public Properties
        /// <summary>
        /// Passed as the second argument to every DisplayErrorMessage call in this class. It
        /// controls whether the errors shown to the user are also written to the application log.
        /// </summary>
        public bool SaveErrorMessagesToAppLog
        {
            get { return _saveErrorMessagesToAppLog; }
            set { _saveErrorMessagesToAppLog = value; }
        }
        /// <summary>
        /// Only ShowAppConfigManager reads this field. The other methods take the MainForm as a
        /// parameter. Set it before calling ShowAppConfigManager, which calls methods on it after
        /// the external program runs.
        /// </summary>
        public MainForm Form
        {
            get { return _frm; }
            set { _frm = value; }
        }
        /// <summary>
        /// Passed as the second quoted argument on the configuration manager's command line.
        /// </summary>
        public string HelpFilePath
        {
            get { return _helpFilePath; }
            set { _helpFilePath = value; }
        }
        #endregion

        #region Constructors
        /// <summary>
        /// Default Constructor for the PFAppProcessor class
        /// </summary>
        public PFAppProcessor()
        {
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Starts the external configuration manager and then reloads the settings that depend on
        /// the configuration. It searches two places for the program. If neither holds it, it
        /// throws, and the catch shows an error without starting any process.
        /// </summary>
        public void ShowAppConfigManager()
        {
            PFProcessObjects.PFProcess p = new PFProcessObjects.PFProcess();

            string entryAssemblyFolder = AppGlobals.AppInfo.CurrentEntryAssemblyDirectory;
            string entryAssemblyPath = AppGlobals.AppInfo.CurrentEntryAssembly;
            string appConfigManagerPath = Path.Combine(entryAssemblyFolder, _appConfigManagerExe);

            bool isConfigManagerInstalled = false;

            string pfKeyStoreSettingsOrigFile;
            pfKeyStoreSettingsOrigFile = Path.Combine(entryAssemblyFolder, "pfKeyStoreSettingsOrig.xml");


            try
            {
                // Builds four double-quoted arguments: the entry assembly path, the help file
                // path, a caption, and the path of pfKeyStoreSettingsOrig.xml in the entry folder.
                // The quotes keep paths that contain spaces as single arguments.
                p.Arguments = "\"" + entryAssemblyPath + "\" \"" + _helpFilePath + "\" \"Change an Application Setting\" \"" + pfKeyStoreSettingsOrigFile + "\"";
                // Lookup order: the program beside the entry assembly wins. Only if it is absent
                // is the full path from the appConfigManagerpPath setting tried, and that file
                // must also exist.
                if (File.Exists(appConfigManagerPath))
                {
                    isConfigManagerInstalled = true;
                    p.WorkingDirectory = entryAssemblyFolder;
                    p.ExecutableToRun = appConfigManagerPath;

                }
                else
                {
                    string appConfigManagerFullPath;
                    appConfigManagerFullPath = AppGlobals.AppConfig.GetStringValueFromConfigFile(
                        "appConfigManagerpPath", string.Empty);
                    // An empty setting (the fallback given above) and a path to a missing file
                    // both end at the not-found error below.
                    if (appConfigManagerFullPath.Length > 0)
                    {
                        if (File.Exists(appConfigManagerFullPath))
                        {
                            isConfigManagerInstalled = true;
                            p.WorkingDirectory = Path.GetDirectoryName(appConfigManagerFullPath);
                            p.ExecutableToRun = appConfigManagerFullPath;
                        }
                        else
                        {
                            isConfigManagerInstalled = false;
                        }
                    }
                    else
                    {
                        isConfigManagerInstalled = false;
                    }
                }
                if (!isConfigManagerInstalled)
                {
                    // the code to actually show the configuration manager was not found, display message and exit
                    _msg.Length = 0;
                    _msg.Append("Unable to find Application Configuration Manager Application in current app folder: ");
                    _msg.Append(entryAssemblyFolder);
                    throw new Exception(_msg.ToString());
                }
                // The process is started through the shell with no stream redirection and no
                // run-time limit, so the configuration manager runs as an ordinary windowed
                // program.
                p.CreateNoWindow = true;
                p.UseShellExecute = true;
                p.WindowStyle = PFProcessObjects.PFProcessWindowStyle.Normal;
                p.RedirectStandardOutput = false;
                p.RedirectStandardError = false;
                p.RedirectStandardInput = false;
                p.CheckIfProcessWaitingForInput = false;
                p.MaxProcessRunSeconds = 0; // set to 0 so process run is not governed

                p.Run();
                // refresh cache on the Settings collection and reload the frms logging values
                System.Configuration.ConfigurationManager.RefreshSection("appSettings");
                _frm.SetLoggingValues();
                _frm.SetHelpFileValues();
                _frm.Focus();
                _frm.Refresh();
                return;
            }
            catch (Exception e)
            {
                // Any failure, including the not-found exception thrown above, is formatted and
                // shown here. The form is then not refreshed.
                _msg.Length = 0;
                _msg.Append(AppGlobals.AppMessages.FormatErrorMessage(e));
                AppGlobals.AppMessages.DisplayErrorMessage(_msg.ToString(), _saveErrorMessagesToAppLog);
            }
            finally
            {
                p = null;
            }
        }

        /// <summary>
        /// Creates an empty key store at a file the user chooses and makes it the form's current
        /// store. After the file is picked, the password prompt repeats until creation succeeds or
        /// the user closes the prompt without OK. Cancelling the file dialog does nothing.
        /// </summary>
        public void NewKeyStore(MainForm frm)
        {
            string keystoreFile = string.Empty;
            string keystorePassword = string.Empty; 
            string initKeystoreFilePath = string.Empty;
            //Use SaveFileDialog to find file name
            string filter = "KeyStore Files|*.keystore|All Files|*.*";
            int filterIndex = 1;
            // Clears the previous selection so the save dialog starts with no file name.
            // ShowSaveFileDialog puts the chosen path back into _saveSelectionsFile.
            frm._saveSelectionsFile = string.Empty;
            frm._saveFilter = filter;
            frm._saveFilterIndex = filterIndex;
            DialogResult dr = frm.ShowSaveFileDialog();
            if (dr == DialogResult.OK)
            {
                keystoreFile = frm._saveSelectionsFile;
                //  Prompt user to enter file password
                AppGlobals.InputBox passwordBox = new AppGlobals.InputBox();
                DialogResult passwordDialogResult = DialogResult.None;
                bool loopAgain = true;
                _msg.Length = 0;
                _msg.Append("Specify password for ");
                _msg.Append(keystoreFile);
                _msg.Append(":");
                passwordBox.InputTextLabel = _msg.ToString();
                passwordBox.Caption = "Key Store Password Prompt";
                passwordBox.OkButtonText = "OK";
                // Each pass shows the same password box again, so a failed attempt lets the user
                // retry with another password. Only a successful creation or a non-OK result ends
                // the loop.
                while (loopAgain)
                {
                    passwordDialogResult = passwordBox.ShowDialog();
                    if (passwordDialogResult == DialogResult.OK)
                    {
                        keystorePassword = passwordBox.InputText;
                        //Use PGPKeyManager to construct file, create new file.
                        PFPgpEncryptionObjects.PGPKeyManager km = null;
                        try
                        {
                            // The store is first written to the chosen name with ".temp" added.
                            // For example, "keys.keystore" is built as "keys.keystore.temp". Only
                            // after SaveKeyStoreToDisk returns is an existing "keys.keystore"
                            // deleted and the temp file moved into its place. A failed save
                            // therefore leaves any earlier file at the target name in place.
                            initKeystoreFilePath = keystoreFile + ".temp";
                            km = new PFPgpEncryptionObjects.PGPKeyManager(initKeystoreFilePath, keystorePassword);
                            if (km != null)
                            {
                                km.SaveKeyStoreToDisk();
                                km = null;
                                if (File.Exists(keystoreFile))
                                {
                                    File.Delete(keystoreFile);
                                }
                                File.Move(initKeystoreFilePath, keystoreFile);
                                frm.txtKeyStore.Text = keystoreFile;
                                frm.txtKeyStorePassword.Text = keystorePassword;
                                frm._km = null;
                                // Reopens the renamed file with the same password so frm._km
                                // points at the final path rather than the temp name.
                                frm._km = new PFPgpEncryptionObjects.PGPKeyManager(keystoreFile, keystorePassword);
                                loopAgain = false;
                            }
                        }
                        catch
                        {
                            // Any exception from building, saving, deleting or moving lands here.
                            // The message is shown in an alert and in the result box, and the loop
                            // asks for the password again.
                            km = null;
                            _msg.Length = 0;
                            _msg.Append("Unable to create Key Store. Verify file path and password are correct.");
                            AppGlobals.AppMessages.DisplayAlertMessage(_msg.ToString());
                            frm.txtResultMessages.Text = _msg.ToString();
                        }
                    }
                    else
                    {
                        loopAgain = false;
                    }
                }
            }
        }

        /// <summary>
        /// Lets the user pick a key store file and enter its password, and loads it into frm._km.
        /// Returns true only when a PGPKeyManager was built from that file and password. Returns
        /// false if either dialog is cancelled.
        /// </summary>
        public bool OpenKeyStore(MainForm frm)
        {
            bool isOpen = false;
            string keystoreFile = string.Empty;
            string keystorePassword = string.Empty;
            //Use OpenFileDialog to find file name
            string filter = "KeyStore Files|*.keystore|All Files|*.*";
            int filterIndex = 1;
            frm._saveFilter = filter;
            frm._saveFilterIndex = filterIndex;
            frm._saveSelectionsFile = string.Empty;
            DialogResult dr = frm.ShowOpenFileDialog();
            if (dr == DialogResult.OK)
            {
                keystoreFile = frm._saveSelectionsFile;
                //  Prompt user to enter file password
                AppGlobals.InputBox passwordBox = new AppGlobals.InputBox();
                DialogResult passwordDialogResult = DialogResult.None;
                bool loopAgain = true;
                _msg.Length = 0;
                _msg.Append("Specify password for ");
                _msg.Append(keystoreFile);
                _msg.Append(":");
                passwordBox.InputTextLabel = _msg.ToString();
                passwordBox.Caption = "Key Store Password Prompt";
                passwordBox.OkButtonText = "OK";
                // Retries the password until the key manager constructor succeeds. A wrong
                // password or unreadable file throws into the catch below, which reports the
                // failure and shows the prompt again.
                while (loopAgain)
                {
                    passwordDialogResult = passwordBox.ShowDialog();
                    if (passwordDialogResult == DialogResult.OK)
                    {
                        keystorePassword = passwordBox.InputText;
                        //Use PGPKeyManager to construct file reference file.
                        PFPgpEncryptionObjects.PGPKeyManager km = null;
                        try
                        {
                            km = new PFPgpEncryptionObjects.PGPKeyManager(keystoreFile, keystorePassword);
                            if (km != null)
                            {
                                frm.txtKeyStore.Text = keystoreFile;
                                frm.txtKeyStorePassword.Text = keystorePassword;
                                frm._km = null;
                                // The manager that just opened the file becomes the form's
                                // manager, so all later key operations act on this store.
                                frm._km = km;
                                loopAgain = false;
                                isOpen = true;
                            }
                        }
                        catch
                        {
                            km = null;
                            _msg.Length = 0;
                            _msg.Append("Unable to open Key Store. Verify file path and password are correct.");
                            AppGlobals.AppMessages.DisplayAlertMessage(_msg.ToString());
                            frm.txtResultMessages.Text = _msg.ToString();
                        }
                    }
                    else
                    {
                        loopAgain = false;
                    }
                }
            }
            return isOpen;
        }

        /// <summary>
        /// Shows the keys of the current store in a modal KeyListForm and, on OK with a selection,
        /// copies that key's details onto the main form. Errors, including a missing frm._km, are
        /// shown through the catch.
        /// </summary>
        public void GetKeys(MainForm frm)
        {
            KeyListForm klf = new KeyListForm(frm);
            try
            {
                _msg.Length = 0;
                _msg.Append("Key List for: ");
                _msg.Append(frm.txtKeyStore.Text);
                klf.lblListLabel.Text = _msg.ToString();
                LoadKeyListForm(klf, frm);
                klf.ShowDialog();
                if (klf.DialogResult == DialogResult.OK)
                {
                    if (klf.listviewKeys.SelectedItems.Count > 0)
                    {
                        // SubItems[0] is the first column that LoadKeyListForm fills, the UserId.
                        // The key is found again by that text, not by list position.
                        string selectedId = klf.listviewKeys.SelectedItems[0].SubItems[0].Text;
                        // The loop does not stop at the first match. If several keys share the
                        // selected UserId, each is written to the form in turn, and the values of
                        // the last one remain shown.
                        for (int kx = 0; kx < frm._km.Keys.Length; kx++)
                        {
                            if (frm._km.Keys[kx].UserId == selectedId)
                            {
                                PFPgpEncryptionObjects.PGPKeyInformation ki = frm._km.Keys[kx];
                                FillFormKeyInformationFields(frm, ki);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _msg.Length = 0;
                _msg.Append(AppGlobals.AppMessages.FormatErrorMessage(e));
                AppGlobals.AppMessages.DisplayErrorMessage(_msg.ToString(), _saveErrorMessagesToAppLog);
            }
        }

        /// <summary>
        /// Adds one list row per key in frm._km.Keys, with six columns in this order: UserId,
        /// algorithm, key size, expiration, ring type, KeyId. A null Keys array adds no rows.
        /// </summary>
        public void LoadKeyListForm(KeyListForm klf, MainForm frm)
        {
            if (frm._km.Keys != null)
            {
                for (int i = 0; i < frm._km.Keys.Length; i++)
                {
                    // The expiration column is CreationTime plus ValidDays. For example, a key
                    // created at 08:00 with ValidDays 30 shows 08:00 thirty days later. With
                    // ValidDays 0 it shows the creation time itself. The ring column reads
                    // "pub/priv" when a private key ring is present and "pub" otherwise. The "/"
                    // in the format pattern is the current culture's date separator.
                    string[] keys = { 
                        frm._km.Keys[i].UserId, 
                        frm._km.Keys[i].Algorithm, 
                        frm._km.Keys[i].KeySize.ToString(), 
                        frm._km.Keys[i].CreationTime.AddDays(frm._km.Keys[i].ValidDays).ToString("MM/dd/yyyy HH:mm:ss"), 
                        "pub" + (frm._km.Keys[i].HasPrivateKeyRing?"/priv":""), 
                        frm._km.Keys[i].KeyId.ToString(), 
                    };
                    // Every row uses image index 0 of the list view's image list.
                    klf.listviewKeys.Items.Add(new ListViewItem(keys, 0));
                }
            }
        }

        /// <summary>
        /// Copies one key's details onto the main form. Both password boxes are cleared, so callers
        /// that need a password shown must set it after this call. Each compression, cypher and
        /// hash check list is rebuilt: every item is unchecked, then checked again if its text
        /// equals the ToString text of any of the key's preferred values. A null preference array
        /// leaves that whole list unchecked.
        /// </summary>
        private void FillFormKeyInformationFields(MainForm frm, PFPgpEncryptionObjects.PGPKeyInformation ki)
        {
            frm.txtUserId.Text = ki.UserId;
            frm.txtKeyID.Text = ki.KeyId.ToString();
            frm.txtPassword.Text = string.Empty;
            frm.txtNewPrivateKeyPassword.Text = string.Empty;
            // With zero valid days the expiration box is cleared, so no previous key's text remains.
            if (ki.ValidDays > 0)
            {
                frm.txtExpirationDate.Text = ki.CreationTime.AddDays(ki.ValidDays).ToString("MM/dd/yyyy HH:mm:ss");
            }
            else
            {
                frm.txtExpirationDate.Text = string.Empty;
            }

            frm.cboKeyType.Text = ki.Algorithm;
            frm.cboKeySize.Text = ki.KeySize.ToString();
            // Unchecking each item before matching means that choices from a key shown earlier
            // never remain checked for this key.
            for (int i = 0; i < frm.chklistCompression.Items.Count; i++)
            {
                frm.chklistCompression.SetItemCheckState(i, CheckState.Unchecked);
                if (ki.PreferredCompressions != null)
                {
                    for (int x = 0; x < ki.PreferredCompressions.Length; x++)
                    {
                        if (frm.chklistCompression.Items[i].ToString() == ki.PreferredCompressions[x].ToString())
                        {
                            frm.chklistCompression.SetItemCheckState(i, CheckState.Checked);
                            break;
                        }
                    }
                }
            }
            for (int i = 0; i < frm.chklistCypher.Items.Count; i++)
            {
                frm.chklistCypher.SetItemCheckState(i, CheckState.Unchecked);
                if (ki.PreferredCyphers != null)
                {
                    for (int x = 0; x < ki.PreferredCyphers.Length; x++)
                    {
                        if (frm.chklistCypher.Items[i].ToString() == ki.PreferredCyphers[x].ToString())
                        {
                            frm.chklistCypher.SetItemCheckState(i, CheckState.Checked);
                            break;
                        }
                    }
                }
            }
            for (int i = 0; i < frm.chklistHash.Items.Count; i++)
            {
                frm.chklistHash.SetItemCheckState(i, CheckState.Unchecked);
                if (ki.PreferredHashes != null)
                {
                    for (int x = 0; x < ki.PreferredHashes.Length; x++)
                    {
                        if (frm.chklistHash.Items[i].ToString() == ki.PreferredHashes[x].ToString())
                        {
                            frm.chklistHash.SetItemCheckState(i, CheckState.Checked);
                            break;
                        }
                    }
                }
            }
            // Resets the export options to armored output with both public and private parts. With
            // both parts checked, ExportKey writes the whole key ring.
            frm.chkAsciiArmored.Checked = true;
            frm.chkPublicKey.Checked = true;
            frm.chkPrivateKey.Checked = true;
        }

        /// <summary>
        /// Shows NewUserForm modally with both the main form and the key list form, then closes it
        /// after ShowDialog returns.
        /// </summary>
        public void CreateNewUserId(MainForm frm, KeyListForm klf)
        {
            NewUserForm newUserForm = new NewUserForm(frm, klf);
            newUserForm.ShowDialog();
            newUserForm.Close();
        }

        /// <summary>
        /// Checks the inputs, creates one key in km, saves the store, and shows the new key on the
        /// form. Any failed check throws, is shown by the catch, and makes the method return false.
        /// Callers therefore see failure only through the return value, never as an exception.
        /// </summary>
        public bool CreateKeyPair(MainForm frm, PFPgpEncryptionObjects.PGPKeyManager km, string txtUserId, string txtExpirationDate, ComboBox cboKeyType, 
            ComboBox cboKeySize, string txtPrivateKeyPassword, CheckedListBox chklistCypher, CheckedListBox chklistHash, CheckedListBox chklistCompression)
        {
            bool isSuccessfulKeyCreation = false;
            int keysize = -1;
            DateTime expirationDate = DateTime.MinValue;
            System.Text.StringBuilder preferredCompressions = new System.Text.StringBuilder();
            string preferredHashes = string.Empty;
            string preferredCyphers = string.Empty;
            string preferredCompressionStr = string.Empty;
            try
            {
                // Checks run in this order, and only the first failure is reported: manager, user
                // id, private key password, key type, key size text, key size range, then at least
                // one checked compression, hash and cypher. A user id of only spaces counts as
                // empty, but a password of only spaces is accepted.
                if (km == null)
                {
                    _msg.Length = 0;
                    _msg.Append("Key Manager not defined.");
                    throw new Exception(_msg.ToString());
                }
                if (txtUserId.Trim().Length == 0)
                {
                    _msg.Length = 0;
                    _msg.Append("You must specify a user id.");
                    throw new Exception(_msg.ToString());
                }
                if (txtPrivateKeyPassword.Length == 0)
                {
                    _msg.Length = 0;
                    _msg.Append("You must specify a private key password.");
                    throw new Exception(_msg.ToString());
                }
                if (cboKeyType.Text.Length == 0)
                {
                    _msg.Length = 0;
                    _msg.Append("You must specify a key type.");
                    throw new Exception(_msg.ToString());
                }
                if (cboKeySize.Text.Length == 0)
                {
                    _msg.Length = 0;
                    _msg.Append("You must specify a key size.");
                    throw new Exception(_msg.ToString());
                }
                keysize = AppGlobals.AppTextGlobals.ConvertStringToInt(cboKeySize.Text, -1);
                // Both bounds are inclusive. For example, if km allowed 1024 to 4096, both 1024
                // and 4096 would pass, while 512 and 8192 would be refused with a message naming
                // the limits.
                if (keysize < km.MinValidKeySize || keysize > km.MaxValidKeySize)
                {
                    _msg.Length = 0;
                    _msg.Append("You must specify a valid key size.");
                    _msg.Append(Environment.NewLine);
                    _msg.Append(" Minimum key size is ");
                    _msg.Append(km.MinValidKeySize.ToString());
                    _msg.Append(". Maximum key size is ");
                    _msg.Append(km.MaxValidKeySize.ToString());
                    _msg.Append(".");
                    throw new Exception(_msg.ToString());
                }
                if (chklistCompression.CheckedItems.Count == 0)
                {
                    _msg.Length = 0;
                    _msg.Append("You must specify at least one compression type.");
                    throw new Exception(_msg.ToString());
                }
                if (chklistHash.CheckedItems.Count == 0)
                {
                    _msg.Length = 0;
                    _msg.Append("You must specify at least one hash type.");
                    throw new Exception(_msg.ToString());
                }
                if (chklistCypher.CheckedItems.Count == 0)
                {
                    _msg.Length = 0;
                    _msg.Append("You must specify at least one cypher type.");
                    throw new Exception(_msg.ToString());
                }
                // One builder is reused for the three preference strings, and its Length is reset
                // between them. Checked items are joined in list order with commas and no spaces.
                // For example, two checked compression items "A" and "B" give "A,B".
                preferredCompressions.Length = 0;
                for (int i = 0; i < chklistCompression.CheckedItems.Count; i++) 
                {
                    if (i > 0)
                    {
                        preferredCompressions.Append(",");
                    }
                    preferredCompressions.Append(chklistCompression.CheckedItems[i]);
                }
                preferredCompressionStr = preferredCompressions.ToString();
                preferredCompressions.Length = 0;
                for (int i = 0; i < chklistHash.CheckedItems.Count; i++)
                {
                    if (i > 0)
                    {
                        preferredCompressions.Append(",");
                    }
                    preferredCompressions.Append(chklistHash.CheckedItems[i]);
                }
                preferredHashes = preferredCompressions.ToString();
                preferredCompressions.Length = 0;
                for (int i = 0; i < chklistCypher.CheckedItems.Count; i++)
                {
                    if (i > 0)
                    {
                        preferredCompressions.Append(",");
                    }
                    preferredCompressions.Append(chklistCypher.CheckedItems[i]);
                }
                preferredCyphers = preferredCompressions.ToString();
                // An existing key with the same user id must be removed first.
                // PromptUserToDeleteOldKey asks once, and DeleteKey asks again. Declining either
                // prompt, or a deletion that fails, stops creation with the exception below.
                if (km.KeyExists(txtUserId))
                {
                    bool answer = PromptUserToDeleteOldKey(frm);
                    if (!answer)
                    {
                        _msg.Length = 0;
                        _msg.Append("User Id ");
                        _msg.Append(txtUserId);
                        _msg.Append(" already exists in the key store. ");
                        _msg.Append(Environment.NewLine);
                        _msg.Append("You must first delete the old user id before adding a new entry for that id.");
                        throw new Exception(_msg.ToString());
                    }
                }
                PFPgpEncryptionObjects.PGPKeyInformation ki = null;
                // A blank expiration text creates the key through the overload without an
                // expiration date. Any other text goes through the dated overload.
                if (txtExpirationDate.Trim().Length == 0)
                {
                    ki = km.CreateKey(
                        AppGlobals.AppTextGlobals.ConvertStringToInt(cboKeySize.Text), 
                        txtUserId, 
                        cboKeyType.Text, 
                        txtPrivateKeyPassword, 
                        preferredCompressionStr, 
                        preferredHashes, 
                        preferredCyphers
                    );
                    km.SaveKeyStoreToDisk();
                }
                else
                {
                    expirationDate = AppGlobals.AppTextGlobals.ConvertStringToDateTime(txtExpirationDate, DateTime.MaxValue);
                    // A date entered without a time is read as 00:00:00, so 23:59:59 is added to
                    // it. The fallback DateTime.MaxValue ends at 23:59:59.9999999 and so never
                    // takes this branch, so the addition cannot pass the largest DateTime.
                    if (expirationDate.Hour == 0 && expirationDate.Minute == 0 && expirationDate.Second == 0)
                    {
                        // increase time up to 23:59:59 so that it will end up on the last second of the day
                        TimeSpan ts;
                        ts = new TimeSpan(23, 59, 59);
                        expirationDate = expirationDate.Add(ts);
                    }
                    ki = km.CreateKey(
                        AppGlobals.AppTextGlobals.ConvertStringToInt(cboKeySize.Text),
                        txtUserId,
                        cboKeyType.Text,
                        txtPrivateKeyPassword,
                        preferredCompressionStr,
                        preferredHashes,
                        preferredCyphers,
                        expirationDate
                    );
                    km.SaveKeyStoreToDisk();
                }
                // The form is filled from the key that was returned, after the store has been
                // saved. This also clears the password boxes.
                FillFormKeyInformationFields(frm, ki);
                isSuccessfulKeyCreation = true;
                _msg.Length = 0;
                _msg.Append("Key created for ");
                _msg.Append(txtUserId);
                AppGlobals.AppMessages.DisplayInfoMessage(_msg.ToString());
                frm.txtResultMessages.Text = _msg.ToString();
            }
            catch (Exception e)
            {
                // Every check failure and every exception from CreateKey or SaveKeyStoreToDisk
                // ends here with the result false.
                isSuccessfulKeyCreation = false;
                _msg.Length = 0;
                _msg.Append(AppGlobals.AppMessages.FormatErrorMessage(e));
                AppGlobals.AppMessages.DisplayErrorMessage(_msg.ToString(), _saveErrorMessagesToAppLog);
            }
            return isSuccessfulKeyCreation;
        }

        /// <summary>
        /// Asks whether to delete the existing user id and, on Yes, calls DeleteKey, which asks a
        /// second time and deletes the id shown in frm.txtUserId. Returns true only if that
        /// deletion succeeded. Answering No returns false without deleting.
        /// </summary>
        private bool PromptUserToDeleteOldKey(MainForm frm)
        {
            bool isDeleted = false;
            DialogResult dr = DialogResult.No;
            _msg.Length = 0;
            _msg.Append("UserId  ");
            _msg.Append(frm.txtUserId.Text);
            _msg.Append(" already exists. ");
            _msg.Append(Environment.NewLine);
            _msg.Append("Do you wish to delete it in order to create a new user id with the same name?");
            dr = AppGlobals.AppMessages.DisplayMessage(_msg.ToString(), StaticKeysSection.Settings.PopUpFormCaption, MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation);
            if (dr == DialogResult.Yes)
            {
                isDeleted = DeleteKey(frm, false);
            }
            return isDeleted;
        }

        /// <summary>
        /// Imports keys from a file the user picks into the form's store. The file is first read
        /// into a separate manager to detect user ids already in the store. Import goes ahead only
        /// if no conflict remains after the user's answers. Only the first imported key is shown on
        /// the form.
        /// </summary>
        public void ImportKey(MainForm frm)
        {
            PFPgpEncryptionObjects.PGPKeyInformation[] kiArray = null;
            string keyFile = @"C:\temp\testkeykey.asc";
            bool keyAlreadyInStore = false;
            try
            {
                frm._saveFilter = "Ascii Armored Files|*.asc|Key Files|*.pkr;*.skr;*.pgp|All Files|*.*";
                frm._saveFilterIndex = 1;
                DialogResult dr = frm.ShowOpenFileDialog();
                if (dr == DialogResult.OK)
                {
                    keyFile = frm._saveSelectionsFile;
                    // An exception here, such as an unreadable file or a file with no keys, skips
                    // the import and goes straight to the catch.
                    keyAlreadyInStore = CheckIfImportKeyAlreadyExists(frm, keyFile);
                    if (keyAlreadyInStore)
                    {
                        _msg.Length = 0;
                        _msg.Append("Key you want to import already exists in the key store.");
                        frm.txtResultMessages.Text = _msg.ToString();
                    }
                    else
                    {
                        // Saving before the import writes to disk any deletions that
                        // CheckIfImportKeyAlreadyExists made in frm._km.
                        frm._km.SaveKeyStoreToDisk();
                        kiArray = frm._km.ImportKey(keyFile);
                        // A null result and an empty array are reported separately. Both set the
                        // result box and then throw, so the error dialog also appears.
                        if (kiArray == null)
                        {
                            _msg.Length = 0;
                            _msg.Append("Attempt to import key file failed: ");
                            _msg.Append(keyFile);
                            _msg.Append(".");
                            frm.txtResultMessages.Text = _msg.ToString();
                            throw new Exception(_msg.ToString());
                        }
                        if (kiArray.Length == 0)
                        {
                            _msg.Length = 0;
                            _msg.Append("No keys found in ");
                            _msg.Append(keyFile);
                            _msg.Append(".");
                            frm.txtResultMessages.Text = _msg.ToString();
                            throw new Exception(_msg.ToString());
                        }
                        _msg.Length = 0;
                        _msg.Append("Import of ");
                        _msg.Append(keyFile);
                        _msg.Append(" successful.");
                        frm.txtResultMessages.Text = _msg.ToString();
                        FillFormKeyInformationFields(frm, kiArray[0]);
                    }
                }
            }
            catch (Exception e)
            {
                _msg.Length = 0;
                _msg.Append(AppGlobals.AppMessages.FormatErrorMessage(e));
                AppGlobals.AppMessages.DisplayErrorMessage(_msg.ToString(), _saveErrorMessagesToAppLog);
            }
        }

        /// <summary>
        /// Reads the key file into a fresh, empty PGPKeyManager so its user ids can be inspected
        /// without changing the open store. Returns true when a user id in the file is still
        /// present in the store after the user's answers. Null or empty results throw to the
        /// caller.
        /// </summary>
        private bool CheckIfImportKeyAlreadyExists(MainForm frm, string keyFilePath)
        {
            PFPgpEncryptionObjects.PGPKeyManager km = new PFPgpEncryptionObjects.PGPKeyManager();
            PFPgpEncryptionObjects.PGPKeyInformation[] kiArray = null;
            bool keyAlreadyInStore = false;

            kiArray = km.ImportKey(keyFilePath);
            if (kiArray == null)
            {
                _msg.Length = 0;
                _msg.Append("Attempt to import key file failed: ");
                _msg.Append(keyFilePath);
                _msg.Append(".");
                frm.txtResultMessages.Text = _msg.ToString();
                throw new Exception(_msg.ToString());
            }
            if (kiArray.Length == 0)
            {
                _msg.Length = 0;
                _msg.Append("No keys found in ");
                _msg.Append(keyFilePath);
                _msg.Append(".");
                frm.txtResultMessages.Text = _msg.ToString();
                throw new Exception(_msg.ToString());
            }
            // Keys are checked in file order. For each key whose user id exists, the user is
            // asked. On Yes, the first store key with that user id is deleted by KeyId and
            // checking continues. A No answer or a failed delete returns true at once, so keys
            // later in the file are not examined.
            foreach (PFPgpEncryptionObjects.PGPKeyInformation key in kiArray)
            {
                if (frm._km.KeyExists(key.UserId))
                {
                    keyAlreadyInStore = true;
                    _msg.Length = 0;
                    _msg.Append("UserId ");
                    _msg.Append(key.UserId);
                    _msg.Append(" already exists in the key store. Delete existing UserId before importing replacement UserId?");
                    DialogResult dr = AppGlobals.AppMessages.DisplayMessage(_msg.ToString(), StaticKeysSection.Settings.PopUpFormCaption, MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation);
                    if (dr == DialogResult.Yes)
                    {
                        bool isDeleted = false;
                        // Deletion goes through frm._km.DeleteKey with a KeyId and does not save
                        // the store here. ImportKey saves it before importing.
                        for (int i = 0; i < frm._km.Keys.Length; i++)
                        {
                            if (frm._km.Keys[i].UserId == key.UserId)
                            {
                                isDeleted = frm._km.DeleteKey(frm._km.Keys[i].KeyId);
                                break;
                            }
                        }
                        if (isDeleted)
                        {
                            keyAlreadyInStore = false;
                        }
                        else
                        {
                            keyAlreadyInStore = true;
                        }
                    }
                    else
                    {
                        keyAlreadyInStore = true;
                    }
                    if (keyAlreadyInStore)
                    {
                        break;
                    }
                }
            }
            return keyAlreadyInStore;
        }

        /// <summary>
        /// Changes a private key password by replacing the key. It backs up the key ring, deletes
        /// the key through DeleteKey, and creates the key again through CreateKeyPair with the
        /// form's current settings and the new password. Returns true only if both the deletion and
        /// the creation succeed. If the user answers No to DeleteKey's prompt, nothing is changed
        /// and the result is false.
        /// </summary>
        public bool ChangePrivateKeyPassword(MainForm frm)
        {
            string currentPassword = string.Empty;
            string newPassword = string.Empty;
            string userId = string.Empty;
            long keyId = -1;
            bool changePasswordSuccessful = false;
            bool deleteExistingKeySuccessful = false;
            try
            {
                // These three checks sit outside the inner try, so their exceptions reach the
                // outer catch, and no temp file has been created yet.
                if (frm.txtUserId.Text.Trim().Length == 0)
                {
                    _msg.Length = 0;
                    _msg.Append("You must specify a user id.");
                    frm.txtResultMessages.Text = _msg.ToString();
                    throw new Exception(_msg.ToString());
                }
                if (frm.txtPassword.Text.Length == 0)
                {
                    _msg.Length = 0;
                    _msg.Append("You must specify the old private key password.");
                    frm.txtResultMessages.Text = _msg.ToString();
                    throw new Exception(_msg.ToString());
                }
                if (frm.txtNewPrivateKeyPassword.Text.Length == 0)
                {
                    _msg.Length = 0;
                    _msg.Append("You must specify a new private key password.");
                    frm.txtResultMessages.Text = _msg.ToString();
                    throw new Exception(_msg.ToString());
                }
                currentPassword = frm.txtPassword.Text;
                newPassword = frm.txtNewPrivateKeyPassword.Text;
                userId = frm.txtUserId.Text;
                keyId = AppGlobals.AppTextGlobals.ConvertStringToLong(frm.txtKeyID.Text, -1);
                // The old key ring is kept aside so that it can be put back if the new key pair
                // cannot be created.
                string oldKeyRingFile = Path.GetTempFileName();
                try
                {
                    // The export is unarmored. If the user id is not in the store, nothing is
                    // exported and the temp file stays as Path.GetTempFileName created it.
                    if (frm._km.KeyExists(userId))
                    {
                        frm._km.ExportKeyRing(oldKeyRingFile, userId, false);
                    }
                    // Passing false keeps the form's key fields filled, because CreateKeyPair
                    // reads the user id, expiration, type, size and preference lists from them.
                    deleteExistingKeySuccessful = DeleteKey(frm, false);
                    if (deleteExistingKeySuccessful)
                    {
                        frm._km.SaveKeyStoreToDisk();
                        // CreateKeyPair takes its password from txtPassword, so the new password
                        // is copied there first.
                        frm.txtPassword.Text = frm.txtNewPrivateKeyPassword.Text;
                        // CreateKeyPair reports failure through its return value; on failure the
                        // success message is not shown and changePasswordSuccessful stays false.
                        if (!CreateKeyPair(frm, frm._km, frm.txtUserId.Text, frm.txtExpirationDate.Text, frm.cboKeyType, frm.cboKeySize, 
                            frm.txtPassword.Text, frm.chklistCypher, frm.chklistHash, frm.chklistCompression))
                        {
                            // On failure the old password text is restored and the exported key
                            // ring is imported back into frm._km. The exception thrown next is
                            // caught by the inner catch, and the temp file is then deleted in
                            // finally.
                            frm.txtPassword.Text = currentPassword;
                            frm._km.ImportKey(oldKeyRingFile);
                            _msg.Length = 0;
                            _msg.Append("Password change failed for ");
                            _msg.Append(userId);
                            _msg.Append(". A new key was not created and the old key was put back.");
                            frm.txtResultMessages.Text = _msg.ToString();
                            throw new Exception(_msg.ToString());
                        }
                        frm._km.SaveKeyStoreToDisk();
                        changePasswordSuccessful = true;
                        _msg.Length = 0;
                        _msg.Append("Password change successful for ");
                        _msg.Append(userId);
                        _msg.Append(".");
                        AppGlobals.AppMessages.DisplayInfoMessage(_msg.ToString());
                        frm.txtResultMessages.Text = _msg.ToString();
                    }
                }
                catch (Exception e)
                {
                    changePasswordSuccessful = false;
                    _msg.Length = 0;
                    _msg.Append(AppGlobals.AppMessages.FormatErrorMessage(e));
                    AppGlobals.AppMessages.DisplayErrorMessage(_msg.ToString(), _saveErrorMessagesToAppLog);
                }
                finally
                {
                    // Runs on success, on failure and on the restore path, so the exported key
                    // ring never stays in the temp folder after this method.
                    File.Delete(oldKeyRingFile);
                }
                // The new key is found again by user id and shown. txtPassword is then set to the
                // new password, because FillFormKeyInformationFields clears it.
                if (changePasswordSuccessful)
                {
                    string selectedId = frm.txtUserId.Text;
                    for (int kx = 0; kx < frm._km.Keys.Length; kx++)
                    {
                        if (frm._km.Keys[kx].UserId == selectedId)
                        {
                            PFPgpEncryptionObjects.PGPKeyInformation ki = frm._km.Keys[kx];
                            FillFormKeyInformationFields(frm, ki);
                            frm.txtPassword.Text = newPassword;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _msg.Length = 0;
                _msg.Append(AppGlobals.AppMessages.FormatErrorMessage(e));
                AppGlobals.AppMessages.DisplayErrorMessage(_msg.ToString(), _saveErrorMessagesToAppLog);
            }
            return changePasswordSuccessful;
        }

        /// <summary>
        /// Exports the key for the form's user id to a file the user picks. The three check boxes
        /// choose the part exported and the format: public only, private only, or the whole key
        /// ring when both are checked. The save dialog starts in the key store's folder.
        /// </summary>
        public void ExportKey(MainForm frm)
        {
            string keyFile = string.Empty;
            string userId = frm.txtUserId.Text;
            long keyId = AppGlobals.AppTextGlobals.ConvertStringToLong(frm.txtKeyID.Text, -1);
            bool isAsciiArmored = frm.chkAsciiArmored.Checked;
            bool isPublicKey = frm.chkPublicKey.Checked;
            bool isPrivateKey = frm.chkPrivateKey.Checked;

            try
            {
                if (userId.Trim().Length == 0)
                {
                    _msg.Length = 0;
                    _msg.Append("You must specify a user id.");
                    frm.txtResultMessages.Text = _msg.ToString();
                    throw new Exception(_msg.ToString());
                }
                if (!frm._km.KeyExists(userId))
                {
                    _msg.Length = 0;
                    _msg.Append("User id ");
                    _msg.Append(userId);
                    _msg.Append(" not found in Key Store: ");
                    _msg.Append(frm.txtKeyStore.Text);
                    _msg.Append(".");
                    frm.txtResultMessages.Text = _msg.ToString();
                    throw new Exception(_msg.ToString());
                }
                // At least one of the two parts must be checked. With neither checked there would
                // be nothing to export.
                if (!isPrivateKey && !isPublicKey)
                {
                    _msg.Length = 0;
                    _msg.Append("You must check Private Key or Public Key or both when exporting.");
                    frm.txtResultMessages.Text = _msg.ToString();
                    throw new Exception(_msg.ToString());
                }
                frm._saveSelectionsFolder = Path.GetDirectoryName(frm.txtKeyStore.Text);
                _str.Length = 0;
                _str.Append(userId);
                // The suggested file name follows the chosen parts. For example, user id "user1"
                // gives "user1_public.asc" when only public is checked, "user1_private.asc" when
                // only private is checked, and "user1.asc" when both are checked.
                if (isPublicKey && ! isPrivateKey)
                {
                    _str.Append("_public.asc");
                }
                else if (isPrivateKey && ! isPublicKey)
                {
                    _str.Append("_private.asc");
                }
                else
                {
                    _str.Append(".asc");
                }
                frm._saveSelectionsFile = _str.ToString();
                frm._saveFilter = "Ascii Armored Files|*.asc|Key Files|*.pkr;*.skr;*.pgp|All Files|*.*";
                frm._saveFilterIndex = 1;
                DialogResult dr = frm.ShowSaveFileDialog();
                if (dr == DialogResult.OK)
                {
                    keyFile = frm._saveSelectionsFile;
                    // A file at the chosen path is deleted before the export writes a new one.
                    if (File.Exists(keyFile))
                    {
                        File.Delete(keyFile);
                    }
                    if (isPublicKey && !isPrivateKey)
                    {
                        frm._km.ExportPublicKey(keyFile, userId, isAsciiArmored);
                     }
                    else if (isPrivateKey && !isPublicKey)
                    {
                        frm._km.ExportPrivateKey(keyFile, userId, isAsciiArmored);
                    }
                    else
                    {
                        frm._km.ExportKeyRing(keyFile, userId, isAsciiArmored);
                    }
                    _msg.Length = 0;
                    _msg.Append("Export successful for ");
                    _msg.Append(userId);
                    _msg.Append(" to ");
                    _msg.Append(keyFile);
                    frm.txtResultMessages.Text = _msg.ToString();
                }
            }
            catch (Exception e)
            {
                _msg.Length = 0;
                _msg.Append(AppGlobals.AppMessages.FormatErrorMessage(e));
                AppGlobals.AppMessages.DisplayErrorMessage(_msg.ToString(), _saveErrorMessagesToAppLog);
            }
        }

        /// <summary>
        /// Deletes the key pair for the user id in frm.txtUserId after a Yes/No confirmation, and
        /// saves the store. Returns false when the user id is empty (no prompt is shown), when the
        /// user answers No, or when the manager reports that nothing was deleted.
        /// reinitKeyInfoOnForm controls whether the form's key fields are reset after a successful
        /// delete.
        /// </summary>
        public bool DeleteKey(MainForm frm, bool reinitKeyInfoOnForm)
        {
            bool deletedKeyPairFromKeystore = false;
            string userId = frm.txtUserId.Text;
            long keyId = AppGlobals.AppTextGlobals.ConvertStringToLong(frm.txtKeyID.Text, -1);

            try
            {
                if (userId.Length > 0)
                {
                    _msg.Length = 0;
                    _msg.Append("Press Yes button to delete following UserId: ");
                    _msg.Append(userId);
                    DialogResult dr = AppGlobals.AppMessages.DisplayMessage(_msg.ToString(), StaticKeysSection.Settings.PopUpFormCaption, MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation);
                    if (dr == DialogResult.Yes)
                    {
                        deletedKeyPairFromKeystore = frm._km.DeleteKey(userId);
                        // The store is saved whether or not DeleteKey reported a deletion.
                        frm._km.SaveKeyStoreToDisk();
                        _msg.Length = 0;
                        if (deletedKeyPairFromKeystore)
                        {
                            // ChangePrivateKeyPassword and PromptUserToDeleteOldKey pass false, so
                            // the form keeps the deleted key's settings for creating the key
                            // again.
                            if (reinitKeyInfoOnForm)
                            {
                                frm.InitKeyInformation();
                            }
                            _msg.Append("Key pair for ");
                            _msg.Append(userId);
                            _msg.Append(" deleted.");
                            AppGlobals.AppMessages.DisplayInfoMessage(_msg.ToString());
                            frm.txtResultMessages.Text = _msg.ToString();
                        }
                        else
                        {
                            // A false result from the manager is reported as a warning that names
                            // the key store file, and is not treated as an error.
                            _msg.Append("Key pair for ");
                            _msg.Append(userId);
                            _msg.Append(" not deleted. Verify the specified user id exists in the Key Store (");
                            _msg.Append(frm.txtKeyStore.Text);
                            _msg.Append(").");
                            AppGlobals.AppMessages.DisplayWarningMessage(_msg.ToString());
                            frm.txtResultMessages.Text = _msg.ToString();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _msg.Length = 0;
                _msg.Append(AppGlobals.AppMessages.FormatErrorMessage(e));
                AppGlobals.AppMessages.DisplayErrorMessage(_msg.ToString(), _saveErrorMessagesToAppLog);
            }
            return deletedKeyPairFromKeystore;
        }
        #endregion
    }
}
