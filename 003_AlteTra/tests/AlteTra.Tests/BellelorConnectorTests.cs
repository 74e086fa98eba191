using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using AlteTra.DataEntities;
using Xunit;

namespace AlteTra.Tests
{
    /// <summary>
    /// The connector against the shop API stand-in, hosted in-process on a free loopback port.
    /// </summary>
    public class BellelorConnectorTests : IDisposable
    {
        /// <summary>
        /// Base URL of the in-process server, on a free loopback port.
        /// </summary>
        private readonly string prefix;
        /// <summary>
        /// Unique temporary folder for the connector's logs, removed in Dispose if it was created.
        /// </summary>
        private readonly string logPath = Path.Combine(Path.GetTempPath(), "bellelor-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Not readonly, because UnknownBearerIsClearedAndSignedInAgain replaces the server.
        /// </summary>
        private Bellelor3Server.Bellelor3Server server;

        public BellelorConnectorTests()
        {
            // Binding to port 0 lets the system pick a free port. The probe stops at once so the
            // server can listen on that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            prefix = $"http://127.0.0.1:{((IPEndPoint) probe.LocalEndpoint).Port}/";
            probe.Stop();
            server = new Bellelor3Server.Bellelor3Server(prefix);
        }

        public void Dispose()
        {
            server.Dispose();
            if (Directory.Exists(logPath)) Directory.Delete(logPath, true);
        }

        /// <summary>
        /// Builds a connector for the catalogue user and signs in through GetBearer. With a wrong
        /// password the connector is left without a bearer.
        /// </summary>
        private BellelorConnector SignedIn(string password = "heslo123")
        {
            var connector = new BellelorConnector(prefix, "pokladna", password, "cs", "dealer", logPath);
            connector.GetBearer();
            return connector;
        }

        /// <summary>
        /// Builds a one-item basket in the JSON form that BasketJson checks.
        /// </summary>
        private static string Basket(int priceId, int amount)
        {
            return new LocalBasket { items = { new LocalBasketItem { price_id = priceId, amount = amount } } }.GetJson();
        }

        [Fact]
        public void SignIn()
        {
            var connector = SignedIn();
            Assert.NotNull(connector.GetBearer());
            var session = connector.GetSession();
            Assert.Equal(("ok", "pokladna"), (session.status, session.response));

            // A refused sign-in gives a null bearer, and the session call then returns null as
            // well.
            var wrong = SignedIn("wrong");
            Assert.Null(wrong.GetBearer());
            Assert.Null(wrong.GetSession());
        }

        [Fact]
        public void BrowseEventsTicketsetsAndSeats()
        {
            var connector = SignedIn();

            var events = connector.GetEvents();
            Assert.Equal(2, events.unpaged_count);
            // Events come back in catalogue order, and unpaged_count holds the total before
            // paging.
            Assert.Equal(new[] { "Hamlet", "Prohlídka zahrady" }, events.events.Select(e => e.name));
            Assert.Equal(new DateTime(2027, 1, 15, 19, 0, 0), events.events[0].start);

            var ticketsets = connector.GetEventsTicketsetsItems();
            Assert.Equal(new long[] { 200, 201 }, ticketsets.Single(t => t.id == 2).ticketsets_standing.Single().prices.Select(p => p.id));

            var detail = connector.GetEventDetail(1);
            Assert.Equal("Přízemí", detail.standing_ticketsets.Single().name);
            // Price 100 costs 225.23 without VAT and admits one person.
            Assert.Equal((100, 225.23m, 1), (detail.standing_ticketsets[0].prices[0].id, detail.standing_ticketsets[0].prices[0].no_vat_price, detail.standing_ticketsets[0].prices[0].people));
            Assert.Equal(110, detail.seats_ticketsets.Single().prices.Single().id);

            var seats = (IDictionary<string, object>) connector.GetSeatsOfEventId(1);
            Assert.Equal(1, seats["event_id"]);
            Assert.Equal(2, ((System.Collections.ICollection) seats["seats"]).Count);
            // For an unknown event id the server answers 404, and the connector returns null.
            Assert.Null(connector.GetEventDetail(99));
        }

        [Fact]
        public void BasketAddRemoveClearAndSlots()
        {
            var connector = SignedIn();
            Assert.True(connector.PostIntoBasket(new LocalBasket { items = { new LocalBasketItem { price_id = 200, amount = 2 }, new LocalBasketItem { price_id = 100, amount = 1 } } }.GetJson()));
            // Adding a price already in the basket adds its units to the same item, so price 200
            // ends with 3 units. The unknown price 999 is refused.
            Assert.True(connector.PostIntoBasket(Basket(200, 1)));
            Assert.False(connector.PostIntoBasket(Basket(999, 1)));

            var items = connector.GetBasket().items;
            Assert.Equal(new[] { ("Prohlídka dospělý", 3, 121m, 100m), ("Plné vstupné", 1, 250m, 225.23m) }, items.Select(i => (i.name, i.units, i.price, i.no_vat_price)));

            // Assigns slot 500 to basket item items[0], identified by its id.
            Assert.True(connector.PostTicketSlots($"[{{\"slot_id\":500,\"ticket_id\":{items[0].id}}}]"));
            Assert.Equal((200L, 500L), (connector.GetTicketSlots().Single().price_id, connector.GetTicketSlots().Single().slot_id));
            // Slot 500 has capacity 2 and one assignment, so one place is free.
            Assert.Equal((1L, 2L), (connector.GetSlots(new List<long> { 500 }).Single().stats.free, connector.GetSlots(new List<long> { 500 }).Single().capacity));
            // Slots are ordered by start time, not by id or by filter order. That gives 502, 500,
            // 501 unfiltered, and 500, 501 for the filter 501, 500.
            Assert.Equal(new long[] { 502, 500, 501 }, connector.GetSlots().Select(s => s.id));
            Assert.Equal(new long[] { 500, 501 }, connector.GetSlots(new List<long> { 501, 500 }).Select(s => s.id));
            Assert.Equal(new long[] { 20 }, connector.GetZones().zones[0].assignments.ticketsets);

            // Removing a basket item also drops its slot assignments, which frees the place in
            // slot 500 again.
            connector.DeleteFromBasket(items[0].id);
            Assert.Equal(new[] { "Plné vstupné" }, connector.GetBasket().items.Select(i => i.name));
            Assert.Empty(connector.GetTicketSlots());
            Assert.Equal(2L, connector.GetSlots(new List<long> { 500 }).Single().stats.free);

            Assert.True(connector.ClearBasket());
            Assert.Empty(connector.GetBasket().items);
        }

        [Fact]
        public void OrderIsPaidAndCancelled()
        {
            var connector = SignedIn();
            // An order from an empty basket is refused, so no id comes back.
            Assert.Null(connector.CreateOrder("jan@example.cz", "Jan", "Novák", "777"));

            connector.PostIntoBasket(Basket(201, 2));
            Assert.True(connector.PostTicketSlots($"[{{\"slot_id\":501,\"ticket_id\":{connector.GetBasket().items[0].id}}}]"));
            // The order takes the whole basket and leaves it empty.
            long? orderId = connector.CreateOrder("jan@example.cz", "Jan", "Novák", "777");
            Assert.NotNull(orderId);
            Assert.Empty(connector.GetBasket().items);
            Assert.True(connector.SetFulfillmentOfOrder(new FullfillmentOfOrderData { order_id = orderId.Value, fulfillmentType = FulfillmentType.PAID, paymentMethod = "card" }));

            var order = connector.GetBellelorOrderDetail(orderId);
            // Two units of price 201 at 302.5 make the order price 605.
            Assert.Equal(("paid", "Novák", 605m), (order.status, order.surname, order.price));
            Assert.NotNull(order.GetPaidOnDt());
            var ticket = order.tickets.Single();
            Assert.Equal(("Prohlídka zahrady", "Rodina", "Zámecká zahrada"), (ticket.event_name, ticket.price_name, ticket.place_name));
            Assert.Equal(new DateTime(2027, 5, 1, 10, 0, 0), ticket.GetEventStart());
            // The assigned slot 501 is reported as one text of start date and time through end
            // time.
            Assert.Equal("01.05.2027 11:00 - 12:00", ticket.GetSlotsForDb());
            // Each unit becomes a ticket item with its own code.
            Assert.Equal(2, ticket.items.Select(i => i.code).Distinct().Count());
            // 250 without VAT at rate 21 gives 250 × 1.21 = 302.5, and the 52.5 difference is the
            // VAT.
            Assert.Equal((250m, 302.5m, 52.5m, 21), (ticket.items[0].price_base.Value, ticket.items[0].price.Value, ticket.items[0].price_vat.Value, ticket.items[0].vat_type.Value));

            // Fulfilling as UNPAID cancels the order.
            Assert.True(connector.SetFulfillmentOfOrder(new FullfillmentOfOrderData { order_id = orderId.Value, fulfillmentType = FulfillmentType.UNPAID }));
            Assert.Equal("cancelled", connector.GetBellelorOrderDetail(orderId).status);
        }

        [Fact]
        public void UnknownBearerIsClearedAndSignedInAgain()
        {
            var connector = SignedIn();
            // The new server instance knows no sessions, so the connector's bearer is now unknown
            // to it.
            server.Dispose();
            server = new Bellelor3Server.Bellelor3Server(prefix);

            // With the unknown bearer these calls return null. GetBearer then yields a bearer
            // again, and the basket call succeeds.
            Assert.Null(connector.GetBasket());
            Assert.Null(connector.GetBellelorOrderDetail(1));
            Assert.NotNull(connector.GetBearer());
            Assert.NotNull(connector.GetBasket());
        }

        [Fact]
        public void BasketJson()
        {
            var basket = new LocalBasket { items = { new LocalBasketItem { price_id = 5, amount = 2 }, new LocalBasketItem { price_id = 7, amount = 1 } } };
            // The exact spacing of the standing JSON is asserted, including the empty object
            // produced for an empty basket.
            Assert.Equal("{ \"standing\": { \"5\":2 ,  \"7\":1 }}", basket.GetJson());
            Assert.Equal("{ \"standing\": {}}", new LocalBasket().GetJson());

            var pairs = new ZoneSlotPairs { items = { new ZoneSlotPair { zone_id = 1, slot_id = 500 }, new ZoneSlotPair { zone_id = 2, slot_id = 502 } } };
            // Every zone-slot pair is combined with every basket price, pair by pair, so 2 pairs ×
            // 2 prices give 4 entries. An empty item list gives an empty data array.
            Assert.Equal("{\"data\":[{\"zone_id\":1,\"price_id\":5,\"slot_id\":500},{\"zone_id\":1,\"price_id\":7,\"slot_id\":500},"
                + "{\"zone_id\":2,\"price_id\":5,\"slot_id\":502},{\"zone_id\":2,\"price_id\":7,\"slot_id\":502}]}", pairs.GetJson(basket.items));
            Assert.Equal("{\"data\":[]}", pairs.GetJson(new List<LocalBasketItem>()));
        }

        [Fact]
        public void OrderDatesAndSlots()
        {
            // created_on carries milliseconds and parses, while the paid_on form without
            // milliseconds gives null.
            var order = new Bellelor3OrderDetail { created_on = "2027-01-15T19:00:00.000+01:00", paid_on = "2027-01-15T19:00:00+01:00" };
            Assert.Equal(new DateTime(2027, 1, 15, 19, 0, 0), order.GetCreatedOnDt());
            Assert.Null(order.GetPaidOnDt());
            Assert.Null(new OrderTicket().GetEventStart());

            Assert.Null(new OrderTicket().GetSlotsForDb());
            Assert.Null(new OrderTicket { slots = new List<OrderTicketSlot>() }.GetSlotsForDb());
            // Slot names are joined with CRLF and count does not appear in the text. A null or
            // empty slot list gives null.
            var ticket = new OrderTicket { slots = new List<OrderTicketSlot> { new OrderTicketSlot { name = "10:00", count = 2 }, new OrderTicketSlot { name = "11:00" } } };
            Assert.Equal("10:00\r\n11:00", ticket.GetSlotsForDb());
        }
    }
}
