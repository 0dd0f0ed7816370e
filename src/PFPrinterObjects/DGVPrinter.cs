/*
 * Prints or previews a grid by hooking two handlers onto printDocument and letting it drive the
 * pages. Attach stores the grid and hooks BeginPrint and PrintPage. BeginPrint clears the layout,
 * so the first PrintPage calls Paginate, which fixes column widths, row heights and each page's
 * rows in shared fields. Each later PrintPage reuses that layout, draws page _page, advances it
 * and asks for more pages until the list runs out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Printing;

namespace PFPrinterObjects
{
    /// <summary>
    /// Lays a DataGridView out on the pages of printDocument: title, subtitle, column headers and every
    /// visible row, over as many pages as the rows need, then the footer and page numbers. The visible
    /// columns are scaled to fill the width between the margins. Each header cell (row -1) and each cell
    /// is first offered to OwnerDraw; a handler that sets Handled draws it itself.
    /// </summary>
    public class DGVPrinter
    {
        #region Types
        public enum ColumnWidthSetting
        {
            Porportional
        }

        /// <summary>
        /// An image drawn on every page, at its pixel size, centred between the margins, beneath the grid.
        /// </summary>
        public class ImbeddedImage
        {
            public Image theImage;

            /// <summary>
            /// Centres the image inside the margins; e.g. page width 850, left and right margins
            /// 100 and an image 250 wide give x = 100 + (850 - 200 - 250) / 2 = 300.
            /// </summary>
            public Point upperleft(int pageWidth, int pageHeight, Margins margins)
            {
                return new Point(margins.Left + (pageWidth - margins.Left - margins.Right - theImage.Width) / 2,
                    margins.Top + (pageHeight - margins.Top - margins.Bottom - theImage.Height) / 2);
            }
        }
        #endregion

        #region Fields and properties
        public PrintDocument printDocument = new PrintDocument();
        public List<ImbeddedImage> ImbeddedImageList = new List<ImbeddedImage>();
        public event EventHandler<DGVCellDrawingEventArgs> OwnerDraw;

        public string Title { get; set; }
        public string SubTitle { get; set; }
        public StringFormatFlags SubTitleFormatFlags { get; set; }
        public bool PageNumbers { get; set; }
        public bool ShowTotalPageNumber { get; set; }
        public bool PageNumberInHeader { get; set; }
        public ColumnWidthSetting ColumnWidth { get; set; }
        public StringAlignment HeaderCellAlignment { get; set; }
        public string Footer { get; set; }
        public float FooterSpacing { get; set; }

        private DataGridView _dgv;
        /// <summary>
        /// _columns holds the visible columns in display order and _widths their printed widths at
        /// the same positions; Paginate sets both.
        /// </summary>
        private List<DataGridViewColumn> _columns;
        private float[] _widths;
        /// <summary>
        /// Indexed by the grid row Index, so hidden rows and the new row keep height 0.
        /// </summary>
        private float[] _rowHeights;
        private float _headerHeight;
        /// <summary>
        /// Each inner list holds the grid row indexes printed on one page; null until the first
        /// page of a print run is laid out. _page is the zero-based page to draw next.
        /// </summary>
        private List<List<int>> _pages;
        private int _page;
        #endregion

        #region Print and preview
        public void PrintDataGridView(DataGridView dgv)
        {
            if (ShowPrintDialog())
            {
                PrintNoDisplay(dgv);
            }
        }

        public void PrintNoDisplay(DataGridView dgv)
        {
            Attach(dgv);
            printDocument.Print();
        }

        public void PrintPreviewDataGridView(DataGridView dgv)
        {
            if (ShowPrintDialog())
            {
                PrintPreviewNoDisplay(dgv);
            }
        }

        public void PrintPreviewNoDisplay(DataGridView dgv)
        {
            Attach(dgv);
            using (PrintPreviewDialog dlg = new PrintPreviewDialog())
            {
                dlg.Document = printDocument;
                dlg.ShowDialog();
            }
        }

        private bool ShowPrintDialog()
        {
            using (PrintDialog dlg = new PrintDialog())
            {
                dlg.Document = printDocument;
                dlg.UseEXDialog = true;
                return dlg.ShowDialog() == DialogResult.OK;
            }
        }

        private void Attach(DataGridView dgv)
        {
            _dgv = dgv;
            // Removing before adding keeps one subscription per handler however many times Attach
            // runs.
            printDocument.BeginPrint -= OnBeginPrint;
            printDocument.BeginPrint += OnBeginPrint;
            printDocument.PrintPage -= OnPrintPage;
            printDocument.PrintPage += OnPrintPage;
        }

        private void OnBeginPrint(object sender, PrintEventArgs e)
        {
            // Clearing the layout makes every print run, such as a preview followed by a print,
            // paginate again against the current grid and printer Graphics.
            _pages = null;
            _page = 0;
        }
        #endregion

        #region Layout and drawing
        private void OnPrintPage(object sender, PrintPageEventArgs e)
        {
            Graphics g = e.Graphics;
            Rectangle m = e.MarginBounds;
            Font font = _dgv.DefaultCellStyle.Font ?? _dgv.Font;
            using (Font titleFont = new Font(font.FontFamily, font.Size * 2, FontStyle.Bold), subFont = new Font(font.FontFamily, font.Size * 1.25f))
            {
                using (StringFormat centre = new StringFormat { Alignment = StringAlignment.Center },
                    sub = new StringFormat(SubTitleFormatFlags) { Alignment = StringAlignment.Center },
                    right = new StringFormat { Alignment = StringAlignment.Far })
                {
                    // The text "Page" stands in for the page number line when measuring its
                    // height; without page numbers that line takes no space.
                    float numH = PageNumbers ? TextHeight(g, "Page", font, m.Width, right) : 0;
                    float titleH = TextHeight(g, Title, titleFont, m.Width, centre);
                    float subH = TextHeight(g, SubTitle, subFont, m.Width, sub);
                    float footH = TextHeight(g, Footer, font, m.Width, centre);
                    // Space above the grid is the title, subtitle and, if shown there, the page
                    // number; below it are the spacing, the footer and otherwise the page number.
                    float top = titleH + subH + (PageNumberInHeader ? numH : 0);
                    float bottom = FooterSpacing + footH + (PageNumberInHeader ? 0 : numH);
                    if (_pages == null)
                    {
                        // Layout happens on the first page only, with the row space left between
                        // the header and footer blocks.
                        Paginate(g, m, m.Height - top - bottom);
                    }

                    Rectangle b = e.PageBounds;
                    // The Margins are rebuilt as distances from the page edges, e.g. right margin
                    // = page right minus margin-bounds right.
                    ImbeddedImageList.DrawImbeddedImage(g, b.Width, b.Height, new Margins(m.Left, b.Right - m.Right, m.Top, b.Bottom - m.Bottom));
                    string number = ShowTotalPageNumber ? string.Format("Page {0} of {1}", _page + 1, _pages.Count)
                                                        : string.Format("Page {0}", _page + 1);
                    float y = m.Top;
                    if (PageNumbers && PageNumberInHeader)
                    {
                        g.DrawString(number, font, Brushes.Black, new RectangleF(m.Left, y, m.Width, numH), right);
                    }
                    y += PageNumberInHeader ? numH : 0;
                    DrawText(g, Title, titleFont, m.Left, ref y, m.Width, titleH, centre);
                    DrawText(g, SubTitle, subFont, m.Left, ref y, m.Width, subH, sub);

                    DataGridViewCellStyle headerStyle = _dgv.ColumnHeadersDefaultCellStyle;
                    float x = m.Left;
                    for (int c = 0; c < _columns.Count; x += _widths[c], c++)
                    {
                        // Row -1 marks a header cell for OwnerDraw handlers; the column passed is
                        // the grid column Index, not its printed position.
                        DrawCell(g, new RectangleF(x, y, _widths[c], _headerHeight), headerStyle, -1, _columns[c].Index,
                            _columns[c].HeaderText, HeaderCellAlignment);
                    }
                    y += _headerHeight;

                    foreach (int r in _pages[_page])
                    {
                        x = m.Left;
                        for (int c = 0; c < _columns.Count; x += _widths[c], c++)
                        {
                            DataGridViewCell cell = _dgv.Rows[r].Cells[_columns[c].Index];
                            DataGridViewCellStyle style = cell.InheritedStyle;
                            DrawCell(g, new RectangleF(x, y, _widths[c], _rowHeights[r]), style, r, _columns[c].Index,
                                Convert.ToString(cell.FormattedValue), Alignment(style));
                        }
                        y += _rowHeights[r];
                    }

                    // The footer is placed upward from the bottom margin, with the page number
                    // below it when that is not in the header; FooterSpacing only reduces the row
                    // space.
                    y = m.Bottom - footH - (PageNumberInHeader ? 0 : numH);
                    DrawText(g, Footer, font, m.Left, ref y, m.Width, footH, centre);
                    if (PageNumbers && !PageNumberInHeader)
                    {
                        g.DrawString(number, font, Brushes.Black, new RectangleF(m.Left, y, m.Width, numH), right);
                    }
                }
            }
            _page++;
            e.HasMorePages = _page < _pages.Count;
        }

        /// <summary>
        /// Works out the column widths, the height of each row and which rows go on each page.
        /// </summary>
        private void Paginate(Graphics g, Rectangle m, float rowSpace)
        {
            // Hidden columns are dropped and the rest ordered as the user sees them.
            _columns = _dgv.Columns.Cast<DataGridViewColumn>().Where(c => c.Visible).OrderBy(c => c.DisplayIndex).ToList();
            float total = _columns.Sum(c => (float)c.Width);
            // Widths are scaled to fill the margin width; e.g. columns of 100 and 300 on an
            // 800-wide area print 200 and 600 wide.
            _widths = _columns.Select(c => c.Width * m.Width / total).ToArray();
            DataGridViewCellStyle headerStyle = _dgv.ColumnHeadersDefaultCellStyle;
            // The header row is as tall as its tallest cell; DefaultIfEmpty(0) keeps Max from
            // throwing when no column is visible.
            _headerHeight = _columns.Select((c, i) => CellHeight(g, c.HeaderText, headerStyle, _widths[i])).DefaultIfEmpty(0).Max();
            // Every page repeats the header, so its height comes off the row space.
            rowSpace -= _headerHeight;

            _rowHeights = new float[_dgv.Rows.Count];
            _pages = new List<List<int>> { new List<int>() };
            float used = 0;
            foreach (DataGridViewRow row in _dgv.Rows)
            {
                // The new-row placeholder and hidden rows are not printed and take no space.
                if (row.IsNewRow || !row.Visible)
                {
                    continue;
                }
                _rowHeights[row.Index] = _columns.Select((c, i) => CellHeight(g, Convert.ToString(row.Cells[c.Index].FormattedValue),
                    row.Cells[c.Index].InheritedStyle, _widths[i])).DefaultIfEmpty(0).Max();
                // A new page starts when the row would overflow the space, unless the current page
                // is still empty, so a row taller than a page prints alone. E.g. with 500 of space
                // and rows of 200, rows 0 and 1 use 400, and row 2 would make 600, so it opens
                // page 2.
                if (used + _rowHeights[row.Index] > rowSpace && _pages[_pages.Count - 1].Count > 0)
                {
                    _pages.Add(new List<int>());
                    used = 0;
                }
                _pages[_pages.Count - 1].Add(row.Index);
                used += _rowHeights[row.Index];
            }
        }

        private void DrawCell(Graphics g, RectangleF bounds, DataGridViewCellStyle style, int row, int column,
            string text, StringAlignment alignment)
        {
            DGVCellDrawingEventArgs args = new DGVCellDrawingEventArgs(g, bounds, style, row, column);
            // A handler that sets Handled takes over the whole cell: background, text and border.
            OwnerDraw?.Invoke(this, args);
            if (args.Handled)
            {
                return;
            }
            using (Brush back = new SolidBrush(style.BackColor.IsEmpty ? Color.White : style.BackColor))
            {
                g.FillRectangle(back, bounds);
            }
            using (Brush fore = new SolidBrush(style.ForeColor.IsEmpty ? Color.Black : style.ForeColor))
            {
                using (StringFormat format = new StringFormat { Alignment = alignment, LineAlignment = StringAlignment.Center })
                {
                    g.DrawString(text, style.Font ?? _dgv.Font, fore, bounds, format);
                }
            }
            g.DrawRectangle(Pens.Black, bounds.X, bounds.Y, bounds.Width, bounds.Height);
        }

        private void DrawText(Graphics g, string text, Font font, float x, ref float y, float width, float height, StringFormat format)
        {
            if (height > 0)
            {
                g.DrawString(text, font, Brushes.Black, new RectangleF(x, y, width, height), format);
            }
            y += height;
        }

        private float TextHeight(Graphics g, string text, Font font, float width, StringFormat format)
        {
            // Null or empty text measures 0, so an unset title, subtitle or footer takes no space
            // and DrawText draws nothing for it.
            return string.IsNullOrEmpty(text) ? 0 : g.MeasureString(text, font, (int)width, format).Height;
        }

        private float CellHeight(Graphics g, string text, DataGridViewCellStyle style, float width)
        {
            Font font = style.Font ?? _dgv.Font;
            // A cell is at least one font line tall, or as tall as its text wrapped to the column
            // width, plus 4 for padding; e.g. two lines at 13 each give about 30.
            return Math.Max(font.GetHeight(g), TextHeight(g, text, font, width, null)) + 4;
        }

        private static StringAlignment Alignment(DataGridViewCellStyle style)
        {
            string a = style.Alignment.ToString();
            // Maps the cell alignment by the ending of its name, e.g. MiddleCenter to Center and
            // TopRight to Far; anything else, including NotSet, prints at Near.
            return a.EndsWith("Center") ? StringAlignment.Center : a.EndsWith("Right") ? StringAlignment.Far : StringAlignment.Near;
        }
        #endregion
    }
}
