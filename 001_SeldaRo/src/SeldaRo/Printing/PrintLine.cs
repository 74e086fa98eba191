using System.Drawing;

namespace SeldaRo.Printing
{
    public enum LineAlign
    {
        Left,
        Center
    }

    /// <summary>
    /// One line of a printout. The text is aligned within lineSize characters here, because the
    /// callers draw every line at x = 0 in a fixed-width font.
    /// </summary>
    public class PrintLine
    {
        public Font font;
        public string text;

        public PrintLine(Font font, string text, LineAlign align, int lineSize)
        {
            this.font = font;
            this.text = text ?? "";
            // A line as long as lineSize or longer is left as it is.
            if (align == LineAlign.Center && this.text.Length < lineSize)
            {
                this.text = new string(' ', (lineSize - this.text.Length) / 2) + this.text;
            }
        }
    }
}
