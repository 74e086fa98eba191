/*
 * Drives the start program's shop commands end to end against a Bellelor3Server started in-process
 * on a fresh prefix, then checks what was stored and printed. These commands are basket, order,
 * cancel and browsing. xUnit builds a new instance per test, so every test gets its own server
 * with empty baskets and counters. That is why basket item ids, order ids and ticket codes start
 * at 1 here. The constructor points the program's settings at that server, and Dispose stops the
 * server before the base Dispose runs.
 */
using System;
using System.Linq;
using AlteTra;
using SeldaRo.DataClasses;
using Xunit;

namespace SeldaRo.Tests
{
    /// <summary>
    /// The start's shop commands against the shop API stand-in, hosted in-process.
    /// </summary>
    public class ShopTests : SeldaRoRun
    {
        /// <summary>
        /// Ticket template stored as the ticketLayout setting; the order test checks that the
        /// stored ticket carries exactly this text.
        /// </summary>
        private const string Layout = "{UDALOST_NAZEV}{NOVY_RADEK}{UDALOST_ZACATEK_DATUM_A_CAS_DMR_HH_MM}{NOVY_RADEK}{CENA} {CENA_MENA}{QR}{NOVY_RADEK}{VSTUPENKA_NAZEV}";
        private readonly string prefix;
        private readonly Bellelor3Server.Bellelor3Server server;

        public ShopTests()
        {
            prefix = FreePrefix();
            server = new Bellelor3Server.Bellelor3Server(prefix);
            // These settings point the program at this test's server and its catalogue user. Each
            // one must be accepted with exit code 0, so a broken setting fails the test during
            // setup rather than in a later step.
            foreach (var setting in new[] { ("shopServer", prefix), ("shopLogin", "pokladna"), ("shopPassword", "heslo123"), ("shopLang", "cs"), ("shopRole", "dealer"), ("ticketLayout", Layout) })
            {
                Assert.Equal(0, Run("set", setting.Item1, setting.Item2).code);
            }
        }

        public override void Dispose()
        {
            // The server's listener is closed first, before the base Dispose runs.
            server.Dispose();
            base.Dispose();
        }

        [Fact]
        public void OrderStoresAndPrintsReceiptAndTickets()
        {
            // Price 200 costs 121 with VAT and price 100 costs 250. The listing shows price 200 as
            // item 1 with 2 units.
            Assert.Contains("Item 1 Prohlídka dospělý: 2 x 121.00", Run("basket", "add", "200:2", "100:1").output);

            // Four printouts are expected. pdfs[0] is the receipt, and pdfs[1] and pdfs[3] hold
            // the tickets with codes 1 and 3.
            var pdfs = RunPrinting(4, "order", "cash", "jan@example.cz", "Jan", "Novák", "777123456");

            Receipt receipt = Db.GetLastReceipt();
            var items = Db.ReceiptItemsOfReceiptId(receipt.id);
            // Each unit becomes its own receipt line. Each garden unit at 121 splits into 100 plus
            // 21 VAT. Hamlet at 250 splits into 225.23 plus 24.77 at 11 %. The receipt total is
            // therefore 2 × 121 + 250 = 492.
            Assert.Equal(new[] { ("Prohlídka zahrady - Dospělý", 21m, 21m, 100m), ("Prohlídka zahrady - Dospělý", 21m, 21m, 100m), ("Hamlet - Plné", 11m, 24.77m, 225.23m) },
                items.Select(i => (i.name, i.vat_rate, i.vat, i.price_without_vat)));
            var tickets = Db.GetTicketsForPrintingForReceiptId(receipt.id);
            // Codes come from the server's counter, padded to ten digits, so a fresh server hands
            // out 1 to 3 in basket order.
            Assert.Equal(new[] { "0000000001", "0000000002", "0000000003" }, tickets.Select(t => t.code));
            Assert.Equal(("Hamlet", "Velký sál", new DateTime(2027, 1, 15, 19, 0, 0), Layout), (tickets[2].event_name, tickets[2].place_name, tickets[2].eventStart.Value, tickets[2].ticketLayout));

            Assert.Contains("CELKEM 492.00 CZK", pdfs[0]);
            Assert.Contains("Prohlídka zahrady", pdfs[1]);
            Assert.Contains("121 CZK", pdfs[1]);
            Assert.Contains("0000000001", pdfs[1]);
            Assert.Contains("Hamlet", pdfs[3]);
            Assert.Contains("15.01.2027 19:00", pdfs[3]);
            Assert.Contains("0000000003", pdfs[3]);
            // An order empties the shop basket.
            Assert.Contains("0 item(s)", Run("basket").output);
        }

        [Fact]
        public void FixedLayoutAndTicketsOff()
        {
            // With receipt printing off, the single printout is the ticket. With ticketMagicField
            // set, its text shows a fixed venue line and a one-decimal price instead of the Layout
            // placeholders.
            Run("set", "printReceipts", "false");
            Run("set", "ticketMagicField", "xxx");
            Run("basket", "add", "101:1");
            var pdf = RunPrinting(1, "order", "card", "jan@example.cz", "Jan", "Novák", "777")[0];
            Assert.Contains("Divadlo Lanralin", pdf);
            Assert.Contains("150.0 CZK", pdf);

            // With ticket printing also off, the order prints nothing, yet its one ticket is still
            // stored for the receipt.
            Run("set", "printTickets", "false");
            Run("basket", "add", "101:1");
            RunPrinting(0, "order", "card", "jan@example.cz", "Jan", "Novák", "777");
            Assert.Single(Db.GetTicketsForPrintingForReceiptId(Db.GetLastReceipt().id));
        }

        [Fact]
        public void CancelAndRefusals()
        {
            Run("set", "printReceipts", "false");
            Run("set", "printTickets", "false");
            Run("basket", "add", "100:1");
            // This is the first order on the fresh server, hence id 1.
            Assert.Contains("Order 1 paid", Run("order", "cash", "jan@example.cz", "Jan", "Novák", "777").output);

            Assert.Equal(0, Run("cancel", "1").code);
            // A separate connector reads the order from the server to confirm that the cancel
            // reached the shop.
            var connector = new BellelorConnector(prefix, "pokladna", "heslo123", "cs", "dealer", "AppData/Bellelor3Logs");
            connector.GetBearer();
            Assert.Equal("cancelled", connector.GetBellelorOrderDetail(1).status);

            // Price 999 is not in the catalogue, so adding it exits with 1. The basket stays
            // empty, which makes the next order one the shop refuses.
            Assert.Equal(1, Run("basket", "add", "999:1").code);
            var emptyBasket = Run("order", "cash", "jan@example.cz", "Jan", "Novák", "777");
            Assert.Equal(1, emptyBasket.code);
            Assert.Contains("The shop refused", emptyBasket.error);

            // A wrong stored password makes sign-in fail, and the session command reports this
            // with exit code 1.
            Run("set", "shopPassword", "wrong");
            var signIn = Run("session");
            Assert.Equal(1, signIn.code);
            Assert.Contains("Signing in to the shop failed", signIn.error);
        }

        [Fact]
        public void BrowseAndBasketCommands()
        {
            var events = Run("events").output;
            Assert.Contains("2 of 2 events", events);
            Assert.Contains("ticket set 20 Prohlídka: price 200 Dospělý, price 201 Rodina", events);
            Assert.Contains("seats ticket set 11 Balkon", Run("event", "1").output);
            Assert.Contains("Zone 2 Skleník", Run("slots").output);
            Assert.Contains("Session ok", Run("session").output);

            Run("basket", "add", "200:1", "100:1");
            // Slot 500 has capacity 2, so assigning basket item 1 to it in zone 1 leaves one place
            // free.
            Assert.Contains("Slot 500 2027-05-01 10:00-11:00 zone 1: 1 of 2 free", Run("basket", "slot", "500", "1").output);
            Assert.DoesNotContain("Item 1", Run("basket", "remove", "1").output);
            Assert.Contains("0 item(s)", Run("basket", "clear").output);
        }
    }
}
