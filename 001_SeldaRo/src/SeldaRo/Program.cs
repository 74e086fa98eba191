/*
 * Runs one command-line command per process against the local database in AppData/, with printing
 * set up from the stored settings and the licence state. Main fills the static db and
 * printingManager before it dispatches on the first argument. sell, reprint and close work only on
 * local receipts and shifts, while the shop commands sign in through the connector first. Failures
 * surface as exceptions, and Main turns them into a message on the error stream and exit code 1;
 * Answer converts the connector's null or false results into such exceptions. Order joins both
 * sides: a paid shop order is stored as a local receipt with its tickets, then printed.
 */
using AlteTra;
using AlteTra.DataEntities;
using Newtonsoft.Json;
using SeldaRo.DataClasses;
using SeldaRo.Printing;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace SeldaRo
{
    /// <summary>
    /// The start of the program: every run opens the data in AppData/ of the working folder, sets
    /// up the printing from the settings and the licence, then runs one command.
    /// </summary>
    internal class Program
    {
        /// <summary>
        /// Printed with exit code 1 when there are no arguments, or when no case matches the
        /// command name and argument count.
        /// </summary>
        private const string Usage = @"Usage: SeldaRo.exe <command>
  set <key> <value>        store a setting
  get <key>                show a setting
  licence                  machine id and licence state
  activate <key> <url>     activate a licence online
  sell <cash|card> <name;amount;price with VAT;VAT %>...
                           store a receipt in the open shift and print it
  reprint                  print the last receipt and its tickets again
  close                    close the open shift and print its report
  session                  the shop session
  events                   the shop's events with their ticket sets and prices
  event <id>               an event's ticket sets, prices and seats
  slots                    the time slots and zones
  basket                   the shop basket and its ticket slots
  basket add <price id>:<amount>...
  basket remove <item id> | basket clear | basket slot <slot id> <item id>
  order <cash|card> <email> <name> <surname> <phone>
                           order and pay the basket, print the receipt and tickets
  cancel <order id>        cancel a shop order";

        /// <summary>
        /// The message of each exception that Answer throws, shown by the catch in Main.
        /// </summary>
        private const string ShopRefused = "The shop refused the call or did not answer; see AppData/Bellelor3Logs.";

        /// <summary>
        /// Main sets db and printingManager before any command runs, and the command methods use
        /// them without null checks; shop is set only inside Shop.
        /// </summary>
        private static DbManager db;
        private static PrintingManager printingManager;
        private static BellelorConnector shop;

        /// <summary>
        /// Returns the process exit code: 0 on success, 1 for a usage error or for any exception,
        /// which is caught here so that none escapes.
        /// </summary>
        private static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine(Usage);
                return 1;
            }
            try
            {
                // The database path is relative to the working directory, so this folder must
                // exist before DbManager opens the file; CreateDirectory does nothing when it
                // already exists.
                Directory.CreateDirectory("AppData");
                db = new DbManager("AppData/seldaro.db");
                printingManager = new PrintingManager();
                printingManager.SetPrinterName(db.GetSetting("printerName"));
                printingManager.SetTicketPrinterName(db.GetSetting("ticketPrinterName"));
                // Printing stays on unless the setting is exactly "false": a missing setting
                // (null) or a value such as "no" both leave it on.
                printingManager.SetPrintReceipts(db.GetSetting("printReceipts") != "false");
                printingManager.SetPrintTickets(db.GetSetting("printTickets") != "false");
                printingManager.SetTicketMagicField(db.GetSetting("ticketMagicField"));
                // Only whether the licence is valid now is passed on; the expiry date is
                // discarded.
                printingManager.SetLicence(Licensing.IsLicenseValidNow(out _));

                // Each when guard checks the argument count, so for example "get" without a key
                // falls through to the usage text. Shop commands are passed on without a count
                // check because Shop checks the counts itself.
                switch (args[0])
                {
                    case "set" when args.Length == 3:
                        db.SetSetting(args[1], args[2]);
                        Console.WriteLine($"{args[1]} = {args[2]}");
                        return 0;
                    case "get" when args.Length == 2:
                        Console.WriteLine(db.GetSetting(args[1]));
                        return 0;
                    case "licence" when args.Length == 1:
                        return ShowLicence();
                    case "activate" when args.Length == 3:
                        return Activate(args[1], args[2]);
                    case "sell" when args.Length >= 3:
                        return Sell(args[1], args.Skip(2));
                    case "reprint" when args.Length == 1:
                        return Reprint();
                    case "close" when args.Length == 1:
                        return Close();
                    case "session":
                    case "events":
                    case "event":
                    case "slots":
                    case "basket":
                    case "order":
                    case "cancel":
                        return Shop(args);
                    default:
                        Console.WriteLine(Usage);
                        return 1;
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }
        }

        /// <summary>
        /// Exits with 0 whether or not a valid licence is stored; only the printed text differs.
        /// </summary>
        private static int ShowLicence()
        {
            Console.WriteLine("Machine id: " + Licensing.GetOrCreateMachineId());
            if (Licensing.IsLicenseValidNow(out DateTime validUntil))
            {
                Console.WriteLine("Licence valid until " + validUntil.ToString("yyyy-MM-dd HH:mm"));
                return 0;
            }
            Console.WriteLine("No valid licence is stored.");
            return 0;
        }

        private static int Activate(string key, string url)
        {
            LicenseState state;
            // The Uri is built inside the try, so a malformed URL is also reported as a refused
            // activation.
            try
            {
                state = Licensing.ActivateOnline(key, new Uri(url), printingManager.GetAppVersion());
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Activation refused: " + e.Message);
                return 1;
            }
            // ValidUntilUtc is converted to local time and shown in the same format as the licence
            // command uses.
            Console.WriteLine("Licence valid until " + state.ValidUntilUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm"));
            return 0;
        }

        /// <summary>
        /// Every item is parsed before anything is stored, so a malformed one stores nothing.
        /// </summary>
        private static int Sell(string paymentMethod, IEnumerable<string> itemArgs)
        {
            var items = new List<ReceiptItem>();
            foreach (var itemArg in itemArgs)
            {
                // Each argument is "name;amount;price with VAT;VAT %". For example
                // "Coffee;2;45.50;21" gives amount 2, a unit price of 45.50 with VAT and a rate of
                // 21. The numbers use the invariant culture, so the decimal separator is a dot
                // whatever the machine's culture is.
                var parts = itemArg.Split(';');
                // Exactly four parts are required, so a name that contains ';' splits into too
                // many parts and is rejected; a name made only of spaces is rejected too.
                if (parts.Length != 4 || parts[0].Trim() == ""
                    || !decimal.TryParse(parts[1], NumberStyles.Number, CultureInfo.InvariantCulture, out decimal amount)
                    || !decimal.TryParse(parts[2], NumberStyles.Number, CultureInfo.InvariantCulture, out decimal price)
                    || !decimal.TryParse(parts[3], NumberStyles.Number, CultureInfo.InvariantCulture, out decimal vatRate))
                {
                    Console.Error.WriteLine($"Malformed item '{itemArg}', expected name;amount;price with VAT;VAT %");
                    return 1;
                }
                items.Add(NewReceiptItem(parts[0], amount, price, vatRate));
            }
            // PrintReceipt gets only the receipt id and db, so the receipt has to be stored before
            // it is printed.
            Receipt receipt = StoreReceipt(paymentMethod, items);
            printingManager.PrintReceipt(receipt.id, db);
            // The total is price times amount summed over the items, e.g. 2 × 45.50 = 91.00 for
            // the coffee example.
            Console.WriteLine($"Receipt {receipt.number} stored: {items.Sum(i => i.price_with_vat_total):0.00} CZK");
            return 0;
        }

        /// <summary>
        /// Derives the stored figures from the unit price with VAT. For 45.50 at 21 %: without VAT
        /// 45.50 / 1.21 = 37.6033…, rounded to 37.60; VAT for 2 units (45.50 − 37.60) × 2 = 15.80;
        /// total 91.00.
        /// </summary>
        private static ReceiptItem NewReceiptItem(string name, decimal amount, decimal price, decimal vatRate)
        {
            var item = new ReceiptItem(0) { name = name, amount = amount, price_with_vat = price, vat_rate = vatRate };
            // Math.Round on a decimal rounds halves to even by default, so a net price of 10.125
            // becomes 10.12. Only the net unit price is rounded; VAT is the remainder, so net plus
            // VAT equals the price with VAT exactly.
            item.price_without_vat = Math.Round(price / (1 + vatRate / 100), 2);
            item.vat = (price - item.price_without_vat) * amount;
            item.price_with_vat_total = price * amount;
            return item;
        }

        /// <summary>
        /// A new receipt with the next number in the open shift, with its items.
        /// </summary>
        private static Receipt StoreReceipt(string paymentMethod, List<ReceiptItem> items)
        {
            // shift_id comes from the open shift and number from the database's next receipt
            // number.
            var receipt = new Receipt
            {
                shift_id = db.GetOpenShift().id,
                number = db.GetNewReceiptNumber(),
                payment_method = paymentMethod,
                createdOn = DateTime.Now
            };
            // The receipt is inserted before its items, and each item takes receipt.id as it
            // stands after ReceiptInsert.
            db.ReceiptInsert(receipt);
            foreach (var item in items)
            {
                item.receipt_id = receipt.id;
                db.ReceiptItemInsert(item);
            }
            return receipt;
        }

        /// <summary>
        /// Prints the most recent receipt, then each ticket stored for it. Sell stores no tickets,
        /// so for a receipt from sell the message reports 0 ticket(s).
        /// </summary>
        private static int Reprint()
        {
            Receipt receipt = db.GetLastReceipt();
            if (receipt == null)
            {
                Console.Error.WriteLine("There is no receipt yet.");
                return 1;
            }
            printingManager.PrintReceipt(receipt.id, db);
            var tickets = db.GetTicketsForPrintingForReceiptId(receipt.id);
            foreach (var ticket in tickets)
            {
                printingManager.PrintTicket(ticket);
            }
            Console.WriteLine($"Receipt {receipt.number} printed again with {tickets.Count} ticket(s).");
            return 0;
        }

        /// <summary>
        /// Closes the open shift and prints its report, summed from its receipts and their items.
        /// </summary>
        private static int Close()
        {
            // The shift is marked closed and saved before the report is built, so a failure in the
            // printing after this still leaves the shift closed.
            Shift shift = db.GetOpenShift();
            shift.closedOn = DateTime.Now;
            db.ShiftUpdate(shift);

            // The same items are grouped three ways: by product name, by VAT rate and by the
            // receipt's payment method. Each list keeps the order in which its keys first appear.
            var products = new List<PrintReceiptProduct>();
            var vatRates = new List<PrintReceiptVatRate>();
            var paymentMethods = new List<PrintPaymentMethod>();
            foreach (var receipt in db.ReceiptsOfShift(shift.id))
            {
                foreach (var item in db.ReceiptItemsOfReceiptId(receipt.id))
                {
                    // Items with the same name merge across receipts whatever their price; two
                    // receipts that each have 2 units of Coffee give one product with amount 4.
                    var product = Entry(products, p => p.name == item.name, () => new PrintReceiptProduct { name = item.name });
                    product.amount += item.amount;
                    product.amountWithVat += item.price_with_vat_total;

                    // The rate is keyed by its text, so 21 and 21.00 both become "21%" and 12.5
                    // becomes "12.5%"; rates that differ only in trailing zeros merge.
                    var vatName = item.vat_rate.ToString("0.##", CultureInfo.InvariantCulture) + "%";
                    var vatRate = Entry(vatRates, v => v.name == vatName, () => new PrintReceiptVatRate { name = vatName, rate = item.vat_rate });
                    vatRate.amountWithVat += item.price_with_vat_total;
                    // The tax base multiplies the rounded net unit price by the units, the same
                    // figures from which NewReceiptItem derived vat.
                    vatRate.taxBase += item.price_without_vat * item.amount;
                    vatRate.tax += item.vat;

                    // Payment methods are matched by exact string, so "cash" and "Cash" become
                    // separate entries.
                    var paymentMethod = Entry(paymentMethods, p => p.name == receipt.payment_method, () => new PrintPaymentMethod { name = receipt.payment_method });
                    paymentMethod.amountWithVat += item.price_with_vat_total;
                }
            }
            printingManager.PrintShiftReport(shift, products, vatRates, paymentMethods);
            // Each item adds its total to exactly one payment method, so this sum equals the
            // shift's full takings; a shift without receipts prints 0.00.
            Console.WriteLine($"Shift {shift.id} closed: {paymentMethods.Sum(p => p.amountWithVat):0.00} CZK");
            return 0;
        }

        /// <summary>
        /// The entry of the list that matches, added first when there is none.
        /// </summary>
        private static T Entry<T>(List<T> list, Func<T, bool> match, Func<T> create)
        {
            // A linear search per item. The null test relies on T being a reference type, as it is
            // for every caller here.
            var entry = list.FirstOrDefault(match);
            if (entry == null)
            {
                entry = create();
                list.Add(entry);
            }
            return entry;
        }

        /// <summary>
        /// The shop commands; each first signs in to the shop and stops when that fails.
        /// </summary>
        private static int Shop(string[] args)
        {
            // The connector is built anew from the shop settings on each shop command and writes
            // its logs into the AppData folder given as the last argument.
            shop = new BellelorConnector(db.GetSetting("shopServer"), db.GetSetting("shopLogin"), db.GetSetting("shopPassword"),
                db.GetSetting("shopLang"), db.GetSetting("shopRole"), "AppData/Bellelor3Logs");
            // A null bearer means the sign-in failed, and then no shop call is tried.
            if (shop.GetBearer() == null)
            {
                Console.Error.WriteLine("Signing in to the shop failed (settings shopServer, shopLogin, shopPassword).");
                return 1;
            }
            // The basket subcommand becomes part of the switch key: "basket add 12:2" is
            // dispatched as "basket add", while a plain "basket" stays as it is.
            switch (args[0] == "basket" && args.Length > 1 ? "basket " + args[1] : args[0])
            {
                case "session" when args.Length == 1:
                    var session = Answer(shop.GetSession());
                    Console.WriteLine($"Session {session.status}, test {session.test}: {session.response}");
                    return 0;
                case "events" when args.Length == 1:
                    return ShowEvents();
                case "event" when args.Length == 2:
                    // int.Parse throws on an id that is not a number, and Main reports that as an
                    // error.
                    int eventId = int.Parse(args[1]);
                    var detail = Answer(shop.GetEventDetail(eventId));
                    Console.WriteLine($"{detail.id} {detail.name}");
                    foreach (var ticketset in detail.standing_ticketsets)
                        ShowPrices("standing", ticketset.id, ticketset.name, ticketset.prices);
                    foreach (var ticketset in detail.seats_ticketsets)
                        ShowPrices("seats", ticketset.id, ticketset.name, ticketset.prices);
                    // The seats are printed as raw JSON of whatever object the connector returns.
                    Console.WriteLine("Seats: " + JsonConvert.SerializeObject(Answer(shop.GetSeatsOfEventId(eventId))));
                    return 0;
                case "slots" when args.Length == 1:
                    ShowSlots(Answer(shop.GetSlots()));
                    foreach (var zone in Answer(shop.GetZones()).zones)
                        Console.WriteLine($"Zone {zone.id} {zone.name}: ticket sets {string.Join(", ", zone.assignments.ticketsets)}");
                    return 0;
                case "basket" when args.Length == 1:
                    return ShowBasket();
                case "basket add" when args.Length > 2:
                    var localBasket = new LocalBasket();
                    // Each argument is "price id:amount", e.g. "12:2" adds two units of price 12;
                    // an argument without a colon throws, and Main reports it.
                    foreach (var priceAmount in args.Skip(2).Select(a => a.Split(':')))
                    {
                        localBasket.items.Add(new LocalBasketItem { price_id = int.Parse(priceAmount[0]), amount = int.Parse(priceAmount[1]) });
                    }
                    Answer(shop.PostIntoBasket(localBasket.GetJson()));
                    return ShowBasket();
                case "basket remove" when args.Length == 3:
                    shop.DeleteFromBasket(int.Parse(args[2]));
                    return ShowBasket();
                case "basket clear" when args.Length == 2:
                    Answer(shop.ClearBasket());
                    return ShowBasket();
                case "basket slot" when args.Length == 4:
                    // The JSON is written by hand, and parsing both ids as long first keeps
                    // anything but a number out of it: "basket slot 7 42" sends
                    // [{"slot_id":7,"ticket_id":42}].
                    Answer(shop.PostTicketSlots($"[{{\"slot_id\":{long.Parse(args[2])},\"ticket_id\":{long.Parse(args[3])}}}]"));
                    return ShowBasket();
                case "order" when args.Length == 6:
                    return Order(args[1], args[2], args[3], args[4], args[5]);
                case "cancel" when args.Length == 2:
                    // Cancelling sets the order's fulfilment to UNPAID; no local receipt is
                    // touched.
                    var cancel = new FullfillmentOfOrderData { order_id = long.Parse(args[1]), fulfillmentType = FulfillmentType.UNPAID };
                    Answer(shop.SetFulfillmentOfOrder(cancel));
                    Console.WriteLine($"Order {cancel.order_id} cancelled.");
                    return 0;
                default:
                    Console.WriteLine(Usage);
                    return 1;
            }
        }

        /// <summary>
        /// The connector answers null when a call fails; that stops the command.
        /// </summary>
        private static T Answer<T>(T answer) where T : class
        {
            // Turns a null answer into an exception, so callers can use the result without checks,
            // and Main reports ShopRefused with exit code 1.
            return answer ?? throw new InvalidOperationException(ShopRefused);
        }

        /// <summary>
        /// The same rule applied to calls that answer with a success flag.
        /// </summary>
        private static void Answer(bool done)
        {
            if (!done) throw new InvalidOperationException(ShopRefused);
        }

        private static int ShowEvents()
        {
            var events = Answer(shop.GetEvents());
            // The ticket sets come in a separate list and are matched to the events by id below.
            var ticketsets = Answer(shop.GetEventsTicketsetsItems());
            Console.WriteLine($"{events.events.Count} of {events.unpaged_count} events");
            foreach (var e in events.events)
            {
                Console.WriteLine($"{e.id} {e.start:yyyy-MM-dd HH:mm} {e.name}{(e.active == 1 ? "" : " (inactive)")}");
                // Only the standing ticket sets are listed here; the seated ones appear only under
                // the event command.
                foreach (var ticketset in ticketsets.Where(t => t.id == e.id).SelectMany(t => t.ticketsets_standing))
                {
                    Console.WriteLine($"  ticket set {ticketset.id} {ticketset.name}: " + string.Join(", ", ticketset.prices.Select(p => $"price {p.id} {p.name}")));
                }
            }
            return 0;
        }

        private static void ShowPrices(string kind, int id, string name, List<Bellelor3Price> prices)
        {
            Console.WriteLine($"  {kind} ticket set {id} {name}");
            foreach (var price in prices)
                Console.WriteLine($"    price {price.id} {price.full_name}: {price.no_vat_price:0.00} without VAT, {price.people} people");
        }

        private static void ShowSlots(List<Bellelor3Slot> slots)
        {
            foreach (var slot in slots)
                Console.WriteLine($"Slot {slot.id} {slot.start:yyyy-MM-dd HH:mm}-{slot.end:HH:mm} zone {slot.zone}: {slot.stats.free} of {slot.capacity} free");
        }

        private static int ShowBasket()
        {
            var basket = Answer(shop.GetBasket());
            foreach (var item in basket.items)
                Console.WriteLine($"Item {item.id} {item.name}: {item.units} x {item.price:0.00}");
            // The total is units times unit price, summed over all items.
            Console.WriteLine($"{basket.items.Count} item(s), {basket.items.Sum(i => i.units * i.price):0.00} in all");
            var ticketSlots = Answer(shop.GetTicketSlots());
            // Slots are fetched only when some basket ticket has one, and only for those slot ids.
            if (ticketSlots.Count > 0)
            {
                ShowSlots(Answer(shop.GetSlots(ticketSlots.Select(t => t.slot_id).ToList())));
            }
            return 0;
        }

        /// <summary>
        /// Orders the basket, pays it, then stores the paid tickets as a receipt with one item per
        /// ticket and the tickets for printing, and prints them.
        /// </summary>
        private static int Order(string paymentMethod, string email, string name, string surname, string phone)
        {
            // The order is created, then marked paid with the given payment method, then read
            // back. Each step stops the command when the shop refuses it.
            long orderId = shop.CreateOrder(email, name, surname, phone) ?? throw new InvalidOperationException(ShopRefused);
            Answer(shop.SetFulfillmentOfOrder(new FullfillmentOfOrderData { order_id = orderId, fulfillmentType = FulfillmentType.PAID, paymentMethod = paymentMethod }));
            var order = Answer(shop.GetBellelorOrderDetail(orderId));

            // One pair per ticket item. Each pair becomes one receipt item with amount 1 and one
            // printable ticket, so the two counts match.
            var ticketItems = order.tickets.SelectMany(ticket => ticket.items.Select(item => (ticket, item))).ToList();
            // Missing prices, VAT and rate from the shop become 0. vat_type goes into vat_rate,
            // and VAT is the shop's own figure, not derived as in NewReceiptItem.
            Receipt receipt = StoreReceipt(paymentMethod, ticketItems.Select(t => new ReceiptItem(0)
            {
                name = t.ticket.name,
                amount = 1,
                price_without_vat = t.item.price_base ?? 0,
                price_with_vat = t.item.price ?? 0,
                vat = t.item.price_vat ?? 0,
                vat_rate = t.item.vat_type ?? 0,
                price_with_vat_total = t.item.price ?? 0
            }).ToList());
            // The layout setting is read once, and the same value is stored on each ticket of this
            // order.
            var ticketLayout = db.GetSetting("ticketLayout");
            var tickets = ticketItems.Select(t => new TicketForPrinting
            {
                receipt_id = receipt.id,
                name = t.ticket.name,
                event_name = t.ticket.event_name,
                place_name = t.ticket.place_name,
                ticketset_name = t.ticket.ticketset_name,
                price_name = t.ticket.price_name,
                ticket_name = t.item.name,
                price = t.item.price ?? 0,
                currency = t.item.currency,
                code = t.item.code,
                eventStart = t.ticket.GetEventStart(),
                ticketLayout = ticketLayout
            }).ToList();
            // The tickets are stored with the receipt's id, which is how Reprint finds them later.
            tickets.ForEach(db.TicketForPrintingInsert);

            // The receipt is printed before the tickets.
            printingManager.PrintReceipt(receipt.id, db);
            tickets.ForEach(printingManager.PrintTicket);
            Console.WriteLine($"Order {orderId} paid: receipt {receipt.number}, {tickets.Count} ticket(s), codes {string.Join(", ", tickets.Select(t => t.code))}");
            return 0;
        }
    }
}
