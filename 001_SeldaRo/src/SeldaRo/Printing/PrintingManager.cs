/*
 * Prints tickets, sales receipts and shift reports through System.Drawing.Printing, each as a
 * single page. Each print entry method builds a PrintDocument that uses a StandardPrintController,
 * targets the printer name stored earlier, hooks a PrintPage lambda that captures the data to
 * draw, and calls Print, turning any exception into a message box. The setters must run before
 * printing: they supply the two printer names, the on/off flags for tickets and receipts, the
 * field that selects the ticket layout, and the licence flag. While the licence flag is false,
 * every page gets a diagonal line and rotated red text drawn over or under its content. Tickets
 * take one of two routes: a fixed hard-coded layout, or a text template with placeholders,
 * font-size prefixes, line wrapping and a QR marker.
 */
using SeldaRo.DataClasses;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.Linq;

namespace SeldaRo.Printing
{
    /// <summary>
    /// Holds printing configuration between calls; the state is only changed through the Set
    /// methods, so one instance is configured once and then reused for every print.
    /// </summary>
    public class PrintingManager
    {
        /// <summary>
        /// Printer used for receipts and shift reports; tickets use ticketPrinterName instead.
        /// </summary>
        private string printerName;
        /// <summary>
        /// Printer used by both ticket routes, the template one and the fixed-layout one.
        /// </summary>
        private string ticketPrinterName;
        /// <summary>
        /// When false, PrintReceipt returns before it reads anything from the database.
        /// </summary>
        private bool PrintReceipts { get; set; } = true;
        /// <summary>
        /// When false, PrintTicket returns before either ticket route is chosen.
        /// </summary>
        private bool PrintTickets { get; set; } = true;

        /// <summary>
        /// Any non-empty value sends tickets to the fixed-layout route; that route's page handler
        /// draws only when the value equals the literal it compares against, so other non-empty
        /// values produce a page with nothing drawn.
        /// </summary>
        private string ticketMagicField;

        /// <summary>
        /// Starts false, so every page carries the watermark until SetLicence(true) is called.
        /// </summary>
        private bool licenceValid;

        /// <summary>
        /// Does no setup; all configuration comes later through the Set methods.
        /// </summary>
        public PrintingManager()
        {
           
        }

        public void SetPrinterName(string printerName)
        {
            this.printerName = printerName;
        }

        public void SetTicketPrinterName(string ticketPrinterName)
        {
            this.ticketPrinterName = ticketPrinterName;
        }

        /// <summary>
        /// Checks the tickets flag first and the layout field second, so a disabled flag wins even
        /// when the fixed layout is configured.
        /// </summary>
        public void PrintTicket(TicketForPrinting ticket)
        {
            if (!PrintTickets) return;

            if (!string.IsNullOrEmpty(ticketMagicField))
            {
                PrintTicketMagicWay(ticket);
                return;
            }

            // StandardPrintController sends the job without the status dialog that the default
            // controller shows.
            PrintDocument pd = new PrintDocument();
            pd.PrintController = new StandardPrintController();
            pd.PrinterSettings.PrinterName = ticketPrinterName;
            // The lambda captures the ticket because PrintPage handlers only receive sender and
            // event arguments.
            pd.PrintPage += (sender, e) => pd_PrintTicket(sender, e, ticket);
            // Exceptions thrown by the PrintPage handler also surface from Print, so a drawing
            // failure ends in the same message as a missing printer.
            try
            {
                pd.Print();
            } 
            catch(Exception)
            {
                // The Czech message asks whether an existing printer is selected; the job is
                // abandoned and nothing is returned to the caller.
                System.Windows.MessageBox.Show("Došlo k chybě při snaze o tisk. Máte vybránu existující tiskárnu?");
            }
        }

        /// <summary>
        /// Prints the fixed layout on a custom paper size set here rather than taken from the
        /// printer.
        /// </summary>
        private void PrintTicketMagicWay(TicketForPrinting ticket)
        {
            PrintDocument pd = new PrintDocument();
            pd.PrintController = new StandardPrintController();
            pd.PrinterSettings.PrinterName = ticketPrinterName;

            // PaperSize dimensions are in hundredths of an inch, so this page is 2.08 by 3.30
            // inches.
            PaperSize paperSize = new PaperSize("X", 208, 330);
            pd.DefaultPageSettings.PaperSize = paperSize;

            // Margins are also in hundredths of an inch; only the top keeps a gap of 0.12 inch.
            pd.DefaultPageSettings.Margins.Left = 0;
            pd.DefaultPageSettings.Margins.Right = 0;
            pd.DefaultPageSettings.Margins.Top = 12;
            pd.DefaultPageSettings.Margins.Bottom = 0;

            pd.PrintPage += (sender, e) => pd_PrintTicketMagicWay(sender, e, ticket);
            try
            {
                pd.Print();
            }
            catch (Exception)
            {
                System.Windows.MessageBox.Show("Došlo k chybě při snaze o tisk. Máte vybránu existující tiskárnu?");
            }
        }

        /// <summary>
        /// Draws the fixed layout: optional logo at the top, QR code at a fixed height, then a
        /// column of text lines at x+10. Printer Graphics default to units of a hundredth of an
        /// inch, which is why positions line up with the paper width.
        /// </summary>
        private void pd_PrintTicketMagicWay(object sender, PrintPageEventArgs ev, TicketForPrinting ticketForPrinting)
        {
            // Every drawing step sits inside this check; for any other value of the field the page
            // stays blank.
            if (ticketMagicField == "xxx")
            {
                int y = 0;
                int x = 0;
                int ySpace = 15;

                //logo
                if (File.Exists("ticket-logo.png"))
                {
                    // The relative path is resolved against the process's current directory.
                    Image logo = Image.FromFile("ticket-logo.png");
                    int width = ev.PageSettings.PaperSize.Width;
                    // Keeps the logo's aspect ratio at the full paper width, e.g. a 600x300 logo
                    // at width 208 becomes 104 high, drawn at y 15, and y becomes 119.
                    int height = (int)(width * ((decimal)logo.Height / logo.Width));

                    ev.Graphics.DrawImage(logo, x, ySpace, width, height);
                    logo.Dispose();
                    y += height + ySpace;
                }

                // Error correction level Q; GetGraphic(3) renders each QR module as 3 pixels.
                var qrCodeData = new QRCoder.QRCodeGenerator().CreateQrCode(ticketForPrinting.code, QRCoder.QRCodeGenerator.ECCLevel.Q);
                var qrCodeGraphic = new QRCoder.QRCode(qrCodeData).GetGraphic(3);

                var qrCodeUncropped = qrCodeGraphic;
                // Cuts 7 pixel rows off the bottom of the rendered code, so the code text drawn
                // right under the bitmap starts closer to it.
                qrCodeGraphic = CropImage((Bitmap)qrCodeGraphic, new Rectangle(new Point(0, 0), new Size(qrCodeGraphic.Width, qrCodeGraphic.Height - 7)));
                // CropImage copies into a new bitmap, so the uncropped one can be disposed here.
                qrCodeUncropped.Dispose();

                // The QR position does not depend on y: it is always 218 from the top,
                // horizontally centred then pushed 35 right. With a QR 87 wide on paper 208, x is
                // 35 + 121/2 = 35 + 60 = 95.
                Point qrPosition = new Point(x + 35 + (ev.PageSettings.PaperSize.Width - qrCodeGraphic.Width) / 2, ySpace + 203);

                // Draw the QR code on the bitmap
                ev.Graphics.DrawImage(qrCodeGraphic, qrPosition);

                // The leading space and the 8-unit offset place the code text under the QR's left
                // part, directly below the cropped bitmap.
                string code = " " + ticketForPrinting.code;

                Font fontCode = new Font("Arial", 7);

                SizeF size = ev.Graphics.MeasureString(code, fontCode);

                ev.Graphics.DrawString(code, fontCode, Brushes.Black, qrPosition.X + 8, qrPosition.Y + qrCodeGraphic.Height, new StringFormat());
                qrCodeGraphic.Dispose();

                // Text starts 10 below the logo, or at 10 with no logo, independently of the QR
                // position.
                y += 10;
                Font font = new Font("Arial", 7);
                Font fontBold = new Font(font, FontStyle.Bold);

                Font fontHeader = new Font("Arial", 9, FontStyle.Bold);

                StringFormat stringFormat = new StringFormat();

                ev.Graphics.DrawString(ticketForPrinting.event_name, fontBold, Brushes.Black, x + 10, y, stringFormat);
                // Each line advances 1.1 times the font height, truncated to whole units.
                y += (int)(font.GetHeight(ev.Graphics) * 1.1);

                ev.Graphics.DrawString(ticketForPrinting.GetEventStart().ToString("dd.MM.yyyy HH:mm"), font, Brushes.Black, x + 10, y, stringFormat);
                y += (int)(font.GetHeight(ev.Graphics) * 1.1);

                ev.Graphics.DrawString("Divadlo Lanralin", font, Brushes.Black, x + 10, y, new StringFormat());
                y += (int)(font.GetHeight(ev.Graphics) * 1.1);

                ev.Graphics.DrawString(ticketForPrinting.price.ToString() + " " + ticketForPrinting.currency, font, Brushes.Black, x + 10, y, new StringFormat());
                y += (int)(font.GetHeight(ev.Graphics) * 1.1);

                ev.Graphics.DrawString(ticketForPrinting.price_name, font, Brushes.Black, x + 10, y, new StringFormat());
                y += (int)(font.GetHeight(ev.Graphics) * 1.1);

                ev.Graphics.DrawString(ticketForPrinting.ticketset_name, font, Brushes.Black, x + 10, y, new StringFormat());
                y += (int)(font.GetHeight(ev.Graphics) * 1.1);

                ev.Graphics.DrawString(ticketForPrinting.ticket_name, font, Brushes.Black, x + 10, y, new StringFormat());
                y += (int)(font.GetHeight(ev.Graphics) * 1.1);

                // Drawing empty strings only advances y, giving three blank lines.
                ev.Graphics.DrawString("", font, Brushes.Black, x + 10, y, new StringFormat()); y += (int)(font.GetHeight(ev.Graphics) * 1.1);
                ev.Graphics.DrawString("", font, Brushes.Black, x + 10, y, new StringFormat()); y += (int)(font.GetHeight(ev.Graphics) * 1.1);
                ev.Graphics.DrawString("", font, Brushes.Black, x + 10, y, new StringFormat()); y += (int)(font.GetHeight(ev.Graphics) * 1.1);

                ev.Graphics.DrawString("Město Lanralin", font, Brushes.Black, x + 10, y, new StringFormat());
                y += (int)(font.GetHeight(ev.Graphics) * 1.1);

                ev.Graphics.DrawString("Ukázková 1", font, Brushes.Black, x + 10, y, new StringFormat());
                y += (int)(font.GetHeight(ev.Graphics) * 1.1);

                ev.Graphics.DrawString("000 00 Lanralin", font, Brushes.Black, x + 10, y, new StringFormat());
                y += (int)(font.GetHeight(ev.Graphics) * 1.1);

                ev.Graphics.DrawString("IČ: 00000000", font, Brushes.Black, x + 10, y, new StringFormat());
                y += (int)(font.GetHeight(ev.Graphics) * 1.1);

                ev.Graphics.DrawString("", font, Brushes.Black, x + 10, y, new StringFormat());
                y += (int)(font.GetHeight(ev.Graphics) * 1.1);

                y += 5;

                // The black line and the rotated text are drawn after all content, so they lie on
                // top of it.
                if (!licenceValid)
                {
                    Graphics g = ev.Graphics;
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

                    using (Pen p = new Pen(Color.Black, 3))
                    {
                        g.DrawLine(p, 0, 0, 200, 200);  // Draw a diagonal line
                    }

                    using (Font f = new Font("Arial", 28, FontStyle.Bold))
                    {
                        string text = "NEPLATNÉ";
                        // With the default prepend order the text is rotated 45 degrees around its
                        // own origin and then placed at (20, 20).
                        g.TranslateTransform(20, 20);
                        g.RotateTransform(45);
                        g.DrawString(text, f, Brushes.Red, 0, 0);
                        // Resets the transform so later drawing on the same Graphics is not
                        // rotated.
                        g.ResetTransform();
                    }
                }
                // Only one page is ever produced.
                ev.HasMorePages = false;
            }
        }

        /// <summary>
        /// Returns a new bitmap the size of the section holding a copy of that part of the source;
        /// the caller owns and must dispose it, and the source is left untouched.
        /// </summary>
        public Bitmap CropImage(Bitmap source, Rectangle section)
        {
            // An empty bitmap which will hold the cropped image
            Bitmap bmp = new Bitmap(section.Width, section.Height);
            // The Graphics is disposed when the using block exits, after the return value is set,
            // while the bitmap itself stays valid.
            using (Graphics g = Graphics.FromImage(bmp))
            {
                // Draw the given area (section) of the source image
                // at location 0,0 on the empty bitmap (bmp)
                g.DrawImage(source, 0, 0, section, GraphicsUnit.Pixel);

                return bmp;
            }
        }

        /// <summary>
        /// Draws a ticket from the template in ticketLayout: placeholders are filled, the text is
        /// split at {QR} and {NOVY_RADEK}, and each line is centred within 270 units, wrapped at a
        /// middle space when too wide.
        /// </summary>
        private void pd_PrintTicket(object sender, PrintPageEventArgs ev, TicketForPrinting ticketForPrinting)
        {
            // All centring is done against this width measured from x, not against the real paper
            // width.
            int centerWidth = 270;
            int x = 0;
            int y = 0;

            var qrCodeData = new QRCoder.QRCodeGenerator().CreateQrCode(ticketForPrinting.code, QRCoder.QRCodeGenerator.ECCLevel.Q);
            // Renders each QR module as 5 pixels, larger than the fixed layout's 3.
            var qrCodeGraphic = new QRCoder.QRCode(qrCodeData).GetGraphic(5);

            string seatsLines = null;

            if (seatsLines != null)
            {
                var seatsLinesSplitted = seatsLines.Split('\n');
                seatsLines = string.Join("{NOVY_RADEK}", seatsLinesSplitted);
            }

            // Every token includes its braces, so a short token such as {CENA} cannot match inside
            // {CENA_NAZEV}, and the replacement order does not matter. String.Replace with a null
            // replacement removes the token, which is what happens to {SLOTY} here and to any
            // field that is null.
            var toPrint = ticketForPrinting.ticketLayout
                .Replace("{UDALOST_NAZEV}", ticketForPrinting.event_name)
                .Replace("{UDALOST_ZACATEK_DATUM}", ticketForPrinting.GetEventStart().ToString("yyyy-MM-dd"))
                .Replace("{UDALOST_ZACATEK_DATUM_DMR}", ticketForPrinting.GetEventStart().ToString("dd.MM.yyyy"))
                .Replace("{UDALOST_ZACATEK_DATUM_A_CAS_DMR_HH_MM}", ticketForPrinting.GetEventStart().ToString("dd.MM.yyyy HH:mm"))
                .Replace("{MISTO_NAZEV}", ticketForPrinting.place_name)
                .Replace("{SADA_NAZEV}", ticketForPrinting.ticketset_name)
                .Replace("{CENA_NAZEV}", ticketForPrinting.price_name)
                .Replace("{CENA}", ticketForPrinting.price.ToString("0"))
                .Replace("{VSTUPENKA_NAZEV}", ticketForPrinting.ticket_name)
                .Replace("{CENA_MENA}", ticketForPrinting.currency)
                .Replace("{TISK_DATUM_A_CAS}", DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss"))
                .Replace("{SLOTY}", seatsLines);

            // Drops a fixed Czech phrase wherever the filled text contains it.
            toPrint = toPrint.Replace("(nutné vybrat termín)", "");

            // With exactly one {QR}, the first part is printed, then the QR, then the second part;
            // with none only the text is printed; with more than one only the first part is
            // printed.
            var lines = toPrint.Split(new string[] { "{QR}" }, StringSplitOptions.None);
            foreach (var line in lines[0].Split(new string[] { "{NOVY_RADEK}" }, StringSplitOptions.None))
            {

                var tmpLine = line;

                string tmpLineNext = null;

                // Each layout line starts at size 10 unless it has its own prefix.
                float fontSize = 10;

                do
                {
                    if (tmpLineNext != null)
                    {
                        tmpLine = tmpLineNext;
                        tmpLineNext = null;
                    }

                    // A "{FS:n}" prefix sets the font size for this layout line. The size carries
                    // over to the wrapped continuation pieces of the same line, because fontSize
                    // is declared outside the do-while. The size is written with a decimal point;
                    // a size that does not parse keeps fontSize at 10.
                    if (tmpLine.StartsWith("{FS:"))
                    {
                        // Layout line "{FS:12}Hello" gives end index 6, so the size text is "12"
                        // and the rest is "Hello".
                        int endOfFontSize = line.IndexOf('}');
                        if (float.TryParse(tmpLine.Substring(4, endOfFontSize - 4), NumberStyles.Float, CultureInfo.InvariantCulture, out float parsedSize)) fontSize = parsedSize;
                        tmpLine = tmpLine.Substring(endOfFontSize + 1);
                    }

                    var fontCurr = new Font("Courier New", fontSize);

                    var sizeCurr = ev.Graphics.MeasureString(tmpLine, fontCurr);

                    // Only the remainder after a split goes round the loop again; the first half
                    // is drawn as it is after one split.
                    if (sizeCurr.Width > centerWidth)
                    {
                        // A returned index points at the space itself, so the first half excludes
                        // it and TrimStart strips it from the remainder.
                        int middleOfText = FindMiddleSpaceOfText(tmpLine);

                        // With no usable space the whole line is kept and drawn wider than 270,
                        // starting left of x: width 330 gives (270 - 330) / 2 = -30.
                        if (middleOfText != -1)
                        {
                            tmpLineNext = tmpLine.Substring(middleOfText).TrimStart();

                            // A remainder of only spaces would end as an empty piece, so it is
                            // dropped to stop the loop.
                            if (tmpLineNext == string.Empty)
                            {
                                tmpLineNext = null;
                            }

                            tmpLine = tmpLine.Substring(0, middleOfText);
                        }

                        sizeCurr = ev.Graphics.MeasureString(tmpLine, fontCurr);
                    }

                    // Centres the piece in the 270 column, e.g. width 200 gives (270 - 200) / 2 =
                    // 35.
                    int currX = (int)(x + ((centerWidth - sizeCurr.Width) / 2));

                    ev.Graphics.DrawString(tmpLine, fontCurr, Brushes.Black, currX, y, new StringFormat());
                    y += (int)fontCurr.GetHeight(ev.Graphics);
                    // A new font is created and disposed for each drawn piece, since the size can
                    // change per line.
                    fontCurr.Dispose();
                } while (tmpLineNext != null);
            }

            // The QR code and everything after {QR} are only printed when the template contains
            // exactly one marker.
            if (lines.Count() == 2)
            {
                int moveToleft = -3;

                // Set position for drawing the QR code on the bitmap
                Point qrPosition = new Point((centerWidth - qrCodeGraphic.Width) / 2 + moveToleft, y);

                // Draw the QR code on the bitmap
                ev.Graphics.DrawImage(qrCodeGraphic, qrPosition);

                // Moves y below the QR so the code text sits directly under it.
                y += qrCodeGraphic.Height;

                Font fontCode = new Font("Courier New", 8);

                var sizeCode = ev.Graphics.MeasureString(ticketForPrinting.code, fontCode);

                int currXCode = (int)(x + ((centerWidth - sizeCode.Width) / 2));

                ev.Graphics.DrawString(ticketForPrinting.code ?? "", fontCode, Brushes.Black, currXCode, y, new StringFormat());

                // The text after {QR} follows the same prefix, wrap and centring rules as the text
                // before it.
                foreach (var line in lines[1].Split(new string[] { "{NOVY_RADEK}" }, StringSplitOptions.None))
                {
                    var tmpLine = line;

                    string tmpLineNext = null;

                    float fontSize = 10;

                    do
                    {
                        if (tmpLineNext != null)
                        {
                            tmpLine = tmpLineNext;
                            tmpLineNext = null;
                        }

                        if (tmpLine.StartsWith("{FS:"))
                        {
                            int endOfFontSize = line.IndexOf('}');
                            if (float.TryParse(tmpLine.Substring(4, endOfFontSize - 4), NumberStyles.Float, CultureInfo.InvariantCulture, out float parsedSize)) fontSize = parsedSize;
                            tmpLine = tmpLine.Substring(endOfFontSize + 1);
                        }

                        var fontCurr = new Font("Courier New", fontSize);

                        var sizeCurr = ev.Graphics.MeasureString(tmpLine, fontCurr);

                        if (sizeCurr.Width > centerWidth)
                        {
                            int middleOfText = FindMiddleSpaceOfText(tmpLine);

                            if (middleOfText != -1)
                            {
                                tmpLineNext = tmpLine.Substring(middleOfText).TrimStart();

                                if (tmpLineNext == string.Empty)
                                {
                                    tmpLineNext = null;
                                }

                                tmpLine = tmpLine.Substring(0, middleOfText);
                            }

                            sizeCurr = ev.Graphics.MeasureString(tmpLine, fontCurr);
                        }

                        int currX = (int)(x + ((centerWidth - sizeCurr.Width) / 2));

                        ev.Graphics.DrawString(tmpLine, fontCurr, Brushes.Black, currX, y, new StringFormat());
                        y += (int)fontCurr.GetHeight(ev.Graphics);
                        fontCurr.Dispose();
                    } while (tmpLineNext != null);
                }

                // The code text line never advanced y, so its height is added only once, after the
                // second part.
                y += (int)fontCode.GetHeight(ev.Graphics);

                // A dot at the left edge one code-font line lower is the last thing drawn on the
                // page.
                ev.Graphics.DrawString(".", fontCode, Brushes.Black, x, y, new StringFormat());
            }

            // Unlike the fixed layout, this route draws the diagonal line in red.
            if (!licenceValid)
            {
                Graphics g = ev.Graphics;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

                using (Pen p = new Pen(Color.Red, 3))
                {
                    g.DrawLine(p, 0, 0, 200, 200);  // Draw a diagonal line
                }

                using (Font f = new Font("Arial", 28, FontStyle.Bold))
                {
                    string text = "NEPLATNÉ";
                    g.TranslateTransform(20, 20);
                    g.RotateTransform(45);
                    g.DrawString(text, f, Brushes.Red, 0, 0);
                    g.ResetTransform();
                }
            }
            // The QR bitmap is disposed here, after both branches that might use it.
            qrCodeGraphic.Dispose();
            ev.HasMorePages = false;
        }

        /// <summary>
        /// Najde v řetezci nejbližší mezeru od půlky, pokud není najde, vratí -1
        /// vraci adresu mezery
        /// </summary>
        public static int FindMiddleSpaceOfText(string inputString)
        {
            // Starts at the middle and alternately checks right then left, moving one step outward
            // each round, so on equal distance the right space wins.
            int index = inputString.Length / 2; // Adresa poloviny řetězce

            // Strings of length 0 or 1 have no middle to search from.
            if (index == 0)
            {
                return -1;
            }

            int suffix = 0;

            while (true)
            {
                // The search stops as soon as the right side reaches the end, even if the left
                // side still has characters: in an 8-character string with a space only at index
                // 0, rounds go up to suffix 4, where 4 + 4 equals the length, so -1 is returned.
                if (index + suffix == inputString.Length) return -1;

                if (inputString[index + suffix] == ' ')
                    return index + suffix;

                // For "a bcd" the middle is 2; round 0 finds 'b' twice, round 1 checks 'c' then
                // finds the space at 1.
                if (inputString[index - suffix] == ' ')
                    return index - suffix;

                if (index - suffix == 0) return -1;

                suffix++;
            }

        }

        /// <summary>
        /// Loads the receipt, its items and the receiptHeader setting from the database, then
        /// prints them on the receipt printer.
        /// </summary>
        internal void PrintReceipt(long id, DbManager dbManager)
        {
            if (!PrintReceipts) return;

            Receipt receipt = dbManager.ReceiptGet(id);
            List<ReceiptItem> receiptItems = dbManager.ReceiptItemsOfReceiptId(receipt.id);

            ReceiptForPrinting receiptForPrinting = new ReceiptForPrinting();
            receiptForPrinting.receipt = receipt;
            receiptForPrinting.receiptItems = receiptItems;
            receiptForPrinting.header = dbManager.GetSetting("receiptHeader");

            PrintDocument pd = new PrintDocument();
            pd.PrintController = new StandardPrintController();
            pd.PrinterSettings.PrinterName = printerName;
            pd.PrintPage += (sender, e) => pd_PrintReceipt(sender, e, receiptForPrinting);
            try
            {
                pd.Print();
            }
            catch (Exception)
            {
                System.Windows.MessageBox.Show("Došlo k chybě při snaze o tisk. Máte vybránu existující tiskárnu?");
            }
        }

        /// <summary>
        /// Builds the receipt as fixed-width text lines of 33 characters in a monospaced font, then
        /// draws optional logos followed by those lines down the left edge.
        /// </summary>
        private void pd_PrintReceipt(object sender, PrintPageEventArgs ev, ReceiptForPrinting receiptForPrinting)
        {
            // The watermark is drawn first here, so logos and text are printed over it.
            if (!licenceValid)
            {
                Graphics g = ev.Graphics;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

                using (Pen p = new Pen(Color.Red, 3))
                {
                    g.DrawLine(p, 0, 0, 200, 200);  // Draw a diagonal line
                }

                using (Font f = new Font("Arial", 28, FontStyle.Bold))
                {
                    string text = "NEPLATNÉ";
                    g.TranslateTransform(20, 20);
                    g.RotateTransform(45);
                    g.DrawString(text, f, Brushes.Red, 0, 0);
                    g.ResetTransform();
                }
            }

            List<PrintReceiptVatRate> listVatTaxes = new List<PrintReceiptVatRate>();

            Font font = new Font("Courier New", 9.5f);
            // Character count per row; padding loops below rely on Courier New having equal-width
            // characters to line columns up.
            int lineSize = 33;

            List<PrintLine> lines = new List<PrintLine>();

            // Each header line from the setting becomes its own centred line; alignment reaches
            // the page only through the text PrintLine produces, because the drawing loop always
            // draws at x.
            if (!string.IsNullOrEmpty(receiptForPrinting.header))
            {
                var splitted = receiptForPrinting.header.Split('\n');
                foreach (var s in splitted)
                {
                    lines.Add(new PrintLine(font, s, LineAlign.Center, lineSize));
                }
            }

            lines.Add(new PrintLine(font, "", LineAlign.Center, lineSize));

            // Format "000000" pads the receipt number to six digits, e.g. 42 prints as 000042.
            lines.Add(new PrintLine(font, "Číslo: " + receiptForPrinting.receipt.number.ToString("000000"), LineAlign.Left, lineSize));
            lines.Add(new PrintLine(font, receiptForPrinting.receipt.createdOn.ToString("dd.MM.yyyy HH:mm:ss"), LineAlign.Left, lineSize));

            string hyphenText = "";
            for (int i = 0; i < lineSize; i++)
            {
                hyphenText += "-";
            }
            lines.Add(new PrintLine(font, hyphenText, LineAlign.Center, lineSize));

            decimal priceWithVatTotal = 0;

            foreach (var receiptItem in receiptForPrinting.receiptItems)
            {
                priceWithVatTotal = priceWithVatTotal + receiptItem.price_with_vat_total;

                string row = "";
                // Breaks the item name into rows of exactly 33 characters plus a shorter last row,
                // e.g. 40 characters give 33 and 7.
                for (int i = 0; i < receiptItem.name.Length; i++)
                {
                    row += receiptItem.name[i];
                    if (row.Length == lineSize)
                    {
                        lines.Add(new PrintLine(font, row, LineAlign.Left, lineSize));
                        row = "";
                    }
                }

                if (row != "")
                {
                    lines.Add(new PrintLine(font, row, LineAlign.Left, lineSize));
                }

                row = "";
                row += receiptItem.price_with_vat.ToString("0.00") + " x " + receiptItem.amount.ToString("0");
                string end = string.Empty;
                row += "   " + receiptItem.vat_rate.ToString() + " %";
                end += receiptItem.price_with_vat_total.ToString("0.00") + " CZK";

                string fillings = "";
                // Pads between the left text and the total so the row is 33 wide: a 17-character
                // left part and "240.00 CZK" (10) get 6 spaces. If both together are longer than
                // 33, no spaces are added and the row runs past the width.
                for (int i = 0; i < lineSize - end.Length - row.Length; i++)
                {
                    fillings += " ";
                }

                row += fillings + end;

                lines.Add(new PrintLine(font, row, LineAlign.Left, lineSize));

                // Looks up the running total for this VAT rate; entries are only added when none
                // is found, so SingleOrDefault never sees duplicates.
                var filtered = listVatTaxes.SingleOrDefault(p => p.name == receiptItem.vat_rate.ToString() + "%" && p.rate == receiptItem.vat_rate);

                if (filtered == null)
                {
                    filtered = new PrintReceiptVatRate();
                    filtered.rate = receiptItem.vat_rate;
                    filtered.name = receiptItem.vat_rate.ToString() + "%";
                    filtered.amountWithVat = 0;
                    filtered.taxBase = 0;
                    filtered.tax = 0;

                    listVatTaxes.Add(filtered);
                }

                // Accumulates per rate the gross total, a tax base of net unit price times amount,
                // and the item's stored VAT value.
                filtered.amountWithVat += receiptItem.price_with_vat_total;
                filtered.taxBase += receiptItem.price_without_vat * receiptItem.amount;
                filtered.tax += receiptItem.vat;
            }

            hyphenText = "";
            for (int i = 0; i < lineSize; i++)
            {
                hyphenText += "-";
            }

            string doubleHyphenText = "";
            for (int i = 0; i < lineSize; i++)
            {
                doubleHyphenText += "=";
            }
            // The grand total is framed by two rows of 33 equals signs.
            lines.Add(new PrintLine(font, doubleHyphenText, LineAlign.Center, lineSize));

            string priceText = "CELKEM";

            string endPriceText = priceWithVatTotal.ToString("0.00") + " CZK";
            string fillingsPriceText = "";

            // "CELKEM" (6) and "1234.50 CZK" (11) leave 16 spaces between them.
            for (int i = 0; i < lineSize - endPriceText.Length - priceText.Length; i++)
            {
                fillingsPriceText += " ";
            }

            priceText = priceText + fillingsPriceText + endPriceText;

            lines.Add(new PrintLine(font, priceText, LineAlign.Left, lineSize));

            lines.Add(new PrintLine(font, doubleHyphenText, LineAlign.Center, lineSize));

            // Translates the stored method names into Czech; the amount part is empty, so the
            // method is simply padded on the right to 33.
            string paymentMethod = receiptForPrinting.receipt.payment_method.Replace("cash", "HOTOVOST").Replace("card", "KARTOU");
            string paymentMethodAmount = string.Empty;

            string payment_methodFillings = "";
            for (int i = 0; i < lineSize - paymentMethodAmount.Length - paymentMethod.Length; i++)
            {
                payment_methodFillings += " ";
            }

            paymentMethod = paymentMethod + payment_methodFillings + paymentMethodAmount;
            lines.Add(new PrintLine(font, paymentMethod, LineAlign.Left, lineSize));

            hyphenText = "";
            for (int i = 0; i < lineSize; i++)
            {
                hyphenText += "-";
            }

            lines.Add(new PrintLine(font, hyphenText, LineAlign.Center, lineSize));

            foreach (var vatTax in listVatTaxes)
            {
                // Each VAT row has the rate name on the left and, on the right, the tax base
                // followed by the tax padded to 16: tax 42.00 gives "42.00 CZK" with 7 leading
                // spaces, and with base "200.00" and name "21%" the middle gets 33 - 22 - 3 = 8
                // spaces.
                lines.Add(new PrintLine(font, returnJoinedStartEnd(vatTax.name, (vatTax.taxBase.ToString("0.00") + FillToSizeFromLeft(vatTax.tax.ToString("0.00") + " CZK", 16)), lineSize), LineAlign.Left, lineSize));
            }


            lines.Add(new PrintLine(font, hyphenText, LineAlign.Center, lineSize));

            lines.Add(new PrintLine(font, " ", LineAlign.Left, lineSize));

            lines.Add(new PrintLine(font, "Děkujeme za Váš nákup!", LineAlign.Center, lineSize));

            lines.Add(new PrintLine(font, " ", LineAlign.Left, lineSize));

            lines.Add(new PrintLine(font, hyphenText, LineAlign.Center, lineSize));

            string stringFooter = "seldaro.cz";
            string appVersionText = GetAppVersion();

            string fillingsFooter = "";
            for (int i = 0; i < lineSize - appVersionText.Length - stringFooter.Length; i++)
            {
                fillingsFooter += " ";
            }

            // Puts the fixed footer text at the left and the assembly version at the right of a
            // 33-wide row.
            stringFooter = stringFooter + fillingsFooter + appVersionText;

            lines.Add(new PrintLine(font, stringFooter, LineAlign.Left, lineSize));

            float x = 0;
            int y = 0;

            // Up to three optional logo files, relative to the current directory, are drawn one
            // below another in this order.
            if (File.Exists("images/print/logo/logo.jpg"))
            {
                Image logo = Image.FromFile("images/print/logo/logo.jpg");

                Point logoPosition = new Point((int)x, y);

                // These JPEG logos are drawn at their natural size, followed by a 50-unit gap.
                ev.Graphics.DrawImage(logo, logoPosition);

                y = y + logo.Height + 50;
                logo.Dispose();
            }

            if (File.Exists("AppData/logo.jpg"))
            {
                Image logo = Image.FromFile("AppData/logo.jpg");

                Point logoPosition = new Point((int)x, y);

                ev.Graphics.DrawImage(logo, logoPosition);

                y = y + logo.Height + 50;
                logo.Dispose();
            }

            if (File.Exists("AppData/logo.png"))
            {
                Image logo = Image.FromFile("AppData/logo.png");

                int width = 270;
                // The PNG logo is scaled to the 270 width with its aspect ratio kept, e.g. 540x180
                // becomes 270x90, and has no extra gap.
                int height = (int)(width * ((decimal)logo.Height / logo.Width));

                ev.Graphics.DrawImage(logo, x, y, width, height);
                logo.Dispose();

                y = y + height;
            }

            foreach (var line in lines)
            {
                // Draw the string on the Graphics object
                ev.Graphics.DrawString(line.text, line.font, Brushes.Black, x, y, new StringFormat());
                // The step uses the shared font's height, not the line's own font.
                y += (int)font.GetHeight(ev.Graphics);
            }
            // Everything is drawn on a single page; nothing continues on a further page.
            ev.HasMorePages = false;


        }

        /// <summary>
        /// Returns the four-part version of the executing assembly, e.g. 1.2.0.0.
        /// </summary>
        internal string GetAppVersion()
        {
            // Retrieve the version number of the executing assembly
            System.Version version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            return version.ToString();
        }

        /// <summary>
        /// Builds the shift report through a PrintReport of 33-character lines, then draws its
        /// lines from y 10 down the left edge, with the watermark drawn first when the licence is
        /// invalid.
        /// </summary>
        private void pd_PrintShiftReport(object sender, PrintPageEventArgs ev, ShiftReportForPrinting shiftReportForPrinting)
        {
            if (!licenceValid)
            {
                Graphics g = ev.Graphics;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

                using (Pen p = new Pen(Color.Red, 3))
                {
                    g.DrawLine(p, 0, 0, 200, 200);  // Draw a diagonal line
                }

                using (Font f = new Font("Arial", 28, FontStyle.Bold))
                {
                    string text = "NEPLATNÉ";
                    g.TranslateTransform(20, 20);
                    g.RotateTransform(45);
                    g.DrawString(text, f, Brushes.Red, 0, 0);
                    g.ResetTransform();
                }
            }

            int y = 10;
            int x = 0;
            Font font = new Font("Courier New", 9.5f);
            int lineSize = 33;

            PrintReport printReport = new PrintReport("Uzávěrka", lineSize);
            printReport.AddLine("Číslo: " + shiftReportForPrinting.shift.id.ToString(), LineAlign.Center);
            printReport.AddFilledLine('-');
            // Concatenating DateTime values uses their default ToString, so the format follows the
            // current culture.
            printReport.AddLine("Datum, čas tisku: " + DateTime.Now, LineAlign.Left);
            printReport.AddLine("Začátek směny: " + shiftReportForPrinting.shift.createdOn, LineAlign.Left);
            printReport.AddLine("Konec směny: " + shiftReportForPrinting.shift.closedOn, LineAlign.Left);
            printReport.AddLine("Vytvořeno na SeldaRo", LineAlign.Left);
            printReport.AddFilledLine('*');
            printReport.AddLine("Prodeje zboží (kusů, celkem)", LineAlign.Left);
            printReport.AddFilledLine('-');

            foreach (var product in shiftReportForPrinting.products)
            {
                string lineString = string.Empty;
                // Names of 15 characters or more are printed on their own lines in chunks of up to
                // lineSize. The amount and total then follow on a separate line with an empty start
                // text.
                if(product.name.Length >= 15)
                {
                    foreach (string chunk in ChunksUpto(product.name, lineSize))
                    {
                        printReport.AddLine(chunk, LineAlign.Left);
                    }
                }
                else
                {
                    lineString = product.name;
                }
                  
                // The right side is the amount rounded to a whole number, then the total padded to
                // 16: amount 3 and total 450 give "3" followed by 6 spaces and "450.00 CZK".
                printReport.AddLineStartEnd(lineString, product.amount.ToString("0") + FillToSizeFromLeft(product.GetTotal().ToString("0.00") + " CZK", 16), LineAlign.Center);
            }
            printReport.AddFilledLine('*');
            printReport.AddLine("Přehled DPH", LineAlign.Left);
            printReport.AddFilledLine('-');
           

            foreach (var vatRate in shiftReportForPrinting.vatRates)
            {
                printReport.AddLineStartEnd(vatRate.name + " (základ " + vatRate.taxBase.ToString("0.00") + ")" , vatRate.tax.ToString("0.00"), LineAlign.Center);
            }

            printReport.AddFilledLine('*');
            printReport.AddLine("Platební způsoby", LineAlign.Left);
            printReport.AddFilledLine('-');
            decimal sum = 0;

            // The final total is the sum of the payment-method amounts, not of the product totals.
            foreach (var paymentMethod in shiftReportForPrinting.paymentMethods)
            {
                sum += paymentMethod.amountWithVat;
                printReport.AddLineStartEnd(paymentMethod.name.Replace("cash", "HOTOVOST").Replace("card", "KARTOU"), paymentMethod.amountWithVat.ToString("0.00") + " CZK", LineAlign.Center);
            }

            printReport.AddFilledLine('-');
            printReport.AddLineStartEnd("CELKEM", sum.ToString("0.00") + " CZK", LineAlign.Center);

            foreach (var printLine in printReport.printLines)
            {
                // Draw the string on the Graphics object
                ev.Graphics.DrawString(printLine.text, printLine.font, Brushes.Black, x, y, new StringFormat());
                // Line spacing always comes from the local 9.5 pt font, whatever font a
                // PrintReport line carries.
                y += (int)font.GetHeight(ev.Graphics);
            }

            y += 50;

            ev.Graphics.DrawString("", font, Brushes.Black, x, y, new StringFormat());

            ev.HasMorePages = false;
        }

        /// <summary>
        /// Pads on the left to the requested width, e.g. "42.00 CZK" at size 16 gets 7 spaces; text
        /// already at or beyond the size is returned unchanged.
        /// </summary>
        public static string FillToSizeFromLeft(string text, int size)
        {
            string fillings = string.Empty;
            for (int i = 0; i < size - text.Length; i++)
            {
                fillings += " ";
            }

            return fillings + text;
        }

        /// <summary>
        /// Places start and end at the two edges of a lineSize row; when they are too long together
        /// no spaces are inserted and nothing is cut.
        /// </summary>
        public string returnJoinedStartEnd(string start, string end, int lineSize)
        {
            string fillings = "";
            for (int i = 0; i < lineSize - end.Length - start.Length; i++)
            {
                fillings += " ";
            }

            return start + fillings + end;
        }

        /// <summary>
        /// Unlike tickets and receipts, this has no on/off flag and always sends the report to the
        /// receipt printer.
        /// </summary>
        internal void PrintShiftReport(Shift shift, List<PrintReceiptProduct> products, List<PrintReceiptVatRate> vatRates, List<PrintPaymentMethod> paymentMethods)
        {
            PrintDocument pd = new PrintDocument();
            pd.PrintController = new StandardPrintController();
            pd.PrinterSettings.PrinterName = printerName;

            ShiftReportForPrinting shiftReportForPrinting = new ShiftReportForPrinting();
            shiftReportForPrinting.shift = shift;
            shiftReportForPrinting.products = products;
            shiftReportForPrinting.vatRates = vatRates;
            shiftReportForPrinting.paymentMethods = paymentMethods;

            pd.PrintPage += (sender, e) => pd_PrintShiftReport(sender, e, shiftReportForPrinting);
            try
            {
                pd.Print();
            }
            catch (Exception)
            {
                System.Windows.MessageBox.Show("Došlo k chybě při snaze o tisk. Máte vybránu existující tiskárnu?");
            }
        }

        /// <summary>
        /// maxChunkSize must be positive: with zero, i never advances and the sequence never ends.
        /// </summary>
        private static IEnumerable<string> ChunksUpto(string str, int maxChunkSize)
        {
            // The last chunk holds whatever is left over. For example, a 40-character name gives
            // chunks of 33 and 7 characters, and an empty string gives no chunks.
            for (int i = 0; i < str.Length; i += maxChunkSize)
                yield return str.Substring(i, Math.Min(maxChunkSize, str.Length - i));
        }

        /// <summary>
        /// Controls the watermark on every page printed afterwards.
        /// </summary>
        internal void SetLicence(bool licenceValid)
        {
            this.licenceValid = licenceValid;
        }

        /// <summary>
        /// Takes effect on the next PrintTicket call.
        /// </summary>
        internal void SetPrintTickets(bool printTickets)
        {
            PrintTickets = printTickets;
        }

        /// <summary>
        /// Takes effect on the next PrintReceipt call; shift reports are not affected.
        /// </summary>
        internal void SetPrintReceipts(bool printReceipts)
        {
            PrintReceipts = printReceipts;
        }

        /// <summary>
        /// An empty or null value selects the template ticket route again.
        /// </summary>
        internal void SetTicketMagicField(string ticketMagicField)
        {
            this.ticketMagicField = ticketMagicField;
        }
    }
}
