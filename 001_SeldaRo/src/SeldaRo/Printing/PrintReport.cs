using System.Collections.Generic;
using System.Drawing;

namespace SeldaRo.Printing
{
    /// <summary>
    /// The lines of a report printout, starting with its centred title.
    /// </summary>
    public class PrintReport
    {
        public List<PrintLine> printLines = new List<PrintLine>();
        private readonly Font font = new Font("Courier New", 9.5f);
        private readonly int lineSize;

        public PrintReport(string title, int lineSize)
        {
            this.lineSize = lineSize;
            AddLine(title, LineAlign.Center);
        }

        public void AddLine(string text, LineAlign align)
        {
            printLines.Add(new PrintLine(font, text, align, lineSize));
        }

        public void AddFilledLine(char c)
        {
            AddLine(new string(c, lineSize), LineAlign.Left);
        }

        /// <summary>
        /// Start on the left and end on the right of one line, padded as returnJoinedStartEnd does.
        /// </summary>
        public void AddLineStartEnd(string start, string end, LineAlign align)
        {
            AddLine(start + PrintingManager.FillToSizeFromLeft(end, lineSize - start.Length), align);
        }
    }
}
