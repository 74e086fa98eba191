/*
 * Data classes for an order's detail, the tickets in it with their items and slots, its links, and
 * a small tree of event, standing ticketset and price list ids. Date fields are kept as strings.
 * GetCreatedOnDt, GetPaidOnDt and GetEventStart parse them with one fixed pattern that needs three
 * millisecond digits and an offset, and they return null when the text is null or does not match.
 * GetSlotsForDb joins a ticket's slot names into one text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace AlteTra.DataEntities
{
    public class Bellelor3EventsTicketsetsItem
    {
        public long id;//id eventu
        /// <summary>
        /// Starts as an empty list, so ticketsets can be added without a null check.
        /// </summary>
        public List<Bellelor3EventsTicketsetsStandingItem> ticketsets_standing = new List<Bellelor3EventsTicketsetsStandingItem>();
    }

    public class Bellelor3EventsTicketsetsStandingItem
    {
        public long id; // id ticketsetu
        public string name;
        public List<Bellelor3EventsTicketsetsStandingPriceItem> prices = new List<Bellelor3EventsTicketsetsStandingPriceItem>();
    }

    public class Bellelor3EventsTicketsetsStandingPriceItem
    {
        public long id;//id ceniku
        public string name;
    }

    public class Bellelor3OrderDetail
    {
        public string name;
        public string surname;
        public string company;
        public string address;
        public string company_id;
        public string tax_id;
        public string phone;
        public string email;
        public string language;
        public decimal price;
        public string currency;
        public string created_by;
        public string type;
        public int id;
        public string paid_on;
        public string created_on;
        public string status;

        /// <summary>
        /// Unlike links below, tickets has no initial value and stays null until it is set.
        /// </summary>
        public List<OrderTicket> tickets;

        public decimal tickets_discount;
        public decimal tickets_fee;

        public string coupon_code;

        public List<OrderLink> links = new List<OrderLink>();

        public DateTime? GetCreatedOnDt()
        {
            DateTimeOffset dt;
            // A value without milliseconds or without an offset such as +02:00 fails the exact
            // match and gives null, not an exception.
            if (DateTimeOffset.TryParseExact(created_on, "yyyy-MM-ddTHH:mm:ss.fffzzz", CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
            {
                // DateTime drops the offset and keeps the clock time as written, so 18:30 at
                // +02:00 stays 18:30.
                return dt.DateTime;
            }
            return null;
        }

        public DateTime? GetPaidOnDt()
        {
            DateTimeOffset dt;
            if (DateTimeOffset.TryParseExact(paid_on, "yyyy-MM-ddTHH:mm:ss.fffzzz", CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
            {
                return dt.DateTime;
            }
            return null;
        }
    }

    public class OrderTicket
    {
        public string name;
        public int event_id;
        public string event_name;
        public string event_start;
        public string block_name;
        public string ticketset_name;
        public string price_name;
        public List<OrderTicketItem> items;
        public List<OrderTicketSlot> slots;
        public string currency;
        public string price;
        public string price_base;
        public string price_vat;
        public string vat_type;

        /// <summary>
        /// Defaults to an empty string rather than null.
        /// </summary>
        public string place_name = "";

        public DateTime? GetEventStart()
        {
            DateTimeOffset dt;
            if (DateTimeOffset.TryParseExact(event_start, "yyyy-MM-ddTHH:mm:ss.fffzzz", CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
            {
                return dt.DateTime;
            }
            return null;
        }

        public string GetSlotsForDb()
        {
            // A null list and an empty list both give null, so an empty string is never returned.
            if (slots == null)
            {
                return null;
            }
            if (slots.Count == 0)
            {
                return null;
            }
            string output = string.Empty;
            // Slots named A, B and C give "A\r\nB\r\nC", with no trailing separator. The count of
            // each slot is not included.
            for (int i = 0; i < slots.Count; i++)
            {
                if(i != 0)
                {
                    output += "\r\n";
                }
                output += slots[i].name;
            }
            return output;
        }
    }

    public class OrderTicketItem
    {
        public string name;
        public string code;
        /// <summary>
        /// Price, VAT and type fields are nullable, so an item may leave out any of them.
        /// </summary>
        public decimal? price_base;
        public decimal? price;
        public decimal? price_vat;
        public int? vat_type;
        public string currency;
    }

    public class OrderLink {
        public int id;
        public string name;
        public string start;
        public string url;
    }

    public class OrderTicketSlot
    {
        public string name;
        public int count;
    }
}
