using System;
using System.Windows.Forms;

namespace pfPgpKeyStoreManager
{
    /// <summary>
    /// Lists the keys of the open key store; OK picks the selected key for the main form.
    /// </summary>
    public partial class KeyListForm : Form
    {
        #region Private Member Variables
        private MainForm _frm;
        #endregion

        #region Constructors
        public KeyListForm(MainForm frm)
        {
            InitializeComponent();
            _frm = frm;
            this.Text = StaticKeysSection.Settings.PopUpFormCaption;
        }
        #endregion

        #region Button Events
        private void cmdNewUserId_Click(object sender, EventArgs e)
        {
            _frm._appProcessor.CreateNewUserId(_frm, this);
        }
        #endregion
    }
}
