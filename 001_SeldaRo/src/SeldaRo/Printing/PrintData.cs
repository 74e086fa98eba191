/*
 * Plain containers handed to printing: a receipt with its items and header, and a shift report
 * whose per-product, per-VAT-rate and per-payment-method totals Program.Close builds.
 */
using System.Collections.Generic;
using SeldaRo.DataClasses;

namespace SeldaRo.Printing
{
    public class ReceiptForPrinting
    {
        public Receipt receipt;
        public List<ReceiptItem> receiptItems;
        public string header;
    }

    public class ShiftReportForPrinting
    {
        public Shift shift;
        public List<PrintReceiptProduct> products;
        public List<PrintReceiptVatRate> vatRates;
        public List<PrintPaymentMethod> paymentMethods;
    }

    /// <summary>
    /// A product of the shift report: its units sold and their price with VAT summed.
    /// </summary>
    public class PrintReceiptProduct
    {
        public string name;
        public decimal amount;
        public decimal amountWithVat;

        public decimal GetTotal()
        {
            return amountWithVat;
        }
    }

    /// <summary>
    /// One VAT group of the shift report; Close names it by the rate's text, e.g. "21%", and adds
    /// net base, tax and total with VAT into it.
    /// </summary>
    public class PrintReceiptVatRate
    {
        public string name;
        public decimal rate;
        public decimal amountWithVat;
        public decimal taxBase;
        public decimal tax;
    }

    public class PrintPaymentMethod
    {
        public string name;
        public decimal amountWithVat;
    }
}
