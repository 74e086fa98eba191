/*
 * Plain data classes for events. Bellelor3Events pairs an event list with unpaged_count, and
 * Bellelor3EventDetail holds two lists of ticketsets, standing and seated, each carrying its own
 * list of Bellelor3Price. A Bellelor3Price holds no ticketset id, so Bellelor3PriceWrapper ties
 * one price to the ticketset it belongs to.
 */
using System;
using System.Collections.Generic;

namespace AlteTra.DataEntities
{
    public class Bellelor3Events 
    {
        public int unpaged_count;
        public List<Bellelor3Event> events;
    }
    public class Bellelor3Event
    {
        public int id;
        public string name;
        public DateTime start;
        public int active;
    }

    public class Bellelor3EventDetail{
        public int id;
        public string name;
        public List<Bellelor3StandingTicketset> standing_ticketsets;//vstupenky standing
        /// <summary>
        /// Bellelor3SeatsTicketsets has the same fields as Bellelor3StandingTicketset, so each kind
        /// of ticketset reaches its prices the same way.
        /// </summary>
        public List<Bellelor3SeatsTicketsets> seats_ticketsets; //vstupenky sedadlem
    }

    public class Bellelor3StandingTicketset 
    {
        public int id;
        public string name;
        public List<Bellelor3Price> prices;
    }
    public class Bellelor3SeatsTicketsets
    {
        public int id;
        public string name;
        public List<Bellelor3Price> prices;
    }

    public class Bellelor3Price {
        //ceník "bod vstupenky"
        public int id;
        public string name;
        public int people;
        public decimal no_vat_price;
        public string full_name;
    }
    public class Bellelor3PriceWrapper {
        public int ticketset_id;
        public Bellelor3Price price;
        //konstruktor
        public Bellelor3PriceWrapper(Bellelor3Price bellelor3Price, int ticketset_id) {
            // Only the reference is stored, so later changes to the price object also show through
            // the wrapper.
            this.price = bellelor3Price;
            this.ticketset_id = ticketset_id;
        }
    }
}
