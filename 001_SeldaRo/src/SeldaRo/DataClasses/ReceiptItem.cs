/*
 * One line of a receipt: units, unit price with and without VAT, VAT rate, VAT for all units and
 * the total with VAT.
 */
namespace SeldaRo.DataClasses
{
    public class ReceiptItem
    {
        public long id;
        public long receipt_id;
        public string name;
        public decimal amount;
        public decimal price_without_vat;
        public decimal price_with_vat;
        public decimal vat;
        public decimal vat_rate;
        public decimal price_with_vat_total;

        /// <summary>
        /// The receipt id can be 0 at first; StoreReceipt sets it once the receipt exists.
        /// </summary>
        public ReceiptItem(long receipt_id)
        {
            this.receipt_id = receipt_id;
        }
    }
}
