/*
 * Builds the main window and routes every menu command to a single PFAppProcessor, passing the
 * form itself so the processor can read and write its public controls and fields. The constructor
 * order matters: the processor gets the form first, the preference lists are filled from the
 * algorithm enum names, and settings and config values are pushed to the processor before the key
 * fields are reset. The open and save dialogs share one remembered folder, file name and filter,
 * so a file picked in either becomes the starting point for the next.
 */
using System;
using System.IO;
using System.Windows.Forms;
using pfPgpKeyStoreManager.Properties;

namespace pfPgpKeyStoreManager
{
    /// <summary>
    /// Main window of the PGP Key Store Manager. Each menu item hands its job to the form's
    /// PFAppProcessor, which reads and writes the fields and controls below.
    /// </summary>
    public partial class MainForm : Form
    {
        #region Private Member Variables
        private bool _saveErrorMessagesToAppLog = false;
        private string _helpFilePath = string.Empty;
        #endregion

        #region Public Member Variables
        /// <summary>
        /// Created with the form; the constructor links it back through its Form property, so menu
        /// handlers must not run before construction ends.
        /// </summary>
        public PFAppProcessor _appProcessor = new PFAppProcessor();
        /// <summary>
        /// Starts null; CreateKeyPair receives whatever value it holds at click time.
        /// </summary>
        public PFPgpEncryptionObjects.PGPKeyManager _km = null;
        public string _saveSelectionsFolder = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        public string _saveSelectionsFile = string.Empty;
        public string _saveFilter = "All Files|*.*";
        /// <summary>
        /// FileDialog filter indexes are 1-based, so 1 selects the first pair of the filter string.
        /// </summary>
        public int _saveFilterIndex = 1;
        #endregion

        #region Constructors
        public MainForm()
        {
            InitializeComponent();
            _appProcessor.Form = this;
            this.Text = StaticKeysSection.Settings.MainFormCaption;
            // The lists are filled here, before InitKeyInformation runs; reversed, CheckAllItems
            // would find empty lists and check nothing.
            chklistCompression.Items.AddRange(Enum.GetNames(typeof(CalvoRia.Pgp.CompressionAlgorithm)));
            chklistHash.Items.AddRange(Enum.GetNames(typeof(CalvoRia.Pgp.HashAlgorithm)));
            chklistCypher.Items.AddRange(Enum.GetNames(typeof(CalvoRia.Pgp.CypherAlgorithm)));
            txtKeyStorePassword.UseSystemPasswordChar = Settings.Default.HidePasswords;
            txtPassword.UseSystemPasswordChar = Settings.Default.HidePasswords;
            txtNewPrivateKeyPassword.UseSystemPasswordChar = Settings.Default.HidePasswords;
            SetLoggingValues();
            SetHelpFileValues();
            InitKeyInformation();
        }
        #endregion

        #region Menu Item Events
        private void mnuFileNewKeyStore_Click(object sender, EventArgs e)
        {
            _appProcessor.NewKeyStore(this);
        }

        private void mnuFileOpenKeyStore_Click(object sender, EventArgs e)
        {
            // The fields are reset only when the processor reports that a store was opened; a
            // failed or cancelled open keeps what the user typed.
            if (_appProcessor.OpenKeyStore(this))
            {
                InitKeyInformation();
            }
        }

        private void mnuKeysGetKeys_Click(object sender, EventArgs e)
        {
            _appProcessor.GetKeys(this);
        }

        private void mnuKeysCreateKeyPair_Click(object sender, EventArgs e)
        {
            _appProcessor.CreateKeyPair(this, _km, txtUserId.Text, txtExpirationDate.Text, cboKeyType, cboKeySize,
                txtPassword.Text, chklistCypher, chklistHash, chklistCompression);
        }

        private void mnuKeysImportKey_Click(object sender, EventArgs e)
        {
            _appProcessor.ImportKey(this);
        }

        private void mnuKeysExportKey_Click(object sender, EventArgs e)
        {
            _appProcessor.ExportKey(this);
        }

        private void mnuKeysDeleteKey_Click(object sender, EventArgs e)
        {
            _appProcessor.DeleteKey(this, true);
        }

        private void mnuKeysChangePrivateKeyPassword_Click(object sender, EventArgs e)
        {
            _appProcessor.ChangePrivateKeyPassword(this);
        }

        private void mnuToolsApplicationSettings_Click(object sender, EventArgs e)
        {
            _appProcessor.ShowAppConfigManager();
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Clears the key fields and sets the key type, size and preference lists to their defaults.
        /// </summary>
        public void InitKeyInformation()
        {
            txtUserId.Text = string.Empty;
            txtKeyID.Text = string.Empty;
            txtPassword.Text = string.Empty;
            txtNewPrivateKeyPassword.Text = string.Empty;
            txtExpirationDate.Text = string.Empty;
            cboKeyType.Text = Settings.Default.DefaultKeyType;
            cboKeySize.Text = Settings.Default.DefaultKeyLength;
            CheckAllItems(chklistCompression);
            CheckAllItems(chklistHash);
            CheckAllItems(chklistCypher);
            chkAsciiArmored.Checked = true;
            chkPublicKey.Checked = true;
            chkPrivateKey.Checked = true;
        }

        public void SetLoggingValues()
        {
            // The match ignores case, so "true" or "True" enables logging; a missing key falls
            // back to "False", and any other text, such as "yes", disables it.
            _saveErrorMessagesToAppLog = AppGlobals.AppConfig.GetStringValueFromConfigFile("SaveErrorMessagesToAppLog", "False").ToUpper() == "TRUE";
            _appProcessor.SaveErrorMessagesToAppLog = _saveErrorMessagesToAppLog;
        }

        public void SetHelpFileValues()
        {
            _helpFilePath = AppGlobals.AppConfig.GetStringValueFromConfigFile("HelpFilePath", string.Empty);
            _appProcessor.HelpFilePath = _helpFilePath;
        }

        public DialogResult ShowOpenFileDialog()
        {
            return ShowFileDialog(openFileDialog1);
        }

        public DialogResult ShowSaveFileDialog()
        {
            return ShowFileDialog(saveFileDialog1);
        }
        #endregion

        #region Private Methods
        private DialogResult ShowFileDialog(FileDialog dialog)
        {
            // The dialog starts from the last folder and file chosen in either dialog, because
            // both read and write the same fields.
            dialog.InitialDirectory = _saveSelectionsFolder;
            dialog.FileName = _saveSelectionsFile;
            dialog.Filter = _saveFilter;
            dialog.FilterIndex = _saveFilterIndex;
            DialogResult res = dialog.ShowDialog();
            // The remembered folder and file change only on OK; a cancel leaves the previous
            // choice for the next dialog.
            if (res == DialogResult.OK)
            {
                _saveSelectionsFile = dialog.FileName;
                // For a pick of C:\Keys\store.pkr the folder becomes C:\Keys and the file stays
                // the full path.
                _saveSelectionsFolder = Path.GetDirectoryName(dialog.FileName);
            }
            return res;
        }

        private void CheckAllItems(CheckedListBox chklist)
        {
            // Every item is set to checked, so all algorithms start selected; an empty list leaves
            // nothing to do.
            for (int i = 0; i < chklist.Items.Count; i++)
            {
                chklist.SetItemCheckState(i, CheckState.Checked);
            }
        }
        #endregion
    }
}
