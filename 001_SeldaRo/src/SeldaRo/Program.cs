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
        private const string Usage = @"Usage: SeldaRo.exe <command>
  set <key> <value>        store a setting
  get <key>                show a setting
  licence                  machine id and licence state
  activate <key> <url>     activate a licence online
  sell <cash|card> <name;amount;price with VAT;VAT %>...
                           store a receipt in the open shift and print it
  reprint                  print the last receipt and its tickets again
  close                    close the open shift and print its report";

        private static DbManager db;
        private static PrintingManager printingManager;

        private static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine(Usage);
                return 1;
            }
            try
            {
                Directory.CreateDirectory("AppData");
                db = new DbManager("AppData/seldaro.db");
                printingManager = new PrintingManager();
                printingManager.SetPrinterName(db.GetSetting("printerName"));
                printingManager.SetTicketPrinterName(db.GetSetting("ticketPrinterName"));
                printingManager.SetPrintReceipts(db.GetSetting("printReceipts") != "false");
                printingManager.SetPrintTickets(db.GetSetting("printTickets") != "false");
                printingManager.SetTicketMagicField(db.GetSetting("ticketMagicField"));
                printingManager.SetLicence(Licensing.IsLicenseValidNow(out _));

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
            try
            {
                state = Licensing.ActivateOnline(key, new Uri(url), printingManager.GetAppVersion());
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Activation refused: " + e.Message);
                return 1;
            }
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
                var parts = itemArg.Split(';');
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
            Receipt receipt = StoreReceipt(paymentMethod, items);
            printingManager.PrintReceipt(receipt.id, db);
            Console.WriteLine($"Receipt {receipt.number} stored: {items.Sum(i => i.price_with_vat_total):0.00} CZK");
            return 0;
        }

        private static ReceiptItem NewReceiptItem(string name, decimal amount, decimal price, decimal vatRate)
        {
            var item = new ReceiptItem(0) { name = name, amount = amount, price_with_vat = price, vat_rate = vatRate };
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
            var receipt = new Receipt
            {
                shift_id = db.GetOpenShift().id,
                number = db.GetNewReceiptNumber(),
                payment_method = paymentMethod,
                createdOn = DateTime.Now
            };
            db.ReceiptInsert(receipt);
            foreach (var item in items)
            {
                item.receipt_id = receipt.id;
                db.ReceiptItemInsert(item);
            }
            return receipt;
        }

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
            Shift shift = db.GetOpenShift();
            shift.closedOn = DateTime.Now;
            db.ShiftUpdate(shift);

            var products = new List<PrintReceiptProduct>();
            var vatRates = new List<PrintReceiptVatRate>();
            var paymentMethods = new List<PrintPaymentMethod>();
            foreach (var receipt in db.ReceiptsOfShift(shift.id))
            {
                foreach (var item in db.ReceiptItemsOfReceiptId(receipt.id))
                {
                    var product = products.FirstOrDefault(p => p.name == item.name);
                    if (product == null)
                    {
                        products.Add(product = new PrintReceiptProduct { name = item.name });
                    }
                    product.amount += item.amount;
                    product.amountWithVat += item.price_with_vat_total;

                    var vatName = item.vat_rate.ToString("0.##", CultureInfo.InvariantCulture) + "%";
                    var vatRate = vatRates.FirstOrDefault(v => v.name == vatName);
                    if (vatRate == null)
                    {
                        vatRates.Add(vatRate = new PrintReceiptVatRate { name = vatName, rate = item.vat_rate });
                    }
                    vatRate.amountWithVat += item.price_with_vat_total;
                    vatRate.taxBase += item.price_without_vat * item.amount;
                    vatRate.tax += item.vat;

                    var paymentMethod = paymentMethods.FirstOrDefault(p => p.name == receipt.payment_method);
                    if (paymentMethod == null)
                    {
                        paymentMethods.Add(paymentMethod = new PrintPaymentMethod { name = receipt.payment_method });
                    }
                    paymentMethod.amountWithVat += item.price_with_vat_total;
                }
            }
            printingManager.PrintShiftReport(shift, products, vatRates, paymentMethods);
            Console.WriteLine($"Shift {shift.id} closed: {paymentMethods.Sum(p => p.amountWithVat):0.00} CZK");
            return 0;
        }
    }
}
