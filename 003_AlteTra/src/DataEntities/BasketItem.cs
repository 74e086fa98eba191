using System.Collections.Generic;

namespace AlteTra.DataEntities
{
    /// <summary>
    /// Field names match the JSON keys one to one, so renaming a field breaks deserialization of
    /// basket items.
    /// </summary>
    public class Bellelor3BasketItem
    {
        //basketitem z bzuca (atributy):
        public int id;
        public string name;
        public int units;
        public decimal price;
        public bool offline_payments;
        public decimal no_vat_price;
        public int event_id;
        public string block_type;
        /// <summary>
        /// Seat data is kept untyped, so its keys and values are read as whatever the JSON holds.
        /// </summary>
        public IDictionary<string, object> seats;
        public int free;
        public string type;
        public string ticketset_type;
    }


    //seznam položek košíku
    public class Bellelor3BasketItems {
        public List<Bellelor3BasketItem> items;
        public Bellelor3BasketCoupon coupon;
        
    }

    

    /// <summary>
    /// Totals cover the whole basket, not a single item.
    /// </summary>
    public class Bellelor3BasketCoupon
    {
        public string code;
        public decimal total_price;//na kolik korun vychází celková cena (suma), zlevněná kupónem
        public decimal total_discount;//celková sleva v Kčs (suma), kterou získalo jejím uplatněním
        public decimal total_discount_no_vat;//celková sleva v Kčs bez DPH (suma), kterou získalo jejím uplatněním
    }
}
