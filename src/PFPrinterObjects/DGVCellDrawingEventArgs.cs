/*
 * Carries one grid cell's drawing surface, bounds, style and row and column position to an event
 * handler, along with a Handled flag.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

namespace PFPrinterObjects
{
    public class DGVCellDrawingEventArgs : EventArgs
    {
        public Graphics g;
        public RectangleF DrawingBounds;
        public DataGridViewCellStyle CellStyle;
        public int row, column;
        /// <summary>
        /// Starts false in the constructor; a handler may set it true after drawing the cell
        /// itself.
        /// </summary>
        public bool Handled;

        public DGVCellDrawingEventArgs(Graphics g, RectangleF bounds, DataGridViewCellStyle style, int row, int column)
        {
            this.g = g;
            this.DrawingBounds = bounds;
            this.CellStyle = style;
            this.row = row;
            this.column = column;
            this.Handled = false;
        }
    }

}
