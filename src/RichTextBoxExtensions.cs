/*
 * Appends text in a chosen colour to a RichTextBox, then resets the selection colour to the box's
 * own ForeColor for later text.
 */
using System.Drawing;
using System.Windows.Forms;

namespace SellerSign
{
    public static class RichTextBoxExtensions
    {
        public static void AppendText(this RichTextBox box, string text, Color color)
        {
            box.SelectionStart = box.TextLength;
            box.SelectionLength = 0;
            box.SelectionColor = color;
            box.AppendText(text);
            box.SelectionColor = box.ForeColor;
        }
    }
}
