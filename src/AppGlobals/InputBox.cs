/*
 * Builds a fixed-size text prompt entirely in code: the constructor lays out a label, a text box
 * and OK and Cancel buttons, and each property reads or writes one of those controls directly.
 * Shown with ShowDialog, either button closes the dialog through its DialogResult, and the
 * returned result tells OK from Cancel while InputText holds the typed line.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace AppGlobals
{
    /// <summary>
    /// A small dialog that asks for one line of text.
    /// </summary>
    public class InputBox : Form
    {
        private Label lblInputText = new Label();
        private TextBox txtInput = new TextBox();
        private Button cmdOK = new Button();
        private Button cmdCancel = new Button();

        public InputBox()
        {
            this.ClientSize = new Size(400, 110);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            // CenterParent takes effect when the dialog is shown modally with an owner.
            this.StartPosition = FormStartPosition.CenterParent;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            // Fixed pixel bounds: label on top, text box under it, buttons along the bottom right,
            // the Cancel button ending at 315 + 75 = 390, leaving a 10-pixel margin.
            lblInputText.SetBounds(10, 10, 380, 20);
            txtInput.SetBounds(10, 35, 380, 20);
            cmdOK.SetBounds(230, 70, 75, 25);
            cmdOK.Text = "OK";
            cmdOK.DialogResult = DialogResult.OK;
            cmdCancel.SetBounds(315, 70, 75, 25);
            cmdCancel.Text = "Cancel";
            cmdCancel.DialogResult = DialogResult.Cancel;
            this.Controls.AddRange(new Control[] { lblInputText, txtInput, cmdOK, cmdCancel });
            // Enter presses OK and Esc presses Cancel, even while the text box has focus.
            this.AcceptButton = cmdOK;
            this.CancelButton = cmdCancel;
        }

        public string InputTextLabel
        {
            get { return lblInputText.Text; }
            set { lblInputText.Text = value; }
        }

        public string Caption
        {
            get { return this.Text; }
            set { this.Text = value; }
        }

        public string OkButtonText
        {
            get { return cmdOK.Text; }
            set { cmdOK.Text = value; }
        }

        /// <summary>
        /// Set it before showing the dialog to prefill the box; read it after ShowDialog returns
        /// OK.
        /// </summary>
        public string InputText
        {
            get { return txtInput.Text; }
            set { txtInput.Text = value; }
        }
    }
}
