// Stand-in for the shop's ticket API (the server behind AlteTra's BellelorConnector), which cannot
// be had here: a small working replacement with only the calls the connector makes. The catalogue
// (users, events, ticket sets with prices, seats, time slots, zones) comes from catalogue.json
// beside the program; sessions, baskets, slot assignments and orders live in memory. A user keeps
// one basket across sign-ins, since each run of the program signs in anew.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Bellelor3Server
{
    public class Bellelor3Server : IDisposable
    {
        private const string OrderDateFormat = "yyyy-MM-ddTHH:mm:ss.fffzzz";
        private readonly HttpListener listener = new HttpListener();
        private readonly JObject catalogue;
        private readonly Dictionary<string, Account> sessions = new Dictionary<string, Account>(); // by bearer
        private readonly Dictionary<string, Account> accounts = new Dictionary<string, Account>(); // by login
        private readonly List<SlotAssignment> assignments = new List<SlotAssignment>();
        private readonly List<JObject> orders = new List<JObject>();
        private int lastBasketItemId;
        private int lastTicketCode;

        private class Account
        {
            public string login;
            public List<JObject> basket = new List<JObject>();
        }

        private class SlotAssignment
        {
            public Account account;
            public long basketItemId;
            public long priceId;
            public long slotId;
        }

        private class HttpError : Exception
        {
            public readonly int status;

            public HttpError(int status, string message) : base(message)
            {
                this.status = status;
            }
        }

        public Bellelor3Server(string prefix, string cataloguePath = null)
        {
            cataloguePath = cataloguePath ?? Path.Combine(Path.GetDirectoryName(typeof(Bellelor3Server).Assembly.Location), "catalogue.json");
            catalogue = JObject.Parse(File.ReadAllText(cataloguePath));
            listener.Prefixes.Add(prefix);
            listener.Start();
            listener.BeginGetContext(OnRequest, null);
        }

        public void Dispose()
        {
            listener.Close();
        }

        private void OnRequest(IAsyncResult result)
        {
            HttpListenerContext context;
            try
            {
                context = listener.EndGetContext(result);
                listener.BeginGetContext(OnRequest, null);
            }
            catch (Exception)
            {
                return; // stopped
            }
            var response = context.Response;
            string body;
            try
            {
                lock (sessions)
                {
                    body = Handle(context.Request, response);
                }
                response.StatusCode = 200;
            }
            catch (Exception e)
            {
                response.StatusCode = e is HttpError error ? error.status : 400;
                body = new JObject { ["message"] = e.Message }.ToString(Formatting.None);
            }
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            response.ContentType = "application/json; charset=utf-8";
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }

        private string Handle(HttpListenerRequest request, HttpListenerResponse response)
        {
            string path = request.Url.AbsolutePath.TrimEnd('/');
            string method = request.HttpMethod;
            string requestBody = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();

            if (method == "POST" && path == "/api/1.0/application/login")
            {
                var login = JObject.Parse(requestBody);
                var user = catalogue["users"].FirstOrDefault(u => (string) u["login"] == (string) login["login"] && (string) u["password"] == (string) login["password"]);
                if (user == null) throw new HttpError(401, "Wrong login or password.");
                var token = Guid.NewGuid().ToString("N");
                var userLogin = (string) user["login"];
                if (!accounts.TryGetValue(userLogin, out Account userAccount))
                {
                    accounts[userLogin] = userAccount = new Account { login = userLogin };
                }
                sessions[token] = userAccount;
                response.Headers.Add("Set-Cookie", "bellelor_session=" + token + "; path=/");
                return "{}";
            }

            var authorization = request.Headers["Authorization"] ?? "";
            if (!authorization.StartsWith("Bearer ") || !sessions.TryGetValue(authorization.Substring(7), out Account account))
            {
                throw new HttpError(401, "Not signed in.");
            }

            Match match;
            if (method == "GET" && Regex.IsMatch(path, "^/[a-z]{2}/api/application/session$"))
                return new JObject { ["status"] = "ok", ["test"] = true, ["response"] = account.login }.ToString(Formatting.None);
            if (method == "GET" && path == "/api/1.0/tickets/events")
                return Events(request.QueryString);
            if (method == "GET" && path == "/apiv2/public/events-ticketsets")
                return new JArray(catalogue["events"].Select(e => new JObject
                {
                    ["id"] = e["id"],
                    ["ticketsets_standing"] = new JArray(e["standing_ticketsets"].Select(t => new JObject
                    {
                        ["id"] = t["id"],
                        ["name"] = t["name"],
                        ["prices"] = new JArray(t["prices"].Select(p => new JObject { ["id"] = p["id"], ["name"] = p["name"] }))
                    }))
                })).ToString(Formatting.None);
            if (method == "GET" && (match = Regex.Match(path, "^/api/1.0/tickets/event/(\\d+)$")).Success)
            {
                var e = FindEvent(match.Groups[1].Value);
                return new JObject
                {
                    ["id"] = e["id"],
                    ["name"] = e["name"],
                    ["standing_ticketsets"] = e["standing_ticketsets"],
                    ["seats_ticketsets"] = e["seats_ticketsets"]
                }.ToString(Formatting.None);
            }
            if (method == "GET" && (match = Regex.Match(path, "^/[a-z]{2}/api/tickets/seats/(\\d+)$")).Success)
            {
                var e = FindEvent(match.Groups[1].Value);
                return new JObject { ["event-id"] = e["id"], ["seats"] = e["seats"] }.ToString(Formatting.None);
            }
            if (method == "GET" && path == "/apiv2/public/slots")
                return Slots(request.QueryString.GetValues("filter[ids][]"));
            if (method == "GET" && path == "/apiv2/public/zones")
                return new JObject { ["zones"] = catalogue["zones"] }.ToString(Formatting.None);
            if (path == "/apiv2/public/tickets-slots")
                return TicketSlots(method, account, requestBody);
            if (path == "/api/1.0/orders/basket")
                return Basket(method, account, requestBody);
            if (method == "DELETE" && (match = Regex.Match(path, "^/api/1.0/orders/basket/(-?\\d+)$")).Success)
            {
                var id = long.Parse(match.Groups[1].Value);
                account.basket.RemoveAll(item => id == -1 || (long) item["id"] == id);
                assignments.RemoveAll(a => a.account == account && (id == -1 || a.basketItemId == id));
                return "{}";
            }
            if (method == "POST" && path == "/api/1.0/orders/order")
                return CreateOrder(account, JObject.Parse(requestBody));
            if ((match = Regex.Match(path, "^/api/1.0/orders/order/(\\d+)$")).Success)
            {
                var order = orders.FirstOrDefault(o => (string) o["id"] == match.Groups[1].Value) ?? throw new HttpError(404, "No such order.");
                if (method == "GET")
                    return order.ToString(Formatting.None);
                if (method == "PUT")
                {
                    var fulfillment = JObject.Parse(requestBody);
                    if ((bool) fulfillment["fulfilled"])
                    {
                        order["status"] = "paid";
                        order["payment_type"] = fulfillment["payment_type"];
                        order["paid_on"] = DateTime.Now.ToString(OrderDateFormat, CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        order["status"] = "cancelled";
                    }
                    return "{}";
                }
            }
            throw new HttpError(404, $"No call {method} {path}.");
        }

        private JToken FindEvent(string id)
        {
            return catalogue["events"].FirstOrDefault(e => (string) e["id"] == id) ?? throw new HttpError(404, "No such event.");
        }

        private string Events(System.Collections.Specialized.NameValueCollection query)
        {
            DateTime since = DateTime.Parse(query["since"], CultureInfo.InvariantCulture);
            DateTime until = DateTime.Parse(query["until"], CultureInfo.InvariantCulture);
            int page = int.Parse(query["Page"] ?? "1");
            int limit = int.Parse(query["limit"] ?? "1000");
            var events = catalogue["events"].Where(e => (DateTime) e["start"] >= since && (DateTime) e["start"] <= until).ToList();
            return new JObject
            {
                ["unpaged_count"] = events.Count,
                ["events"] = new JArray(events.Skip((page - 1) * limit).Take(limit).Select(e => new JObject
                {
                    ["id"] = e["id"],
                    ["name"] = e["name"],
                    ["start"] = ((DateTime) e["start"]).ToString("s"),
                    ["active"] = e["active"]
                }))
            }.ToString(Formatting.None);
        }

        private string Slots(string[] idFilter)
        {
            var ids = idFilter?.Select(v => long.Parse(v)).ToList();
            return new JArray(catalogue["slots"]
                .Where(s => ids == null || ids.Contains((long) s["id"]))
                .OrderBy(s => (DateTime) s["start"])
                .Select(s =>
                {
                    long used = assignments.Count(a => a.slotId == (long) s["id"]);
                    return new JObject
                    {
                        ["id"] = s["id"],
                        ["start"] = ((DateTime) s["start"]).ToString("s"),
                        ["end"] = ((DateTime) s["end"]).ToString("s"),
                        ["stats"] = new JObject { ["free"] = (long) s["capacity"] - used },
                        ["zone"] = s["zone"],
                        ["category"] = s["category"],
                        ["capacity"] = s["capacity"],
                        ["used"] = used
                    };
                })).ToString(Formatting.None);
        }

        /// <summary>
        /// POST takes [{"slot_id":..,"ticket_id":<basket item id>}] or {"data":[{"zone_id":..,
        /// "price_id":..,"slot_id":..}]}; a full slot or an unknown basket ticket is refused.
        /// </summary>
        private string TicketSlots(string method, Account account, string requestBody)
        {
            if (method == "POST")
            {
                var body = JToken.Parse(requestBody);
                foreach (var pair in body is JArray ? body : body["data"])
                {
                    var slot = FindSlot((long) pair["slot_id"]);
                    var item = account.basket.FirstOrDefault(i => pair["ticket_id"] != null ? (long) i["id"] == (long) pair["ticket_id"] : (long) i["price_id"] == (long) pair["price_id"])
                        ?? throw new HttpError(404, "No such ticket in the basket.");
                    if (assignments.Count(a => a.slotId == (long) slot["id"]) >= (long) slot["capacity"])
                        throw new HttpError(409, "The slot is full.");
                    assignments.Add(new SlotAssignment { account = account, basketItemId = (long) item["id"], priceId = (long) item["price_id"], slotId = (long) slot["id"] });
                }
            }
            return new JArray(assignments.Where(a => a.account == account).Select(a => new JObject { ["price_id"] = a.priceId, ["slot_id"] = a.slotId })).ToString(Formatting.None);
        }

        /// <summary>
        /// POST {"standing":{"<price id>":amount}} adds the units to the basket item of that price.
        /// </summary>
        private string Basket(string method, Account account, string requestBody)
        {
            if (method == "POST")
            {
                foreach (var standing in (JObject) JObject.Parse(requestBody)["standing"])
                {
                    var price = FindPrice(long.Parse(standing.Key));
                    int units = (int) standing.Value;
                    if (units < 1) throw new HttpError(400, "The amount must be positive.");
                    var item = account.basket.FirstOrDefault(i => (long) i["price_id"] == (long) price["id"]);
                    if (item != null)
                    {
                        item["units"] = (int) item["units"] + units;
                        continue;
                    }
                    var ticketset = price.Parent.Parent.Parent;
                    var e = ticketset.Parent.Parent.Parent;
                    account.basket.Add(new JObject
                    {
                        ["id"] = ++lastBasketItemId,
                        ["price_id"] = price["id"],
                        ["name"] = price["full_name"],
                        ["units"] = units,
                        ["price"] = price["price"],
                        ["no_vat_price"] = price["no_vat_price"],
                        ["offline_payments"] = true,
                        ["event_id"] = e["id"],
                        ["block_type"] = "standing",
                        ["seats"] = new JObject(),
                        ["free"] = 0,
                        ["type"] = "ticket",
                        ["ticketset_type"] = "standing"
                    });
                }
            }
            return new JObject { ["items"] = new JArray(account.basket), ["coupon"] = null }.ToString(Formatting.None);
        }

        private JToken FindPrice(long id)
        {
            return catalogue["events"].SelectMany(e => e["standing_ticketsets"]).SelectMany(t => t["prices"])
                .FirstOrDefault(p => (long) p["id"] == id) ?? throw new HttpError(404, $"No standing price {id}.");
        }

        private JToken FindSlot(long id)
        {
            return catalogue["slots"].FirstOrDefault(s => (long) s["id"] == id) ?? throw new HttpError(404, "No such slot.");
        }

        /// <summary>
        /// The order takes the whole basket: one order ticket per basket item, one ticket item with
        /// a unique code per unit. The basket is emptied; its slot assignments stay with the order.
        /// </summary>
        private string CreateOrder(Account account, JObject customer)
        {
            if (account.basket.Count == 0) throw new HttpError(400, "The basket is empty.");
            var tickets = new JArray();
            decimal total = 0;
            foreach (var item in account.basket)
            {
                var price = FindPrice((long) item["price_id"]);
                var ticketset = price.Parent.Parent.Parent;
                var e = ticketset.Parent.Parent.Parent;
                decimal withVat = (decimal) price["price"], withoutVat = (decimal) price["no_vat_price"];
                var items = new JArray();
                for (int i = 0; i < (int) item["units"]; i++)
                {
                    items.Add(new JObject
                    {
                        ["name"] = price["full_name"],
                        ["code"] = (++lastTicketCode).ToString("D10"),
                        ["price_base"] = withoutVat,
                        ["price"] = withVat,
                        ["price_vat"] = withVat - withoutVat,
                        ["vat_type"] = price["vat_type"],
                        ["currency"] = "CZK"
                    });
                    total += withVat;
                }
                var slots = assignments.Where(a => a.account == account && a.basketItemId == (long) item["id"]).GroupBy(a => a.slotId).Select(g =>
                {
                    var slot = FindSlot(g.Key);
                    return new JObject
                    {
                        ["name"] = ((DateTime) slot["start"]).ToString("dd.MM.yyyy HH:mm") + " - " + ((DateTime) slot["end"]).ToString("HH:mm"),
                        ["count"] = g.Count()
                    };
                });
                tickets.Add(new JObject
                {
                    ["name"] = e["name"] + " - " + price["name"],
                    ["event_id"] = e["id"],
                    ["event_name"] = e["name"],
                    ["event_start"] = ((DateTime) e["start"]).ToString(OrderDateFormat, CultureInfo.InvariantCulture),
                    ["block_name"] = ticketset["name"],
                    ["ticketset_name"] = ticketset["name"],
                    ["price_name"] = price["name"],
                    ["items"] = items,
                    ["slots"] = new JArray(slots),
                    ["currency"] = "CZK",
                    ["price"] = ((decimal) item["units"] * withVat).ToString(CultureInfo.InvariantCulture),
                    ["price_base"] = ((decimal) item["units"] * withoutVat).ToString(CultureInfo.InvariantCulture),
                    ["price_vat"] = ((decimal) item["units"] * (withVat - withoutVat)).ToString(CultureInfo.InvariantCulture),
                    ["vat_type"] = ((int) price["vat_type"]).ToString(),
                    ["place_name"] = e["place_name"]
                });
            }
            var order = new JObject
            {
                ["id"] = orders.Count + 1,
                ["name"] = customer["name"],
                ["surname"] = customer["surname"],
                ["company"] = customer["company"],
                ["address"] = customer["address"],
                ["company_id"] = customer["company_id"],
                ["tax_id"] = customer["tax_id"],
                ["phone"] = customer["phone"],
                ["email"] = customer["email"],
                ["language"] = customer["language"],
                ["price"] = total,
                ["currency"] = "CZK",
                ["created_by"] = account.login,
                ["type"] = customer["payment_type"],
                ["paid_on"] = null,
                ["created_on"] = DateTime.Now.ToString(OrderDateFormat, CultureInfo.InvariantCulture),
                ["status"] = "unpaid",
                ["tickets"] = tickets,
                ["tickets_discount"] = 0,
                ["tickets_fee"] = 0,
                ["coupon_code"] = null,
                ["links"] = new JArray()
            };
            orders.Add(order);
            foreach (var assignment in assignments.Where(a => a.account == account))
            {
                assignment.account = null;
            }
            account.basket.Clear();
            return new JObject { ["order_id"] = order["id"] }.ToString(Formatting.None);
        }

        private static void Main(string[] args)
        {
            var prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:8091/";
            using (new Bellelor3Server(prefix))
            {
                Console.WriteLine("Shop API stand-in listening on " + prefix + " (Ctrl+C stops it)");
                System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
            }
        }
    }
}
