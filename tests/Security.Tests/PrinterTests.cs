/*
 * Tests the grid printer by putting in a PrintDocument subclass that renders pages onto bitmaps
 * instead of sending them to a printer. The tests check page counts, the order of owner-draw
 * events for headers and cells, and where ink appears on the pages. Each printing test sets the
 * printer's printDocument to that subclass and hooks OwnerDraw to record every drawn cell, where
 * row -1 marks a header. Two tests go through modal dialogs, which a WinForms timer closes once a
 * condition holds. The collection attribute keeps these tests from running in parallel with the
 * other tests in the WinForms collection.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Linq;
using System.Windows.Forms;
using PFPrinterObjects;
using Xunit;

namespace Security.Tests
{
    [Collection("WinForms")]
    public class PrinterTests
    {
        // Stands in for a printer, which can't be had here: Mono reads no page setting, and starts no
        // PreviewPrintController, without an installed CUPS printer. Print() lays the pages out on
        // Letter-size bitmaps (100 dots an inch, one-inch margins), then ends the print job.
        private class Paper : PrintDocument
        {
            /// <summary>
            /// One white bitmap per page, in page order.
            /// </summary>
            public List<Bitmap> Pages = new List<Bitmap>();

            protected override void OnBeginPrint(PrintEventArgs e)
            {
                base.OnBeginPrint(e);
                PrintPageEventArgs page;
                do
                {
                    // 850 by 1100 dots is 8.5 by 11 inches, and the margin rectangle below is 650
                    // by 900 because 850 - 2 × 100 = 650 and 1100 - 2 × 100 = 900.
                    Pages.Add(new Bitmap(850, 1100));
                    using (Graphics g = Graphics.FromImage(Pages[Pages.Count - 1]))
                    {
                        g.Clear(Color.White);
                        // No page settings are passed, so the printer works only from the two
                        // rectangles.
                        page = new PrintPageEventArgs(g, new Rectangle(100, 100, 650, 900), new Rectangle(0, 0, 850, 1100), null);
                        OnPrintPage(page);
                    }
                } while (page.HasMorePages && Pages.Count < 100);
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Builds a two-column grid whose row i holds "name i" and i.
        /// </summary>
        private static DataGridView Grid(int rows)
        {
            DataGridView dgv = new DataGridView();
            dgv.Columns.Add("Name", "Name");
            dgv.Columns.Add("Value", "Value");
            for (int i = 0; i < rows; i++)
                dgv.Rows.Add("name " + i, i.ToString());
            return dgv;
        }

        private static List<DGVCellDrawingEventArgs> Print(PFDataGridViewPrinter p, Paper paper)
        {
            List<DGVCellDrawingEventArgs> drawn = new List<DGVCellDrawingEventArgs>();
            // This must be set before Print is called, so the pages go to the bitmaps.
            p.Printer.printDocument = paper;
            p.Printer.OwnerDraw += (s, e) => drawn.Add(e);
            // Passing false keeps the print dialog closed, unlike the parameterless call in the
            // last test.
            p.Print(false);
            return drawn;
        }

        /// <summary>
        /// Returns true when any pixel in the rows from top to bottom minus one has a red channel
        /// below 128. Red and white both have a red channel of 255, so only dark drawing counts as
        /// ink.
        /// </summary>
        private static bool Ink(Bitmap page, int top, int bottom)
        {
            for (int y = top; y < bottom; y++)
                for (int x = 0; x < page.Width; x++)
                    if (page.GetPixel(x, y).R < 128)
                        return true;
            return false;
        }

        [Fact]
        public void Print_WithoutAGrid_ThrowsAndLeavesThePrinterUntouched()
        {
            PFDataGridViewPrinter p = new PFDataGridViewPrinter();
            // The whole message is compared, and a second call must throw the same message.
            Exception ex = Assert.Throws<Exception>(() => p.Print(false));
            Assert.Equal("No grid is attached to this DataGridViewPrinter. You must set the Grid property to a valid instance of the DataGridView class.", ex.Message);
            Assert.Equal(ex.Message, Assert.Throws<Exception>(() => p.Print(false)).Message);
            // Title is still null, so the call failed before anything was set on the printer.
            Assert.Null(p.Printer.Title);
        }

        /// <summary>
        /// Three rows fit on one page, while 150 rows need four.
        /// </summary>
        [Theory]
        [InlineData(3, 1)]
        [InlineData(150, 4)]
        public void Print_DrawsTitleHeadersAndEveryCell_OverAsManyPagesAsTheRowsNeed(int rows, int pages)
        {
            Paper paper = new Paper();
            List<DGVCellDrawingEventArgs> drawn = Print(new PFDataGridViewPrinter(Grid(rows)), paper);

            Assert.Equal(pages, paper.Pages.Count);
            List<DGVCellDrawingEventArgs> headers = drawn.Where(e => e.row == -1).ToList();
            // Headers are drawn once per page, column 0 then column 1; with 4 pages the expected
            // list is 0,1,0,1,0,1,0,1.
            Assert.Equal(Enumerable.Repeat(new[] { 0, 1 }, pages).SelectMany(c => c), headers.Select(e => e.column));
            // Cells come in row order, column 0 then column 1, each exactly once. Numbering them
            // row × 2 + column gives 0 to 5 for 3 rows.
            Assert.Equal(Enumerable.Range(0, rows * 2), drawn.Where(e => e.row >= 0).Select(e => e.row * 2 + e.column));
            // The title and subtitle stand between the top margin and the headers; the footer and page number below the rows.
            Assert.True(headers[0].DrawingBounds.Top > 140 && Ink(paper.Pages[0], 100, (int)headers[0].DrawingBounds.Top));
            // The search starts two dots below the bottom of the last cell, so the cell's own edge
            // is not counted, and it stops at 1000, the bottom margin.
            Assert.True(Ink(paper.Pages[pages - 1], (int)drawn.Last().DrawingBounds.Bottom + 2, 1000));
        }

        [Fact]
        public void Print_SettingsSetOnTheReportReachThePrinter()
        {
            PFDataGridViewPrinter p = new PFDataGridViewPrinter(Grid(2));
            p.Title = "";
            p.SubTitle = "";
            p.PageNumbers = false;
            p.Footer = "";
            Paper paper = new Paper();
            List<DGVCellDrawingEventArgs> drawn = Print(p, paper);

            // With no title, subtitle, footer or page number, only the grid is on the page, from the top margin.
            Assert.Equal(100f, drawn[0].DrawingBounds.Top);
            // Searching down to the page edge at 1100 also shows that the bottom margin is blank.
            Assert.False(Ink(paper.Pages[0], (int)drawn.Last().DrawingBounds.Bottom + 2, 1100));
        }

        [Fact]
        public void Print_DrawsAnImbeddedImageCentredBetweenTheMargins()
        {
            PFDataGridViewPrinter p = new PFDataGridViewPrinter(Grid(1));
            Bitmap red = new Bitmap(40, 40);
            using (Graphics g = Graphics.FromImage(red))
                g.Clear(Color.Red);
            p.Printer.ImbeddedImageList.Add(new DGVPrinter.ImbeddedImage { theImage = red });
            Paper paper = new Paper();
            Print(p, paper);
            // (425, 550) is the centre of the page, which is also the centre between the equal
            // margins, so the 40-dot image covers it. A point 50 dots higher lies outside the
            // image and stays white.
            Assert.Equal(Color.Red.ToArgb(), paper.Pages[0].GetPixel(425, 550).ToArgb());
            Assert.Equal(Color.White.ToArgb(), paper.Pages[0].GetPixel(425, 500).ToArgb());
        }

        // Answers the modal dialog that a path opens: closes every open form once ready() holds.
        private static void CloseDialogsWhen(Func<bool> ready)
        {
            // A WinForms timer ticks on the UI thread inside the message loop that the modal
            // dialog runs, so it can close forms while the dialog blocks the test.
            Timer timer = new Timer { Interval = 200 };
            int ticks = 0;
            timer.Tick += (s, e) =>
            {
                // The timer waits for ready() for at most 50 ticks, about ten seconds at 200 ms
                // each, and then closes the forms anyway.
                if (!ready() && ++ticks < 50)
                    return;
                timer.Stop();
                // The list is copied first, because closing a form removes it from OpenForms.
                foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
                    f.Close();
            };
            timer.Start();
        }

        [Fact]
        public void PrintPreview_LaysThePagesOutInAPreviewDialog()
        {
            PFDataGridViewPrinter p = new PFDataGridViewPrinter(Grid(3));
            p.Printer.printDocument = new Paper();
            List<DGVCellDrawingEventArgs> drawn = new List<DGVCellDrawingEventArgs>();
            p.Printer.OwnerDraw += (s, e) => drawn.Add(e);
            // The preview dialog is closed once the preview has drawn anything.
            CloseDialogsWhen(() => drawn.Count > 0);
            p.PrintPreview(false);
            // Three rows of two cells plus the two headers make 8 draw events.
            Assert.Equal(8, drawn.Count);
        }

        [Fact]
        public void Print_WithThePrintDialogCancelled_PrintsNothing()
        {
            PFDataGridViewPrinter p = new PFDataGridViewPrinter(Grid(3));
            Paper paper = new Paper();
            p.Printer.printDocument = paper;
            // The dialog is closed at the first tick, which cancels printing, so no page is laid
            // out.
            CloseDialogsWhen(() => true);
            p.Print();
            Assert.Empty(paper.Pages);
        }
    }
}
