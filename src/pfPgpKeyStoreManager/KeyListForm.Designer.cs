namespace pfPgpKeyStoreManager
{
    partial class KeyListForm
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
            this.lblListLabel = new System.Windows.Forms.Label();
            this.listviewKeys = new System.Windows.Forms.ListView();
            this.colUserId = new System.Windows.Forms.ColumnHeader();
            this.colAlgorithm = new System.Windows.Forms.ColumnHeader();
            this.colKeySize = new System.Windows.Forms.ColumnHeader();
            this.colExpirationDate = new System.Windows.Forms.ColumnHeader();
            this.colKeyType = new System.Windows.Forms.ColumnHeader();
            this.colKeyId = new System.Windows.Forms.ColumnHeader();
            this.cmdOK = new System.Windows.Forms.Button();
            this.cmdCancel = new System.Windows.Forms.Button();
            this.cmdNewUserId = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // lblListLabel
            // 
            this.lblListLabel.AutoSize = true;
            this.lblListLabel.Location = new System.Drawing.Point(12, 9);
            this.lblListLabel.Name = "lblListLabel";
            this.lblListLabel.Size = new System.Drawing.Size(50, 13);
            this.lblListLabel.TabIndex = 0;
            this.lblListLabel.Text = "Key List:";
            // 
            // listviewKeys
            // 
            this.listviewKeys.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.colUserId,
            this.colAlgorithm,
            this.colKeySize,
            this.colExpirationDate,
            this.colKeyType,
            this.colKeyId});
            this.listviewKeys.FullRowSelect = true;
            this.listviewKeys.HideSelection = false;
            this.listviewKeys.Location = new System.Drawing.Point(12, 30);
            this.listviewKeys.MultiSelect = false;
            this.listviewKeys.Name = "listviewKeys";
            this.listviewKeys.Size = new System.Drawing.Size(676, 300);
            this.listviewKeys.TabIndex = 1;
            this.listviewKeys.UseCompatibleStateImageBehavior = false;
            this.listviewKeys.View = System.Windows.Forms.View.Details;
            // 
            // colUserId
            // 
            this.colUserId.Text = "User Id";
            this.colUserId.Width = 200;
            // 
            // colAlgorithm
            // 
            this.colAlgorithm.Text = "Algorithm";
            this.colAlgorithm.Width = 70;
            // 
            // colKeySize
            // 
            this.colKeySize.Text = "Key Size";
            this.colKeySize.Width = 60;
            // 
            // colExpirationDate
            // 
            this.colExpirationDate.Text = "Expiration Date";
            this.colExpirationDate.Width = 130;
            // 
            // colKeyType
            // 
            this.colKeyType.Text = "Keys";
            this.colKeyType.Width = 70;
            // 
            // colKeyId
            // 
            this.colKeyId.Text = "Key Id";
            this.colKeyId.Width = 140;
            // 
            // cmdOK
            // 
            this.cmdOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.cmdOK.Location = new System.Drawing.Point(532, 340);
            this.cmdOK.Name = "cmdOK";
            this.cmdOK.Size = new System.Drawing.Size(75, 25);
            this.cmdOK.TabIndex = 3;
            this.cmdOK.Text = "OK";
            this.cmdOK.UseVisualStyleBackColor = true;
            // 
            // cmdCancel
            // 
            this.cmdCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.cmdCancel.Location = new System.Drawing.Point(613, 340);
            this.cmdCancel.Name = "cmdCancel";
            this.cmdCancel.Size = new System.Drawing.Size(75, 25);
            this.cmdCancel.TabIndex = 4;
            this.cmdCancel.Text = "Cancel";
            this.cmdCancel.UseVisualStyleBackColor = true;
            // 
            // cmdNewUserId
            // 
            this.cmdNewUserId.Location = new System.Drawing.Point(12, 340);
            this.cmdNewUserId.Name = "cmdNewUserId";
            this.cmdNewUserId.Size = new System.Drawing.Size(110, 25);
            this.cmdNewUserId.TabIndex = 2;
            this.cmdNewUserId.Text = "New User Id...";
            this.cmdNewUserId.UseVisualStyleBackColor = true;
            this.cmdNewUserId.Click += new System.EventHandler(this.cmdNewUserId_Click);
            // 
            // KeyListForm
            // 
            this.AcceptButton = this.cmdOK;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.cmdCancel;
            this.ClientSize = new System.Drawing.Size(700, 377);
            this.Controls.Add(this.cmdNewUserId);
            this.Controls.Add(this.cmdCancel);
            this.Controls.Add(this.cmdOK);
            this.Controls.Add(this.listviewKeys);
            this.Controls.Add(this.lblListLabel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "KeyListForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "KeyListForm";
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        public System.Windows.Forms.Label lblListLabel;
        public System.Windows.Forms.ListView listviewKeys;
        private System.Windows.Forms.ColumnHeader colUserId;
        private System.Windows.Forms.ColumnHeader colAlgorithm;
        private System.Windows.Forms.ColumnHeader colKeySize;
        private System.Windows.Forms.ColumnHeader colExpirationDate;
        private System.Windows.Forms.ColumnHeader colKeyType;
        private System.Windows.Forms.ColumnHeader colKeyId;
        private System.Windows.Forms.Button cmdOK;
        private System.Windows.Forms.Button cmdCancel;
        private System.Windows.Forms.Button cmdNewUserId;
    }
}
