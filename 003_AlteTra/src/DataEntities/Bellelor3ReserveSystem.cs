/*
 * Data shapes for reservation slots with their free count, for zones and what is assigned to them,
 * for the order id returned when an order is created, for the preset fields of an order create
 * request, and for what to apply to an order on fulfilment.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using Newtonsoft.Json;

namespace AlteTra.DataEntities
{
    //cache "slot" z bzuca
    public class Bellelor3Slot {
        public long id;
        public DateTime start;
        public DateTime end;
        /// <summary>
        /// The free count sits in a nested stats object, apart from capacity and used.
        /// </summary>
        public Bellelor3SlotStats stats;
        public long zone;
        public string category;
        public long capacity;
        public long used;
    }
    public class Bellelor3SlotStats {
        public long free;
    }
    //ticket slot
    public class Bellelor3TicketSlot {
        public long price_id;
        public long slot_id;
    }

    public class Bellelor3Zones
    {
        public List<Bellelor3Zone> zones;
    }
    public class Bellelor3Zone
    {
        public long id;
        public string name;
        public ZoneAssigments assignments;
    }
    public class ZoneAssigments {
        /// <summary>
        /// Events and prices are dynamic, so any shape fits, while ticketsets are plain ids. All
        /// three lists start empty.
        /// </summary>
        public List<dynamic> events = new List<dynamic>();
        public List<long> ticketsets = new List<long>();
        public List<dynamic> prices = new List<dynamic>();
    }
    //////////////ODPOVĚZ PŘI CREATE:
    class BellelorOrderResponse{
        public int order_id;
    }

    /// <summary>
    /// Every field starts with a preset value, so a new instance already has each field filled. The
    /// class has no access modifier, so it is internal to its assembly.
    /// </summary>
    class CreateOrderObject {
        public string language = "cs";
        public string payment_type = "admin";
        public string email = "jan.novak@shop.example";
        public string name = "Jan";
        public string surname = "Novak";
        public string company = "Example Company";
        public string address = "první<br>druhý";
        public string company_id = "123456789";
        public string tax_id = "CZ123456789";
        public string phone = "+420000000000";
        public string done_url = "";
        
    }
    
    ///////
    public class FullfillmentOfOrderData {
    public long order_id;
    /// <summary>
    /// Until it is set, this field holds 0, the shared value of CANCEL and UNPAID.
    /// </summary>
    public FulfillmentType fulfillmentType;
    public string paymentMethod;
    }


    /// <summary>
    /// CANCEL and UNPAID are both 0, so they compare equal and cannot be told apart. Only PAID is
    /// 1.
    /// </summary>
    public enum FulfillmentType {
      CANCEL = 0,
      UNPAID = CANCEL,
      PAID = 1
    }

}
