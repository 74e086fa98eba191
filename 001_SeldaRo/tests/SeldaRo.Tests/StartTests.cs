/*
 * Runs the start program's offline commands through the SeldaRoRun helpers and checks stored
 * receipts, shifts and printed text. These commands are set and get, sell, reprint, close,
 * activate and licence. Sell items take the form name;amount;unit price with VAT;VAT rate. The
 * assertions trace how amounts, VAT bases and totals come out of those fields.
 */
using System;
using System.Linq;
using SeldaRo.DataClasses;
using Xunit;

namespace SeldaRo.Tests
{
    public class StartTests : SeldaRoRun
    {
        [Fact]
        public void SetThenGetAndPrintReceiptsOff()
        {
            Assert.Equal(0, Run("set", "receiptHeader", "Divadlo").code);
            Assert.Equal("Divadlo", Run("get", "receiptHeader").output.Trim());

            Assert.Equal(0, Run("set", "printReceipts", "false").code);
            // No printout is expected, yet the sale is still stored.
            RunPrinting(0, "sell", "cash", "Káva;1;45;12");
            Assert.NotNull(Db.GetLastReceipt());
        }

        [Fact]
        public void SellStoresReceiptWithVatAndPrintsIt()
        {
            var pdf = RunPrinting(1, "sell", "cash", "Vstupenka;2;121;21", "Káva;1;45.50;12")[0];

            Receipt receipt = Db.GetLastReceipt();
            Assert.Equal((1L, "cash", Db.GetOpenShift().id), (receipt.number, receipt.payment_method, receipt.shift_id));
            var items = Db.ReceiptItemsOfReceiptId(receipt.id);
            Assert.Equal(new[] { "Vstupenka", "Káva" }, items.Select(i => i.name));
            // 121 at 21 % gives 100 without VAT and 21 VAT per unit. The VAT and the total cover
            // both units: 42 and 242.
            Assert.Equal((2m, 121m, 100m, 42m, 21m, 242m),
                (items[0].amount, items[0].price_with_vat, items[0].price_without_vat, items[0].vat, items[0].vat_rate, items[0].price_with_vat_total));
            // 45.50 / 1.12 = 40.625 is stored as 40.62, and the VAT is the remainder, 4.88.
            Assert.Equal((40.62m, 4.88m, 45.5m), (items[1].price_without_vat, items[1].vat, items[1].price_with_vat_total));

            Assert.Contains("Vstupenka", pdf);
            // The receipt total is 242 + 45.50 = 287.50. Each VAT line shows base then VAT, with
            // the 21 % base being 2 × 100.
            Assert.Contains("CELKEM 287.50 CZK", pdf);
            Assert.Contains("21% 200.00 42.00 CZK", pdf);
            Assert.Contains("12% 40.62 4.88 CZK", pdf);
            Assert.Contains("HOTOVOST", pdf);

            // The second item has a non-numeric amount, so the whole sale is refused. The last
            // assertion shows that no receipt is stored, even for the valid first item.
            var malformed = Run("sell", "card", "Káva;1;45;12", "Čaj;jedna;30;12");
            Assert.Equal(1, malformed.code);
            Assert.Contains("Malformed item 'Čaj;jedna;30;12'", malformed.error);
            Assert.Equal(receipt.id, Db.GetLastReceipt().id);
        }

        [Fact]
        public void ReprintPrintsLastReceiptAgainWithLogo()
        {
            Assert.Equal(0, Run("set", "printReceipts", "false").code);
            Run("sell", "card", "Káva;3;40;12");
            Assert.Equal(0, Run("set", "printReceipts", "true").code);
            // A 40 × 10 PNG is written as AppData/logo.png before reprinting.
            using (var logo = new System.Drawing.Bitmap(40, 10)) logo.Save("AppData/logo.png", System.Drawing.Imaging.ImageFormat.Png);

            var pdf = RunPrinting(1, "reprint")[0];

            Assert.Contains("000001", pdf);
            // 3 × 40 = 120, paid by card, so the card label is printed.
            Assert.Contains("CELKEM 120.00 CZK", pdf);
            Assert.Contains("KARTOU", pdf);
        }

        [Fact]
        public void CloseReportsShiftAndNextSaleOpensNewOne()
        {
            Assert.Equal(0, Run("set", "printReceipts", "false").code);
            // Both sales fall in one shift. Cash takes 2 × 50 + 121 = 221, card takes 50 + 363 =
            // 413, and the total is 634.
            Run("sell", "cash", "Káva;2;50;12", "Vstupenka;1;121;21");
            const string longName = "Koncert Filharmonie - Plné vstupné na galerii";
            Run("sell", "card", "Káva;1;50;12", longName + ";1;363;21");
            long shiftId = Db.GetLastReceipt().shift_id;

            var pdf = RunPrinting(1, "close")[0];

            Assert.Contains("Káva 3 150.00 CZK", pdf);
            Assert.Contains("Vstupenka 1 121.00 CZK", pdf);
            // The 12 % line has base 133.92 and VAT 16.08, which add up to the 150 of Káva sales.
            // The 21 % line has base 100 + 300 = 400 and VAT 84.
            Assert.Contains("12% (základ 133.92) 16.08", pdf);
            Assert.Contains("21% (základ 400.00) 84.00", pdf);
            Assert.Contains("HOTOVOST 221.00 CZK", pdf);
            Assert.Contains("KARTOU 413.00 CZK", pdf);
            Assert.Contains("CELKEM 634.00 CZK", pdf);
            var lines = pdf.Split('\n');
            // Names in the close report are cut to their first 33 characters, and no longer line
            // starting with the name is printed.
            Assert.Contains(longName.Substring(0, 33), lines);
            Assert.DoesNotContain(lines, l => l.StartsWith("Koncert") && l.Length > 33);

            // The close ended the shift, so this sale opens a new one. Receipt numbers keep
            // counting across shifts, which gives 3.
            Run("sell", "cash", "Káva;1;50;12");
            Receipt next = Db.GetLastReceipt();
            Assert.NotEqual(shiftId, next.shift_id);
            Assert.Equal(3, next.number);
        }

        [Fact]
        public void ActivationIsRefusedAndPrintoutsStayStamped()
        {
            var prefix = FreePrefix();
            // A local LicenseServer on a free prefix answers the activation. The program reports
            // its 403 status and refusal text and exits with 1.
            using (new LicenseServer.LicenseServer(prefix))
            {
                var activation = Run("activate", "KEY-1234", prefix + "activate");
                Assert.Equal(1, activation.code);
                Assert.Contains("403", activation.error);
                Assert.Contains(LicenseServer.LicenseServer.Refusal, activation.error);
            }
            // The refused activation leaves no licence stored.
            Assert.Contains("No valid licence is stored.", Run("licence").output);

            var pdf = RunPrinting(1, "sell", "cash", "Káva;1;45;12")[0];
            // Without a licence the printout carries the NEPLATNÉ stamp. Line breaks are removed
            // before the check so the stamp is found even when it is laid out over several lines.
            Assert.Contains("NEPLATNÉ", pdf.Replace("\n", ""));
        }

        [Fact]
        public void NoOrUnknownCommandPrintsUsage()
        {
            // No arguments and an unknown command both exit with 1, and the unknown command also
            // prints the usage text.
            Assert.Equal(1, Run().code);
            var unknown = Run("dance");
            Assert.Equal(1, unknown.code);
            Assert.Contains("Usage:", unknown.output);
        }
    }
}
