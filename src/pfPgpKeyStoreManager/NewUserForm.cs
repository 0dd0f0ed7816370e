using System;
using System.Windows.Forms;
using pfPgpKeyStoreManager.Properties;

namespace pfPgpKeyStoreManager
{
    /// <summary>
    /// Asks for a new user id and its private key password, and creates its key pair with the key
    /// type, size, expiration date and preferences chosen on the main form.
    /// </summary>
    public partial class NewUserForm : Form
    {
        #region Private Member Variables
        private MainForm _frm;
        private KeyListForm _keyListForm;
        #endregion

        #region Constructors
        public NewUserForm(MainForm frm, KeyListForm klf)
        {
            InitializeComponent();
            _frm = frm;
            _keyListForm = klf;
            this.Text = StaticKeysSection.Settings.PopUpFormCaption;
            txtNewUserPassword.UseSystemPasswordChar = Settings.Default.HidePasswords;
        }
        #endregion

        #region Button Events
        private void cmdOK_Click(object sender, EventArgs e)
        {
            if (_frm._appProcessor.CreateKeyPair(_frm, _frm._km, txtNewUserId.Text, _frm.txtExpirationDate.Text, _frm.cboKeyType, _frm.cboKeySize,
                txtNewUserPassword.Text, _frm.chklistCypher, _frm.chklistHash, _frm.chklistCompression))
            {
                _keyListForm.listviewKeys.Items.Clear();
                _frm._appProcessor.LoadKeyListForm(_keyListForm, _frm);
                this.DialogResult = DialogResult.OK;
            }
        }
        #endregion
    }
}
