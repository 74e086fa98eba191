using System;

namespace SeldaRo.Printing
{
    /// <summary>
    /// One ticket of a receipt as it is stored for (re)printing.
    /// </summary>
    public class TicketForPrinting
    {
        public long id;
        public long receipt_id;
        public string name;
        public string event_name;
        public string place_name;
        public string ticketset_name;
        public string price_name;
        public decimal price;
        public string ticket_name;
        public string currency;
        public DateTime? eventStart;
        public string code;
        public string ticketLayout;

        /// <summary>
        /// The event start for the printout; a missing start gives DateTime.MinValue.
        /// </summary>
        public DateTime GetEventStart()
        {
            return eventStart.GetValueOrDefault();
        }
    }
}
