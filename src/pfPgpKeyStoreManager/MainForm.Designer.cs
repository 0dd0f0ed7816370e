namespace pfPgpKeyStoreManager
{
    partial class MainForm
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.menuStrip1 = new System.Windows.Forms.MenuStrip();
            this.mnuFile = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuFileNewKeyStore = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuFileOpenKeyStore = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuKeys = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuKeysGetKeys = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuKeysCreateKeyPair = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuKeysImportKey = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuKeysExportKey = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuKeysDeleteKey = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuKeysChangePrivateKeyPassword = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuTools = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuToolsApplicationSettings = new System.Windows.Forms.ToolStripMenuItem();
            this.lblKeyStore = new System.Windows.Forms.Label();
            this.txtKeyStore = new System.Windows.Forms.TextBox();
            this.lblKeyStorePassword = new System.Windows.Forms.Label();
            this.txtKeyStorePassword = new System.Windows.Forms.TextBox();
            this.lblUserId = new System.Windows.Forms.Label();
            this.txtUserId = new System.Windows.Forms.TextBox();
            this.lblKeyID = new System.Windows.Forms.Label();
            this.txtKeyID = new System.Windows.Forms.TextBox();
            this.lblPassword = new System.Windows.Forms.Label();
            this.txtPassword = new System.Windows.Forms.TextBox();
            this.lblNewPrivateKeyPassword = new System.Windows.Forms.Label();
            this.txtNewPrivateKeyPassword = new System.Windows.Forms.TextBox();
            this.lblExpirationDate = new System.Windows.Forms.Label();
            this.txtExpirationDate = new System.Windows.Forms.TextBox();
            this.lblKeyType = new System.Windows.Forms.Label();
            this.cboKeyType = new System.Windows.Forms.ComboBox();
            this.lblKeySize = new System.Windows.Forms.Label();
            this.cboKeySize = new System.Windows.Forms.ComboBox();
            this.lblCompression = new System.Windows.Forms.Label();
            this.chklistCompression = new System.Windows.Forms.CheckedListBox();
            this.lblHash = new System.Windows.Forms.Label();
            this.chklistHash = new System.Windows.Forms.CheckedListBox();
            this.lblCypher = new System.Windows.Forms.Label();
            this.chklistCypher = new System.Windows.Forms.CheckedListBox();
            this.chkAsciiArmored = new System.Windows.Forms.CheckBox();
            this.chkPublicKey = new System.Windows.Forms.CheckBox();
            this.chkPrivateKey = new System.Windows.Forms.CheckBox();
            this.lblResultMessages = new System.Windows.Forms.Label();
            this.txtResultMessages = new System.Windows.Forms.TextBox();
            this.openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
            this.saveFileDialog1 = new System.Windows.Forms.SaveFileDialog();
            this.menuStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // menuStrip1
            // 
            this.menuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mnuFile,
            this.mnuKeys,
            this.mnuTools});
            this.menuStrip1.Location = new System.Drawing.Point(0, 0);
            this.menuStrip1.Name = "menuStrip1";
            this.menuStrip1.Size = new System.Drawing.Size(660, 24);
            this.menuStrip1.TabIndex = 0;
            this.menuStrip1.Text = "menuStrip1";
            // 
            // mnuFile
            // 
            this.mnuFile.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mnuFileNewKeyStore,
            this.mnuFileOpenKeyStore});
            this.mnuFile.Name = "mnuFile";
            this.mnuFile.Text = "&File";
            // 
            // mnuFileNewKeyStore
            // 
            this.mnuFileNewKeyStore.Name = "mnuFileNewKeyStore";
            this.mnuFileNewKeyStore.Text = "&New Key Store...";
            this.mnuFileNewKeyStore.Click += new System.EventHandler(this.mnuFileNewKeyStore_Click);
            // 
            // mnuFileOpenKeyStore
            // 
            this.mnuFileOpenKeyStore.Name = "mnuFileOpenKeyStore";
            this.mnuFileOpenKeyStore.Text = "&Open Key Store...";
            this.mnuFileOpenKeyStore.Click += new System.EventHandler(this.mnuFileOpenKeyStore_Click);
            // 
            // mnuKeys
            // 
            this.mnuKeys.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mnuKeysGetKeys,
            this.mnuKeysCreateKeyPair,
            this.mnuKeysImportKey,
            this.mnuKeysExportKey,
            this.mnuKeysDeleteKey,
            this.mnuKeysChangePrivateKeyPassword});
            this.mnuKeys.Name = "mnuKeys";
            this.mnuKeys.Text = "&Keys";
            // 
            // mnuKeysGetKeys
            // 
            this.mnuKeysGetKeys.Name = "mnuKeysGetKeys";
            this.mnuKeysGetKeys.Text = "&Get Keys...";
            this.mnuKeysGetKeys.Click += new System.EventHandler(this.mnuKeysGetKeys_Click);
            // 
            // mnuKeysCreateKeyPair
            // 
            this.mnuKeysCreateKeyPair.Name = "mnuKeysCreateKeyPair";
            this.mnuKeysCreateKeyPair.Text = "&Create Key Pair";
            this.mnuKeysCreateKeyPair.Click += new System.EventHandler(this.mnuKeysCreateKeyPair_Click);
            // 
            // mnuKeysImportKey
            // 
            this.mnuKeysImportKey.Name = "mnuKeysImportKey";
            this.mnuKeysImportKey.Text = "&Import Key...";
            this.mnuKeysImportKey.Click += new System.EventHandler(this.mnuKeysImportKey_Click);
            // 
            // mnuKeysExportKey
            // 
            this.mnuKeysExportKey.Name = "mnuKeysExportKey";
            this.mnuKeysExportKey.Text = "&Export Key...";
            this.mnuKeysExportKey.Click += new System.EventHandler(this.mnuKeysExportKey_Click);
            // 
            // mnuKeysDeleteKey
            // 
            this.mnuKeysDeleteKey.Name = "mnuKeysDeleteKey";
            this.mnuKeysDeleteKey.Text = "&Delete Key";
            this.mnuKeysDeleteKey.Click += new System.EventHandler(this.mnuKeysDeleteKey_Click);
            // 
            // mnuKeysChangePrivateKeyPassword
            // 
            this.mnuKeysChangePrivateKeyPassword.Name = "mnuKeysChangePrivateKeyPassword";
            this.mnuKeysChangePrivateKeyPassword.Text = "Change Private Key &Password";
            this.mnuKeysChangePrivateKeyPassword.Click += new System.EventHandler(this.mnuKeysChangePrivateKeyPassword_Click);
            // 
            // mnuTools
            // 
            this.mnuTools.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mnuToolsApplicationSettings});
            this.mnuTools.Name = "mnuTools";
            this.mnuTools.Text = "&Tools";
            // 
            // mnuToolsApplicationSettings
            // 
            this.mnuToolsApplicationSettings.Name = "mnuToolsApplicationSettings";
            this.mnuToolsApplicationSettings.Text = "Application &Settings...";
            this.mnuToolsApplicationSettings.Click += new System.EventHandler(this.mnuToolsApplicationSettings_Click);
            // 
            // lblKeyStore
            // 
            this.lblKeyStore.AutoSize = true;
            this.lblKeyStore.Location = new System.Drawing.Point(12, 38);
            this.lblKeyStore.Name = "lblKeyStore";
            this.lblKeyStore.Size = new System.Drawing.Size(135, 13);
            this.lblKeyStore.TabIndex = 0;
            this.lblKeyStore.Text = "Key Store:";
            // 
            // txtKeyStore
            // 
            this.txtKeyStore.Location = new System.Drawing.Point(170, 35);
            this.txtKeyStore.Name = "txtKeyStore";
            this.txtKeyStore.Size = new System.Drawing.Size(478, 20);
            this.txtKeyStore.TabIndex = 1;
            this.txtKeyStore.ReadOnly = true;
            // 
            // lblKeyStorePassword
            // 
            this.lblKeyStorePassword.AutoSize = true;
            this.lblKeyStorePassword.Location = new System.Drawing.Point(12, 65);
            this.lblKeyStorePassword.Name = "lblKeyStorePassword";
            this.lblKeyStorePassword.Size = new System.Drawing.Size(135, 13);
            this.lblKeyStorePassword.TabIndex = 2;
            this.lblKeyStorePassword.Text = "Key Store Password:";
            // 
            // txtKeyStorePassword
            // 
            this.txtKeyStorePassword.Location = new System.Drawing.Point(170, 62);
            this.txtKeyStorePassword.Name = "txtKeyStorePassword";
            this.txtKeyStorePassword.Size = new System.Drawing.Size(200, 20);
            this.txtKeyStorePassword.TabIndex = 3;
            this.txtKeyStorePassword.ReadOnly = true;
            // 
            // lblUserId
            // 
            this.lblUserId.AutoSize = true;
            this.lblUserId.Location = new System.Drawing.Point(12, 103);
            this.lblUserId.Name = "lblUserId";
            this.lblUserId.Size = new System.Drawing.Size(135, 13);
            this.lblUserId.TabIndex = 4;
            this.lblUserId.Text = "User Id:";
            // 
            // txtUserId
            // 
            this.txtUserId.Location = new System.Drawing.Point(170, 100);
            this.txtUserId.Name = "txtUserId";
            this.txtUserId.Size = new System.Drawing.Size(300, 20);
            this.txtUserId.TabIndex = 5;
            // 
            // lblKeyID
            // 
            this.lblKeyID.AutoSize = true;
            this.lblKeyID.Location = new System.Drawing.Point(12, 130);
            this.lblKeyID.Name = "lblKeyID";
            this.lblKeyID.Size = new System.Drawing.Size(135, 13);
            this.lblKeyID.TabIndex = 6;
            this.lblKeyID.Text = "Key Id:";
            // 
            // txtKeyID
            // 
            this.txtKeyID.Location = new System.Drawing.Point(170, 127);
            this.txtKeyID.Name = "txtKeyID";
            this.txtKeyID.Size = new System.Drawing.Size(200, 20);
            this.txtKeyID.TabIndex = 7;
            this.txtKeyID.ReadOnly = true;
            // 
            // lblPassword
            // 
            this.lblPassword.AutoSize = true;
            this.lblPassword.Location = new System.Drawing.Point(12, 157);
            this.lblPassword.Name = "lblPassword";
            this.lblPassword.Size = new System.Drawing.Size(135, 13);
            this.lblPassword.TabIndex = 8;
            this.lblPassword.Text = "Private Key Password:";
            // 
            // txtPassword
            // 
            this.txtPassword.Location = new System.Drawing.Point(170, 154);
            this.txtPassword.Name = "txtPassword";
            this.txtPassword.Size = new System.Drawing.Size(200, 20);
            this.txtPassword.TabIndex = 9;
            // 
            // lblNewPrivateKeyPassword
            // 
            this.lblNewPrivateKeyPassword.AutoSize = true;
            this.lblNewPrivateKeyPassword.Location = new System.Drawing.Point(12, 184);
            this.lblNewPrivateKeyPassword.Name = "lblNewPrivateKeyPassword";
            this.lblNewPrivateKeyPassword.Size = new System.Drawing.Size(135, 13);
            this.lblNewPrivateKeyPassword.TabIndex = 10;
            this.lblNewPrivateKeyPassword.Text = "New Private Key Password:";
            // 
            // txtNewPrivateKeyPassword
            // 
            this.txtNewPrivateKeyPassword.Location = new System.Drawing.Point(170, 181);
            this.txtNewPrivateKeyPassword.Name = "txtNewPrivateKeyPassword";
            this.txtNewPrivateKeyPassword.Size = new System.Drawing.Size(200, 20);
            this.txtNewPrivateKeyPassword.TabIndex = 11;
            // 
            // lblExpirationDate
            // 
            this.lblExpirationDate.AutoSize = true;
            this.lblExpirationDate.Location = new System.Drawing.Point(12, 211);
            this.lblExpirationDate.Name = "lblExpirationDate";
            this.lblExpirationDate.Size = new System.Drawing.Size(135, 13);
            this.lblExpirationDate.TabIndex = 12;
            this.lblExpirationDate.Text = "Expiration Date:";
            // 
            // txtExpirationDate
            // 
            this.txtExpirationDate.Location = new System.Drawing.Point(170, 208);
            this.txtExpirationDate.Name = "txtExpirationDate";
            this.txtExpirationDate.Size = new System.Drawing.Size(200, 20);
            this.txtExpirationDate.TabIndex = 13;
            // 
            // lblKeyType
            // 
            this.lblKeyType.AutoSize = true;
            this.lblKeyType.Location = new System.Drawing.Point(12, 238);
            this.lblKeyType.Name = "lblKeyType";
            this.lblKeyType.Size = new System.Drawing.Size(135, 13);
            this.lblKeyType.TabIndex = 14;
            this.lblKeyType.Text = "Key Type:";
            // 
            // cboKeyType
            // 
            this.cboKeyType.FormattingEnabled = true;
            this.cboKeyType.Items.AddRange(new object[] {
            "RSA",
            "ELGAMAL"});
            this.cboKeyType.Location = new System.Drawing.Point(170, 235);
            this.cboKeyType.Name = "cboKeyType";
            this.cboKeyType.Size = new System.Drawing.Size(120, 21);
            this.cboKeyType.TabIndex = 15;
            // 
            // lblKeySize
            // 
            this.lblKeySize.AutoSize = true;
            this.lblKeySize.Location = new System.Drawing.Point(330, 238);
            this.lblKeySize.Name = "lblKeySize";
            this.lblKeySize.Size = new System.Drawing.Size(60, 13);
            this.lblKeySize.TabIndex = 16;
            this.lblKeySize.Text = "Key Size:";
            // 
            // cboKeySize
            // 
            this.cboKeySize.FormattingEnabled = true;
            this.cboKeySize.Items.AddRange(new object[] {
            "1024",
            "2048",
            "3072",
            "4096"});
            this.cboKeySize.Location = new System.Drawing.Point(400, 235);
            this.cboKeySize.Name = "cboKeySize";
            this.cboKeySize.Size = new System.Drawing.Size(120, 21);
            this.cboKeySize.TabIndex = 17;
            // 
            // lblCompression
            // 
            this.lblCompression.AutoSize = true;
            this.lblCompression.Location = new System.Drawing.Point(12, 273);
            this.lblCompression.Name = "lblCompression";
            this.lblCompression.Size = new System.Drawing.Size(150, 13);
            this.lblCompression.TabIndex = 18;
            this.lblCompression.Text = "Preferred Compressions:";
            // 
            // chklistCompression
            // 
            this.chklistCompression.CheckOnClick = true;
            this.chklistCompression.FormattingEnabled = true;
            this.chklistCompression.Location = new System.Drawing.Point(12, 292);
            this.chklistCompression.Name = "chklistCompression";
            this.chklistCompression.Size = new System.Drawing.Size(200, 139);
            this.chklistCompression.TabIndex = 19;
            // 
            // lblHash
            // 
            this.lblHash.AutoSize = true;
            this.lblHash.Location = new System.Drawing.Point(230, 273);
            this.lblHash.Name = "lblHash";
            this.lblHash.Size = new System.Drawing.Size(150, 13);
            this.lblHash.TabIndex = 20;
            this.lblHash.Text = "Preferred Hashes:";
            // 
            // chklistHash
            // 
            this.chklistHash.CheckOnClick = true;
            this.chklistHash.FormattingEnabled = true;
            this.chklistHash.Location = new System.Drawing.Point(230, 292);
            this.chklistHash.Name = "chklistHash";
            this.chklistHash.Size = new System.Drawing.Size(200, 139);
            this.chklistHash.TabIndex = 21;
            // 
            // lblCypher
            // 
            this.lblCypher.AutoSize = true;
            this.lblCypher.Location = new System.Drawing.Point(448, 273);
            this.lblCypher.Name = "lblCypher";
            this.lblCypher.Size = new System.Drawing.Size(150, 13);
            this.lblCypher.TabIndex = 22;
            this.lblCypher.Text = "Preferred Cyphers:";
            // 
            // chklistCypher
            // 
            this.chklistCypher.CheckOnClick = true;
            this.chklistCypher.FormattingEnabled = true;
            this.chklistCypher.Location = new System.Drawing.Point(448, 292);
            this.chklistCypher.Name = "chklistCypher";
            this.chklistCypher.Size = new System.Drawing.Size(200, 139);
            this.chklistCypher.TabIndex = 23;
            // 
            // chkAsciiArmored
            // 
            this.chkAsciiArmored.AutoSize = true;
            this.chkAsciiArmored.Location = new System.Drawing.Point(12, 442);
            this.chkAsciiArmored.Name = "chkAsciiArmored";
            this.chkAsciiArmored.Size = new System.Drawing.Size(120, 17);
            this.chkAsciiArmored.TabIndex = 24;
            this.chkAsciiArmored.Text = "Ascii Armored";
            this.chkAsciiArmored.UseVisualStyleBackColor = true;
            // 
            // chkPublicKey
            // 
            this.chkPublicKey.AutoSize = true;
            this.chkPublicKey.Location = new System.Drawing.Point(162, 442);
            this.chkPublicKey.Name = "chkPublicKey";
            this.chkPublicKey.Size = new System.Drawing.Size(120, 17);
            this.chkPublicKey.TabIndex = 25;
            this.chkPublicKey.Text = "Public Key";
            this.chkPublicKey.UseVisualStyleBackColor = true;
            // 
            // chkPrivateKey
            // 
            this.chkPrivateKey.AutoSize = true;
            this.chkPrivateKey.Location = new System.Drawing.Point(312, 442);
            this.chkPrivateKey.Name = "chkPrivateKey";
            this.chkPrivateKey.Size = new System.Drawing.Size(120, 17);
            this.chkPrivateKey.TabIndex = 26;
            this.chkPrivateKey.Text = "Private Key";
            this.chkPrivateKey.UseVisualStyleBackColor = true;
            // 
            // lblResultMessages
            // 
            this.lblResultMessages.AutoSize = true;
            this.lblResultMessages.Location = new System.Drawing.Point(12, 471);
            this.lblResultMessages.Name = "lblResultMessages";
            this.lblResultMessages.Size = new System.Drawing.Size(135, 13);
            this.lblResultMessages.TabIndex = 27;
            this.lblResultMessages.Text = "Messages:";
            // 
            // txtResultMessages
            // 
            this.txtResultMessages.Location = new System.Drawing.Point(12, 490);
            this.txtResultMessages.Multiline = true;
            this.txtResultMessages.Name = "txtResultMessages";
            this.txtResultMessages.ReadOnly = true;
            this.txtResultMessages.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.txtResultMessages.Size = new System.Drawing.Size(636, 98);
            this.txtResultMessages.TabIndex = 28;
            // 
            // openFileDialog1
            // 
            // 
            // saveFileDialog1
            // 
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(660, 600);
            this.Controls.Add(this.lblKeyStore);
            this.Controls.Add(this.txtKeyStore);
            this.Controls.Add(this.lblKeyStorePassword);
            this.Controls.Add(this.txtKeyStorePassword);
            this.Controls.Add(this.lblUserId);
            this.Controls.Add(this.txtUserId);
            this.Controls.Add(this.lblKeyID);
            this.Controls.Add(this.txtKeyID);
            this.Controls.Add(this.lblPassword);
            this.Controls.Add(this.txtPassword);
            this.Controls.Add(this.lblNewPrivateKeyPassword);
            this.Controls.Add(this.txtNewPrivateKeyPassword);
            this.Controls.Add(this.lblExpirationDate);
            this.Controls.Add(this.txtExpirationDate);
            this.Controls.Add(this.lblKeyType);
            this.Controls.Add(this.cboKeyType);
            this.Controls.Add(this.lblKeySize);
            this.Controls.Add(this.cboKeySize);
            this.Controls.Add(this.lblCompression);
            this.Controls.Add(this.chklistCompression);
            this.Controls.Add(this.lblHash);
            this.Controls.Add(this.chklistHash);
            this.Controls.Add(this.lblCypher);
            this.Controls.Add(this.chklistCypher);
            this.Controls.Add(this.chkAsciiArmored);
            this.Controls.Add(this.chkPublicKey);
            this.Controls.Add(this.chkPrivateKey);
            this.Controls.Add(this.lblResultMessages);
            this.Controls.Add(this.txtResultMessages);
            this.Controls.Add(this.menuStrip1);
            this.MainMenuStrip = this.menuStrip1;
            this.Name = "MainForm";
            this.Text = "MainForm";
            this.menuStrip1.ResumeLayout(false);
            this.menuStrip1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.MenuStrip menuStrip1;
        private System.Windows.Forms.ToolStripMenuItem mnuFile;
        private System.Windows.Forms.ToolStripMenuItem mnuFileNewKeyStore;
        private System.Windows.Forms.ToolStripMenuItem mnuFileOpenKeyStore;
        private System.Windows.Forms.ToolStripMenuItem mnuKeys;
        private System.Windows.Forms.ToolStripMenuItem mnuKeysGetKeys;
        private System.Windows.Forms.ToolStripMenuItem mnuKeysCreateKeyPair;
        private System.Windows.Forms.ToolStripMenuItem mnuKeysImportKey;
        private System.Windows.Forms.ToolStripMenuItem mnuKeysExportKey;
        private System.Windows.Forms.ToolStripMenuItem mnuKeysDeleteKey;
        private System.Windows.Forms.ToolStripMenuItem mnuKeysChangePrivateKeyPassword;
        private System.Windows.Forms.ToolStripMenuItem mnuTools;
        private System.Windows.Forms.ToolStripMenuItem mnuToolsApplicationSettings;
        private System.Windows.Forms.Label lblKeyStore;
        public System.Windows.Forms.TextBox txtKeyStore;
        private System.Windows.Forms.Label lblKeyStorePassword;
        public System.Windows.Forms.TextBox txtKeyStorePassword;
        private System.Windows.Forms.Label lblUserId;
        public System.Windows.Forms.TextBox txtUserId;
        private System.Windows.Forms.Label lblKeyID;
        public System.Windows.Forms.TextBox txtKeyID;
        private System.Windows.Forms.Label lblPassword;
        public System.Windows.Forms.TextBox txtPassword;
        private System.Windows.Forms.Label lblNewPrivateKeyPassword;
        public System.Windows.Forms.TextBox txtNewPrivateKeyPassword;
        private System.Windows.Forms.Label lblExpirationDate;
        public System.Windows.Forms.TextBox txtExpirationDate;
        private System.Windows.Forms.Label lblKeyType;
        public System.Windows.Forms.ComboBox cboKeyType;
        private System.Windows.Forms.Label lblKeySize;
        public System.Windows.Forms.ComboBox cboKeySize;
        private System.Windows.Forms.Label lblCompression;
        public System.Windows.Forms.CheckedListBox chklistCompression;
        private System.Windows.Forms.Label lblHash;
        public System.Windows.Forms.CheckedListBox chklistHash;
        private System.Windows.Forms.Label lblCypher;
        public System.Windows.Forms.CheckedListBox chklistCypher;
        public System.Windows.Forms.CheckBox chkAsciiArmored;
        public System.Windows.Forms.CheckBox chkPublicKey;
        public System.Windows.Forms.CheckBox chkPrivateKey;
        private System.Windows.Forms.Label lblResultMessages;
        public System.Windows.Forms.TextBox txtResultMessages;
        private System.Windows.Forms.OpenFileDialog openFileDialog1;
        private System.Windows.Forms.SaveFileDialog saveFileDialog1;
    }
}
