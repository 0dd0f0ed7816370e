/*
 * Wraps a DGVPrinter and holds report options that stay in this wrapper until print time. Callers
 * set the Grid and the options through properties, then call Print or PrintPreview. Both run
 * InitializePrinter first, which stops when no grid is attached and copies the ten stored options
 * onto the printer, so any of those options set directly on Printer are overwritten.
 * ShowPageSettingsDialog instead edits the default page settings of the printer's print document,
 * so those are kept on that document rather than in the wrapper.
 */
using System;
using System.Text;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Printing;

namespace PFPrinterObjects
{
    public class PFDataGridViewPrinter
    {
        private DataGridView _dgv;
        /// <summary>
        /// Reused buffer for exception text; it is cleared before each use.
        /// </summary>
        StringBuilder _msg = new StringBuilder();
        /// <summary>
        /// Created together with the wrapper, so Printer is non-null unless a caller assigns null.
        /// </summary>
        DGVPrinter _printer = new DGVPrinter();
        string _title = "DataGridView Report";
        string _subTitle = "Output from the grid";
        StringFormatFlags _subTitleFormatFlags = StringFormatFlags.LineLimit | StringFormatFlags.NoClip;
        bool _pageNumbers = true;
        bool _showTotalPageNumber = true;

        bool _pageNumberInHeader = false;
        DGVPrinter.ColumnWidthSetting _columnWidth = DGVPrinter.ColumnWidthSetting.Porportional;
        /// <summary>
        /// Not initialized, so it holds StringAlignment.Near, the enum's zero value, until it is
        /// set.
        /// </summary>
        StringAlignment _headerCellAlignment;
        string _footer = "DataGridView Printer";
        float _footerSpacing = 15;

        public PFDataGridViewPrinter()
        {
        }

        public PFDataGridViewPrinter(DataGridView dgv)
        {
            _dgv = dgv;
        }

        /// <summary>
        /// Assigning a new printer drops page settings chosen through ShowPageSettingsDialog,
        /// because those live on the old printer's document.
        /// </summary>
        public DGVPrinter Printer
        {
            get { return _printer; }
            set { _printer = value; }
        }

        public DataGridView Grid
        {
            get { return _dgv; }
            set { _dgv = value; }
        }

        public string Title
        {
            get { return _title; }
            set { _title = value; }
        }

        public string SubTitle
        {
            get { return _subTitle; }
            set { _subTitle = value; }
        }

        public StringFormatFlags SubTitleFormatFlags
        {
            get { return _subTitleFormatFlags; }
            set { _subTitleFormatFlags = value; }
        }

        public bool PageNumbers
        {
            get { return _pageNumbers; }
            set { _pageNumbers = value; }
        }

        public bool ShowTotalPageNumber
        {
            get { return _showTotalPageNumber; }
            set { _showTotalPageNumber = value; }
        }

        public bool PageNumberInHeader
        {
            get { return _pageNumberInHeader; }
            set { _pageNumberInHeader = value; }
        }

        public DGVPrinter.ColumnWidthSetting ColumnWidth
        {
            get { return _columnWidth; }
            set { _columnWidth = value; }
        }

        public StringAlignment HeaderCellAlignment
        {
            get { return _headerCellAlignment; }
            set { _headerCellAlignment = value; }
        }

        public string Footer
        {
            get { return _footer; }
            set { _footer = value; }
        }

        public float FooterSpacing
        {
            get { return _footerSpacing; }
            set { _footerSpacing = value; }
        }

        public void ShowPageSettingsDialog()
        {
            PageSetupDialog dlg = new PageSetupDialog();
            dlg.Document = _printer.printDocument;
            dlg.Document.DocumentName = "DataGridView Output";
            // The dialog starts from the document's current default page settings.
            dlg.PageSettings = _printer.printDocument.DefaultPageSettings;

            if (dlg.ShowDialog() == DialogResult.OK)
            {
                // Only an OK result writes the edited settings back as the document's defaults.
                _printer.printDocument.DefaultPageSettings = dlg.PageSettings;
            }
        }

        /// <summary>
        /// Defaults to the path that calls PrintDataGridView.
        /// </summary>
        public void Print()
        {
            Print(true);
        }

        public void Print(bool showPrinterSelectDialog)
        {
            // This has to run first, so the grid check and the option copy happen before
            // DGVPrinter receives the grid.
            InitializePrinter();

            if (showPrinterSelectDialog)
            {
                _printer.PrintDataGridView(Grid);
            }
            else
            {
                _printer.PrintNoDisplay(Grid);
            }
        }

        public void PrintPreview()
        {
            PrintPreview(true);
        }

        public void PrintPreview(bool showPrinterSelectDialog)
        {
            // Same order as in Print: validate and copy the options, then preview.
            InitializePrinter();

            if (showPrinterSelectDialog)
            {
                _printer.PrintPreviewDataGridView(Grid);
            }
            else
            {
                _printer.PrintPreviewNoDisplay(Grid);
            }
        }

        private void InitializePrinter()
        {
            // A missing grid raises a plain Exception here, so null is never passed on to
            // DGVPrinter.
            if (_dgv == null)
            {
                // Setting Length to zero clears the text left from an earlier failed call.
                _msg.Length = 0;
                _msg.Append("No grid is attached to this DataGridViewPrinter.");
                _msg.Append(" You must set the Grid property to a valid instance of the DataGridView class.");
                throw new Exception(_msg.ToString());
            }

            // These copies run on every print or preview, so the wrapper's values always replace
            // whatever is on the printer.
            _printer.Title = _title;
            _printer.SubTitle = _subTitle;
            _printer.SubTitleFormatFlags = _subTitleFormatFlags;
            _printer.PageNumbers = _pageNumbers;
            _printer.ShowTotalPageNumber = _showTotalPageNumber;
            _printer.PageNumberInHeader = _pageNumberInHeader;
            _printer.ColumnWidth = _columnWidth;
            _printer.HeaderCellAlignment = _headerCellAlignment;
            _printer.Footer = _footer;
            _printer.FooterSpacing = _footerSpacing;
        }
    }
}
