/*
 * Draws onto a page's Graphics each item of a sequence that is a DGVPrinter.ImbeddedImage, and
 * skips all other items.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Printing;

namespace PFPrinterObjects
{
    public static class Extensions
    {
        public static void DrawImbeddedImage<T>(this IEnumerable<T> list, Graphics g,
                int pagewidth, int pageheight, Margins margins)
        {
            foreach (T item in list)
            {
                if (item is DGVPrinter.ImbeddedImage)
                {
                    // The item is already known to be an ImbeddedImage, so this conversion only
                    // changes its static type.
                    DGVPrinter.ImbeddedImage image = (DGVPrinter.ImbeddedImage)Convert.ChangeType(item, typeof(DGVPrinter.ImbeddedImage));
                        // Each image goes at the point its upperleft method computes from the page
                        // size and margins, at its own pixel width and height, with no scaling.
                        g.DrawImage(image.theImage,
                            new Rectangle(
                            image.upperleft(pagewidth, pageheight, margins),
                            new Size(
                                image.theImage.Width, image.theImage.Height)));
                }
            }
        }
    }
}
