using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Printing;

namespace PFPrinterObjects
{
    public static class Extensions
    {
        /// <summary>
        /// Draws only ImbeddedImage items, at their pixel size, placed by upperleft from page size
        /// and margins; other items are skipped, and list order is drawing order.
        /// </summary>
        public static void DrawImbeddedImage<T>(this IEnumerable<T> list, Graphics g,
                int pagewidth, int pageheight, Margins margins)
        {
            foreach (T l in list)
            {
                if (l is DGVPrinter.ImbeddedImage)
                {
                    DGVPrinter.ImbeddedImage EachInst = (DGVPrinter.ImbeddedImage)Convert.ChangeType(l, typeof(DGVPrinter.ImbeddedImage));
                        g.DrawImage(EachInst.theImage,
                            new Rectangle(
                            EachInst.upperleft(pagewidth, pageheight, margins),
                            new Size(
                                EachInst.theImage.Width, EachInst.theImage.Height)));
                }
            }
        }
    }
}
