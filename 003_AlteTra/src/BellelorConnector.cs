/*
 * Wraps an HTTP JSON API for events, slots, zones, baskets and orders behind one stateful
 * connector. Each request method builds an HttpWebRequest from the server base address plus the
 * lang and view values. It sends the cached bearer token in an Authorization header, reads the
 * body as text, deserializes it with JavaScriptSerializer into a data entity, and logs start and
 * end through Bellelor3Log. Login takes the token from the Set-Cookie header, and GetBearer renews
 * it after 20 idle minutes or after some calls clear it on a 401. Login or GetBearer must
 * therefore run before the other requests carry a token. Caught network failures are logged and
 * turned into null or false.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Script.Serialization;
using AlteTra.DataEntities;
using System.Net;

namespace AlteTra
{
	/// <summary>
	/// All request methods share the bearer and bearerLastUsage fields. A successful response
	/// refreshes the timestamp, and a 401 clears the token in GetBasket, GetEvents, GetEventDetail,
	/// GetSeatsOfEventId and DeleteFromBasket.
	/// </summary>
	public class BellelorConnector
	{
		/// <summary>
		/// Every path is appended to this value with no separator, so it must end in '/'. A server
		/// value ending in 'x/' gives 'x/api/1.0/orders/basket/...'.
		/// </summary>
		string server;
		string username;
		string password;
		/// <summary>
		/// Sent as the lang query parameter. GetSession and GetSeatsOfEventId also use it as the
		/// first path segment after server.
		/// </summary>
		string lang;
		/// <summary>
		/// The constructor sets this to the same value as lang. GetBasket and GetEvents send it as
		/// content_lang.
		/// </summary>
		string contentLang;
		/// <summary>
		/// Sent as the view query parameter by most requests. GetZones, the no-argument GetSlots
		/// and ClearBasket send view=web instead, and SetFulfillmentOfOrder sends view=dealer.
		/// </summary>
		string viewRole;
		/// <summary>
		/// Token read from the login cookie. It is null until Login succeeds, and some calls reset
		/// it to null after a 401.
		/// </summary>
		string bearer;
		/// <summary>
		/// Time of the last successful response. GetBearer compares it with the current time to
		/// decide whether more than 20 minutes have passed.
		/// </summary>
		DateTime bearerLastUsage;
		/// <summary>
		/// Default folder, always replaced by the constructor argument.
		/// </summary>
		string logPath = "AppData\\Bellelor3Logs";

		public BellelorConnector(string server, string username, string password, string lang, string role, string logPath)
		{
			// The constructor only stores settings and sends no request. bearer stays null until
			// Login or GetBearer runs.
			this.server = server;
			this.username = username;
			this.password = password;
			this.lang = lang;
			contentLang = lang;
			viewRole = role;
			this.logPath = logPath;
		}
		/// <summary>
		/// Create a new empty basket
		/// </summary>
		/// <param name="customerEmail">email customer</param>
		/// <param name="customerName">name customer</param>
		/// <param name="customerSurname">surname customer</param>
		/// <param name="customerPhone">phone customer</param>
		/// <returns>basket id</returns>
		public long? CreateOrder(string customerEmail, string customerName, string customerSurname, string customerPhone)
		{
			Bellelor3Log.Log("bellelor CreateOrder() start", logPath);

			// This method reads the bearer field as it is and never calls GetBearer itself, so the
			// caller must have logged in beforehand.
			var request = (HttpWebRequest)WebRequest.Create(new Uri(server + $"api/1.0/orders/order/?view={viewRole}"));
			request.Accept = "application/json";
			request.ContentType = "application/json; charset=utf-8";
			request.Method = "POST";

			request.PreAuthenticate = true;
			request.Headers.Add("Authorization", "Bearer " + bearer);
			// Only language, email, name, surname and phone carry values. The company, address,
			// company_id and tax_id fields are sent as empty strings.
			var createOrderObject = new CreateOrderObject { language = lang, email = customerEmail, name = customerName, surname = customerSurname, company = "", address = "", company_id = "", tax_id = "", phone = customerPhone };
			string json = new JavaScriptSerializer().Serialize(createOrderObject);
			byte[] bytes = new UTF8Encoding().GetBytes(json);

			// Obtaining and writing the request stream opens the connection. Any failure here
			// returns null before a response is requested.
			try
			{
				Stream requestStream = request.GetRequestStream();
				requestStream.Write(bytes, 0, bytes.Length);
				requestStream.Close();
			}
			catch (Exception ex)
			{
				Bellelor3Log.Log("bellelor CreateOrder() ended" + ex.Message, logPath);
				return null;
			}

			WebResponse response = null;
			try
			{
				response = request.GetResponse();
				if (response == null)
				{
					Bellelor3Log.Log("bellelor CreateOrder() ended, response null", logPath);
					return null;
				}
				// obnovi bearer
				bearerLastUsage = DateTime.Now;
				//read response
				string responseText = new StreamReader(response.GetResponseStream()).ReadToEnd();
				response.Close();
				// The returned value is order_id from the parsed body. A body that does not match
				// BellelorOrderResponse throws from this point, because only WebException is
				// caught below.
				BellelorOrderResponse bellelorOrderResponse = new JavaScriptSerializer().Deserialize<BellelorOrderResponse>(responseText);
				Bellelor3Log.Log("bellelor CreateOrder() ended, response " + responseText, logPath);
				return bellelorOrderResponse.order_id;
			}
			catch (WebException ex)
			{
				// On an error status, the server's error body is read from ex.Response and
				// appended to the log line. If reading it fails, that exception's message is
				// appended instead.
				string extraData = string.Empty;
				try
				{


					if (ex.Response != null)
					{
						using (Stream stream = ex.Response.GetResponseStream())
						{
							using (var reader = new StreamReader(stream))
							{
								extraData = reader.ReadToEnd();
							}
						}
					}
				}
				catch (Exception e)
				{
					extraData += e.Message;
				}
				Bellelor3Log.Log("bellelor CreateOrder() ended" + ex.Message + ", extraData: " + extraData, logPath);
				return null;

			}
		}


		public void Log(string text)
		{
			// Lets callers write into the same log folder this connector uses.
			Bellelor3Log.Log(text, logPath);
		}

		/// <summary>
		/// Get the actual cart of the customer
		/// </summary>
		/// <returns>list of items</returns>
		public Bellelor3BasketItems GetBasket()
		{
			Bellelor3Log.Log("bellelor GetBellelorBasket() start", logPath);
			// Sends lang, content_lang and view. After construction, lang and contentLang hold the
			// same value.
			var request = (HttpWebRequest)WebRequest.Create(new Uri(server + $"api/1.0/orders/basket/?view={viewRole}&lang={lang}&content_lang={contentLang}"));
			request.Accept = "application/json";
			request.Method = "GET";

			request.PreAuthenticate = true;
			request.Headers.Add("Authorization", "Bearer " + bearer);

			WebResponse basketResponse = null;
			try
			{
				basketResponse = request.GetResponse();
				if (basketResponse == null)
				{
					Bellelor3Log.Log("bellelor GetBellelorBasket() ended, null response", logPath);
				}
				else
				{
					// The idle timer is refreshed as soon as a response arrives, before parsing. A
					// body that later fails to parse still counts as a use of the token.
					bearerLastUsage = DateTime.Now;

					string basketResponseText = new StreamReader(basketResponse.GetResponseStream()).ReadToEnd();
					basketResponse.Close();
					
					//read response
					try
					{
						Bellelor3BasketItems bellelor3BasketItems = new JavaScriptSerializer().Deserialize<Bellelor3BasketItems>(basketResponseText);
						Bellelor3Log.Log("bellelor GetBellelorBasket() ended", logPath);
						return bellelor3BasketItems;
					}
					catch (Exception e)
					{
						// A parse failure logs the raw body with the error and falls through to
						// the final return null.
						Bellelor3Log.Log("bellelor GetBellelorBasket() ended, nepodařilo se naparsovat: " + basketResponseText + ", " + e.Message, logPath);
					}

					
				}
			}
			catch (WebException ex)
			{
				ex.Response?.Close();
				// The 401 status is detected only by the text '(401)' in the exception message.
				// Clearing bearer makes the next GetBearer call log in again.
				if (ex.Message.Contains("(401)"))
				{
					bearer = null;
				}
				Bellelor3Log.Log("bellelor GetBellelorBasket() ended, " + ex.Message, logPath);

			}
			// Reached after a null response, a parse failure or a WebException.
			return null;
		}

		/// <summary>
		/// Returns the token and logs in first when needed. None of the request methods call this
		/// themselves.
		/// </summary>
		public string GetBearer()
		{
			// Bearer lifetime is tracked locally. No bearer yet, one cleared by a 401, or more than
			// 20 minutes since the last successful call triggers a fresh Login(). If that login
			// fails, the old bearer is still returned and bearerLastUsage stays unchanged, so the
			// next call tries again.
			if (bearer == null || DateTime.Now.Subtract(bearerLastUsage).TotalMinutes > 20)
			{
				Login();

			}
			return bearer;
		}


		public Bellelor3OrderDetail GetBellelorOrderDetail(long? bellelor3OrderId)
		{
			Bellelor3Log.Log($"bellelor GetBellelorOrderDetail({bellelor3OrderId}) start", logPath);
			// content_lang is taken from lang here, not from contentLang. Both hold the same value
			// as set by the constructor.
			var request = (HttpWebRequest)WebRequest.Create(new Uri(server + $"api/1.0/orders/order/{bellelor3OrderId}/?lang={lang}&content_lang={lang}&view={viewRole}"));
			request.Accept = "application/json";
			request.Method = "GET";

			request.PreAuthenticate = true;
			request.Headers.Add("Authorization", "Bearer " + bearer);

			WebResponse orderDetailResponse = null;
			try
			{
				orderDetailResponse = request.GetResponse();
				if (orderDetailResponse == null)
				{
					Bellelor3Log.Log($"bellelor GetBellelorOrderDetail({bellelor3OrderId}) ended, response null", logPath);
				}
				else
				{
					bearerLastUsage = DateTime.Now;

					string response = new StreamReader(orderDetailResponse.GetResponseStream()).ReadToEnd();
					orderDetailResponse.Close();
					// obrana tady je to proto, že se API s tímto vzorem chovalo nezvykle
					if (response.Contains("\"slots\":\"Tester Test Zona 3\\n\""))
					{
						// Only this exact string value of slots is rewritten, into a one-element
						// array holding an object with the same name. Responses without that exact
						// text are parsed unchanged.
						response = response.Replace("\"slots\":\"Tester Test Zona 3\\n\"", "\"slots\":[{\"name\":\"Tester Test Zona 3\"}]");
					}
				
					try
					{
						Bellelor3OrderDetail bellelorOrderDetail = new JavaScriptSerializer().Deserialize<Bellelor3OrderDetail>(response);
						Bellelor3Log.Log($"bellelor GetBellelorOrderDetail({bellelor3OrderId}) ended, response parsed.", logPath);

						return bellelorOrderDetail;
					} catch (Exception e)
					{
						// Parse failures log the whole body text next to the error and then return
						// null.
						Bellelor3Log.Log($"bellelor GetBellelorOrderDetail({bellelor3OrderId}) ended, naparsování dat: " + response + ", Error: " + e.Message, logPath);
					}

				}
			}
			catch (WebException ex)
			{
				// Unlike GetBasket, a 401 here does not clear bearer, so GetBearer only renews the
				// token once the 20 minutes pass.
				ex.Response?.Close();
				Bellelor3Log.Log($"bellelor GetBellelorOrderDetail({bellelor3OrderId}) ended, " + ex.Message, logPath);

			}
			return null;
		}








		/// <summary>
		/// Get the list of actual events
		/// </summary>
		/// <returns>list of events</returns>
		public Bellelor3Events GetEvents()
		{
			// Stays null unless a response arrives and parses.
			Bellelor3Events ret = null;
			
			Bellelor3Log.Log("bellelor GetBellelorEvents started", logPath);

			// A fixed since/until window is sent, not one computed from the current time.
			var since = "2009-11-04T19:55:41Z";
			var until = "2030-11-04T19:55:41Z";
			// Only page 1 is requested, with a limit of 1000. No further pages are fetched.
			var pageNumber = 1;
			var limit = 1000;
			var path = $"api/1.0/tickets/events?lang={lang}&content_lang={contentLang}&since={since}&until={until}&view={viewRole}&Page={pageNumber}&limit={limit}";
			var request = (HttpWebRequest)WebRequest.Create(new Uri(server + path));
			request.Accept = "application/json";
			request.Method = "GET";

			request.PreAuthenticate = true;
			request.Headers.Add("Authorization", "Bearer " + bearer);
			// Timeout is 3000 ms. A slower answer raises a WebException, which is logged below and
			// yields null.
			request.Timeout = 3000;

			WebResponse eventsResponse = null;
			try
			{
				eventsResponse = request.GetResponse();
				if (eventsResponse == null)
				{
					Bellelor3Log.Log("bellelor GetBellelorEvents ended with exception - null response", logPath);
				}
				else
				{

					string response = new StreamReader(eventsResponse.GetResponseStream()).ReadToEnd();
					eventsResponse.Close();
					// Here the timer is refreshed after the body has been read, whereas GetBasket
					// refreshes it before reading.
					bearerLastUsage = DateTime.Now;
					try
					{
						ret = new JavaScriptSerializer().Deserialize<Bellelor3Events>(response);
					}
					catch
					{
						// The bare catch swallows any parse exception without its message. ret
						// stays null.
						Bellelor3Log.Log("bellelor GetBellelorEvents ended with exception - cannot parse response", logPath);
					}
				}
			}
			catch (WebException ex)
			{
				ex.Response?.Close();
				// The 401 handling matches GetBasket: the token is cleared so the next GetBearer
				// logs in.
				if (ex.Message.Contains("(401)"))
				{
					bearer = null;
				}
				Bellelor3Log.Log("bellelor GetBellelorEvents ended with exception - webexpection: " + ex.Message, logPath);

			}
			return ret;
		}


		/// <summary>
		/// Get the list of ticket sets of the events
		/// </summary>
		/// <returns>list of ticket sets</returns>
		public List<Bellelor3EventsTicketsetsItem> GetEventsTicketsetsItems()
		{
			Bellelor3Log.Log("bellelor GetEventsTicketsetsItems() start", logPath);
			// Uses the apiv2 public path and expects a bare JSON array, which is deserialized into
			// a list.
			var request = (HttpWebRequest)WebRequest.Create(new Uri(server + $"apiv2/public/events-ticketsets?lang={lang}&view={viewRole}"));
			request.Accept = "application/json";
			request.Method = "GET";

			request.PreAuthenticate = true;
			request.Headers.Add("Authorization", "Bearer " + bearer);

			request.Timeout = 3000;

			WebResponse response = null;
			try
			{
				// Only GetResponse sits inside this try. After a WebException, response stays null
				// and the null branch below logs again, so one failure writes two log lines.
				response = request.GetResponse();
			}
			catch (WebException ex)
			{
				ex.Response?.Close();
				Bellelor3Log.Log("bellelor GetEventsTicketsetsItems() ended, " + ex.Message, logPath);

			}
			// This branch covers both a thrown WebException and a null return from GetResponse.
			if (response == null)
			{
				Bellelor3Log.Log("bellelor GetEventsTicketsetsItems() ended, response null", logPath);
			}
			else
			{
				bearerLastUsage = DateTime.Now;


				string responseText = new StreamReader(response.GetResponseStream()).ReadToEnd();
				response.Close();
				try
				{
					// A parse failure is logged with the raw body and leads to return null.
					List<Bellelor3EventsTicketsetsItem> list = new JavaScriptSerializer().Deserialize<List<Bellelor3EventsTicketsetsItem>>(responseText);
					Bellelor3Log.Log("bellelor GetEventsTicketsetsItems() ended, response parsed.", logPath);
					return list;
				}
				catch (Exception ex)
				{
					Bellelor3Log.Log("bellelor GetEventsTicketsetsItems() ended, naparsování dat: " + responseText + ", Error: " + ex.Message, logPath);
				}

			}
			return null;
		}


		/// <summary>
		/// Get the session with bearer
		/// </summary>
		/// <returns></returns>
		public Bellelor3SessionResponseObject GetSession()
		{
			// No Accept header is set here, and a successful response does not refresh
			// bearerLastUsage.
			Bellelor3Log.Log("bellelor GetSession started", logPath);
			// The language is the first path segment after server.
			var request = (HttpWebRequest)WebRequest.Create(new Uri(String.Format("{0}{1}/api/application/session/", server, lang)));

			request.Method = "GET";
			request.PreAuthenticate = true;
			request.Headers.Add("Authorization", "Bearer " + bearer);

			WebResponse response = null;
			try
			{
				response = request.GetResponse();
				if (response == null)
				{
					Bellelor3Log.Log("bellelor GetSession: response null", logPath);
					return null;
				}
				string responseText = new StreamReader(response.GetResponseStream()).ReadToEnd();
				response.Close();


				try
				{
					// Only ArgumentException from parsing is caught below. Other exceptions from
					// Deserialize leave this method.
					Bellelor3SessionResponseObject session = new JavaScriptSerializer().Deserialize<Bellelor3SessionResponseObject>(responseText);
					return session;
				}
				catch (ArgumentException ex)
				{
					Bellelor3Log.Log("bellelor GetSession: " + ex.Message, logPath);
					return null;
				}
			}
			catch (WebException ex)
			{
				// The error body is read for logging. When ex.Response is null, reading it throws
				// inside the inner try, and that exception's message is logged instead.
				string extraData = string.Empty;
				try
				{
					using (Stream stream = ex.Response.GetResponseStream())
					{
						using (var reader = new StreamReader(stream))
						{
							extraData = reader.ReadToEnd();
						}
					}
				}
				catch (Exception e)
				{
					extraData += e.Message;
				}
				Bellelor3Log.Log("bellelor GetSession: error " + extraData, logPath);
				return null;

			}



		}


		/// <summary>
		/// Ziska informace o terminech ke vstupence (od-do). V final per ticket item pak je sloupce slot_id
		/// </summary>
		/// <returns></returns>
		public List<Bellelor3Slot> GetSlots(List<long> slot_ids)
		{
			// Asks for the slots whose ids are listed, ordered by start.
			Bellelor3Log.Log("bellelor GetSlots() start", logPath);

			string strFilter = string.Empty;
			// Each id adds its own "&filter[ids][]=" parameter. For ids 5 and 7 the suffix is
			// "&filter[ids][]=5&filter[ids][]=7". An empty list sends no filter at all.
			foreach (long slot in slot_ids)
			{
				// Duplicate ids are not removed, so each one adds another filter parameter.
				strFilter += "&filter[ids][]=" + slot;
			}

			// view comes from viewRole here. The no-argument GetSlots sends view=web instead.
			var request = (HttpWebRequest)WebRequest.Create(new Uri(server + $"apiv2/public/slots?lang={lang}&view={viewRole}&order_by=start" + strFilter));
			request.Accept = "application/json";
			request.Method = "GET";

			request.PreAuthenticate = true;
			request.Headers.Add("Authorization", "Bearer " + bearer);
			// Timeout is 3000 ms, as in the other apiv2 getters.
			request.Timeout = 3000;

			WebResponse response = null;
			try
			{
				response = request.GetResponse();
			}
			catch (WebException ex)
			{
				ex.Response?.Close();
				Bellelor3Log.Log("bellelor GetSlots() ended, " + ex.Message, logPath);
			}
			if (response == null)
			{
				Bellelor3Log.Log("bellelor GetSlots() ended, response null", logPath);
			}
			else
			{
				bearerLastUsage = DateTime.Now;
				string responseText = new StreamReader(response.GetResponseStream()).ReadToEnd();
				response.Close();
				try
				{
					// The body must be a JSON array of slots. Any other shape is logged with the
					// raw text and returns null.
					List<Bellelor3Slot> list = new JavaScriptSerializer().Deserialize<List<Bellelor3Slot>>(responseText);
					Bellelor3Log.Log("bellelor GetSlots() ended, response parsed.", logPath);
					return list;
				}
				catch (Exception ex)
				{
					Bellelor3Log.Log("bellelor GetSlots() ended, naparsování dat: " + responseText + ", Error: " + ex.Message, logPath);
				}

			}
			return null;

		}


		/// <summary>
		/// Get the list of assigned slots to tickets of the user
		/// </summary>
		/// <returns></returns>
		public List<Bellelor3TicketSlot> GetTicketSlots()
		{
			Bellelor3Log.Log("bellelor GetTicketSlots() start", logPath);

			// Reads slot assignments from the same tickets-slots path that PostTicketSlots posts
			// to.
			var request = (HttpWebRequest)WebRequest.Create(new Uri(server + $"apiv2/public/tickets-slots?lang={lang}&view={viewRole}"));
			request.Accept = "application/json";
			request.Method = "GET";

			request.PreAuthenticate = true;
			request.Headers.Add("Authorization", "Bearer " + bearer);
			request.Timeout = 3000;

			WebResponse response = null;
			try
			{
				response = request.GetResponse();
			}
			catch (WebException ex)
			{
				ex.Response?.Close();
				Bellelor3Log.Log("bellelor GetTicketSlots() ended, " + ex.Message, logPath);

			}
			// Reached with a null response both when GetResponse threw and when it returned null,
			// so a network error logs twice.
			if (response == null)
			{
				Bellelor3Log.Log("bellelor GetTicketSlots() ended, response null", logPath);
			}
			else
			{
				bearerLastUsage = DateTime.Now;
				string responseText = new StreamReader(response.GetResponseStream()).ReadToEnd();
				response.Close();
				try
				{
					// Deserialized as a list. Parse failures log the body and return null.
					List<Bellelor3TicketSlot> list = new JavaScriptSerializer().Deserialize<List<Bellelor3TicketSlot>>(responseText);
					Bellelor3Log.Log("bellelor GetTicketSlots() ended, response parsed.", logPath);
					return list;
				}
				catch (Exception ex)
				{
					Bellelor3Log.Log("bellelor GetTicketSlots() ended, naparsování dat: " + responseText + ", Error: " + ex.Message, logPath);
				}

			}
			return null;
		}

		/// <summary>
		/// Get the list of Zones
		/// </summary>
		/// <returns>list of zones</returns>
		public Bellelor3Zones GetZones()
		{
			Bellelor3Log.Log("bellelor GetZones() start", logPath);

			// Sends view=web regardless of viewRole.
			var request = (HttpWebRequest)WebRequest.Create(new Uri(server + $"apiv2/public/zones?lang={lang}&view=web"));
			request.Accept = "application/json";
			request.Method = "GET";
			request.PreAuthenticate = true;
			request.Headers.Add("Authorization", "Bearer " + bearer);
			request.Timeout = 3000;

			WebResponse response = null;
			try
			{
				response = request.GetResponse();
			}
			catch (WebException ex)
			{
				ex.Response?.Close();
				Bellelor3Log.Log("bellelor GetZones() ended, " + ex.Message, logPath);
			}
			if (response == null)
			{
				Bellelor3Log.Log("bellelor GetZones() ended, response null", logPath);
			}
			else
			{
				bearerLastUsage = DateTime.Now;
				string responseText = new StreamReader(response.GetResponseStream()).ReadToEnd();
				response.Close();
				try
				{
					// Parsed into one Bellelor3Zones object, not a list as in the slot getters.
					Bellelor3Zones zones = new JavaScriptSerializer().Deserialize<Bellelor3Zones>(responseText);
					Bellelor3Log.Log("bellelor GetZones() ended, response parsed.", logPath);
					return zones;
				}
				catch (Exception ex)
				{
					Bellelor3Log.Log("bellelor GetZones() ended, naparsování dat: " + responseText + ", Error: " + ex.Message, logPath);
				}
			}
			return null;
		}

		/// <summary>
		/// Ziska informace o terminech ke vstupence (od-do). V final per ticket item pak je sloupce slot_id
		/// </summary>
		/// <returns></returns>
		public List<Bellelor3Slot> GetSlots()
		{
			Bellelor3Log.Log("bellelor Bellelor3Slot() start", logPath);
			// Same endpoint as GetSlots(slot_ids), but with no id filter and a fixed view=web, so
			// it asks for every slot the server returns, ordered by start.
			var request = (HttpWebRequest)WebRequest.Create(new Uri(server + $"apiv2/public/slots?lang={lang}&view=web&order_by=start"));
			request.Accept = "application/json";
			request.Method = "GET";

			request.PreAuthenticate = true;
			request.Headers.Add("Authorization", "Bearer " + bearer);
			request.Timeout = 3000;

			WebResponse response = null;
			try
			{
				response = request.GetResponse();
			}
			catch (WebException ex)
			{
				ex.Response?.Close();
				Bellelor3Log.Log("bellelor Bellelor3Slot() ended, " + ex.Message, logPath);
			}
			if (response == null)
			{
				Bellelor3Log.Log("bellelor Bellelor3Slot() ended, response null", logPath);
			}
			else
			{
				bearerLastUsage = DateTime.Now;
				string responseText = new StreamReader(response.GetResponseStream()).ReadToEnd();
				response.Close();
				try
				{
					// The body must be a JSON array. A parse failure logs the raw text and returns
					// null.
					List<Bellelor3Slot> list = new JavaScriptSerializer().Deserialize<List<Bellelor3Slot>>(responseText);
					Bellelor3Log.Log("bellelor Bellelor3Slot() ended, response parsed.", logPath);
					return list;
				}
				catch (Exception ex)
				{
					Bellelor3Log.Log("bellelor Bellelor3Slot() ended, naparsování dat: " + responseText + ", Error: " + ex.Message, logPath);
				}

			}
			return null;

		}


		/// <summary>
		/// Do login and get the cookies and bearer
		/// </summary>
		/// <returns></returns>
		public bool Login()
		{
			// Posts the stored username and password as JSON to the login path.
			string url = "api/1.0/application/login/";
			Bellelor3LoginRequest loginObject = new Bellelor3LoginRequest { login = this.username, password = this.password};
			string json = new JavaScriptSerializer().Serialize(loginObject);

			var request = (HttpWebRequest)WebRequest.Create(new Uri(server + url));
			// The password is masked in the log. The URL and username are written in full.
			Bellelor3Log.Log("bellelor Login() start: " + server + url + ", " + username + ":******", logPath);
			request.Accept = "application/json";
			request.ContentType = "application/json; charset=utf-8";
			request.Method = "POST";
			// Timeout is 3000 ms. A timeout raises a WebException and returns false.
			request.Timeout = 3000;
			// On a repeated login the current token is sent along. On the first login no
			// Authorization header is added.
			if (bearer != null)
			{
				request.PreAuthenticate = true;
				request.Headers.Add("Authorization", "Bearer " + bearer);
			}

			byte[] bytes = new UTF8Encoding().GetBytes(json);
			try
			{
				Stream requestStream = request.GetRequestStream();
				requestStream.Write(bytes, 0, bytes.Length);
				requestStream.Close();
			}
			catch (Exception ex)
			{
				// Body-writing failures are printed to the console as well as logged.
				Console.WriteLine(ex.Message);
				Bellelor3Log.Log("bellelor Login() ended: " + ex.Message, logPath);
				return false;
			}

			WebResponse response = null;
			try
			{
				response = request.GetResponse();
			}
			catch (WebException ex)
			{
				ex.Response?.Close();
				Bellelor3Log.Log("bellelor Login() ended: " + ex, logPath);

				return false;
			}
			if (response == null)
			{
				Bellelor3Log.Log("bellelor Login() ended: no response", logPath);
				return false;
			}
			//read response
			string responseText = new StreamReader(response.GetResponseStream()).ReadToEnd();
			response.Close();
			// Success requires the body to be exactly '{}'. Any other text, even valid JSON,
			// counts as a failed login and leaves bearer unchanged.
			if (responseText != "{}")
			{

				Bellelor3Log.Log("bellelor Login() ended, wrong content: " + responseText, logPath);
				return false;
			}

			// The token arrives in the cookie, not in the body. After URL decoding, 'name=abc;
			// path=/' splits on '=' and ';' into 'name', 'abc', ' path', '/', and part 1, 'abc',
			// becomes bearer.
			string setCookie = ((HttpWebResponse)response).Headers.Get("Set-Cookie");
			setCookie = HttpUtility.UrlDecode(setCookie);
			string[] cookieParts = setCookie.Split(new char[] { '=', ';' });
			// At least three parts are required. A header without a ';' after the value, such as
			// 'name=abc', gives two parts and returns false.
			if (cookieParts.Length >= 3)
			{
				bearer = cookieParts[1];
				Bellelor3Log.Log("bellelor Login() ended, bearer: ******", logPath);
				// Starts the 20-minute window that GetBearer checks.
				bearerLastUsage = DateTime.Now;
				return true;
			}
			Bellelor3Log.Log("bellelor Login() ended, Set-Cookie wrong format: " + setCookie, logPath);
			return false;
		}

		public bool SetFulfillmentOfOrder(FullfillmentOfOrderData fullfillmentOfOrderData)
		{
			// Marks an order paid or unpaid with a PUT. The argument must not be null, because its
			// fields are read for this log line.
			Bellelor3Log.Log($"bellelor SetFulfillmentOfOrder({fullfillmentOfOrderData.order_id}, {fullfillmentOfOrderData.fulfillmentType}) started", logPath);
			// The order id goes into the path, and view=dealer is fixed here instead of viewRole.
			var request = (HttpWebRequest)WebRequest.Create(new Uri(server + $"api/1.0/orders/order/{fullfillmentOfOrderData.order_id}/?view=dealer&lang={lang}"));
			request.Accept = "application/json";
			request.ContentType = "application/json; charset=utf-8";
			request.Method = "PUT";

			request.PreAuthenticate = true;
			request.Headers.Add("Authorization", "Bearer " + bearer);
			// The body depends on the type. UNPAID sends fulfilled false. PAID sends fulfilled
			// true plus payment_type when paymentMethod is set, so 'card' gives { "fulfilled":
			// true, "payment_type": "card"}. Any other type sends an empty object.
			string json = "{}";
			if (fullfillmentOfOrderData.fulfillmentType == FulfillmentType.UNPAID)
			{
				json = "{ \"fulfilled\": false}";

			}
			if (fullfillmentOfOrderData.fulfillmentType == FulfillmentType.PAID)
			{

				if (fullfillmentOfOrderData.paymentMethod != null)
				{
					json = "{ \"fulfilled\": true, \"payment_type\": \"" + fullfillmentOfOrderData.paymentMethod + "\"}";
				}
				else
				{
					json = "{ \"fulfilled\": true}";
				}
			}

			byte[] bytes = new UTF8Encoding().GetBytes(json);

			try
			{
				// Writing the body opens the connection. Any failure here returns false before a
				// response is requested.
				Stream requestStream = request.GetRequestStream();
				requestStream.Write(bytes, 0, bytes.Length);
				requestStream.Close();
			}
			catch (Exception ex)
			{
				Bellelor3Log.Log($"bellelor SetFulfillmentOfOrder({fullfillmentOfOrderData.order_id}, {fullfillmentOfOrderData.fulfillmentType}) ended, " + ex.Message, logPath);

				return false;
			}

			WebResponse response = null;
			try
			{
				response = request.GetResponse();
				if (response == null)
				{
					Bellelor3Log.Log($"bellelor SetFulfillmentOfOrder({fullfillmentOfOrderData.order_id}, {fullfillmentOfOrderData.fulfillmentType}) ended, null response", logPath);
					return false;
				}
				// obnovi bearer
				bearerLastUsage = DateTime.Now;
				//read response
				string responseText = new StreamReader(response.GetResponseStream()).ReadToEnd();
				response.Close();
				// Accepted bodies are exactly '{}' or any body containing the text 'Deprecated:
				// Creation of dynamic'. Everything else returns false, even though the HTTP status
				// was a success.
				if (responseText != "{}" && !responseText.Contains("Deprecated: Creation of dynamic"))
				{
					Bellelor3Log.Log($"bellelor SetFulfillmentOfOrder({fullfillmentOfOrderData.order_id}, {fullfillmentOfOrderData.fulfillmentType}) ended, unexpected response: {responseText}", logPath);

					return false;
				}
				Bellelor3Log.Log($"bellelor SetFulfillmentOfOrder({fullfillmentOfOrderData.order_id}, {fullfillmentOfOrderData.fulfillmentType}) ended, response OK: {responseText}", logPath);
				return true;


			}
			catch (WebException ex)
			{
				// As in CreateOrder, the server's error body is read and appended to the log. If
				// reading it fails, the reading error's message is appended instead.
				string extraData = string.Empty;
				try
				{


					if (ex.Response != null)
					{
						using (Stream stream = ex.Response.GetResponseStream())
						{
							using (var reader = new StreamReader(stream))
							{
								extraData = reader.ReadToEnd();
							}
						}
					}
				}
				catch (Exception e)
				{
					extraData += e.Message;
				}


				Bellelor3Log.Log($"bellelor SetFulfillmentOfOrder({fullfillmentOfOrderData.order_id}, {fullfillmentOfOrderData.fulfillmentType}) ended, " + ex.Message + ", ExtraData: " + extraData, logPath);

				return false;

			}

		}


		/// <summary>
		/// Get the detail of an event
		/// </summary>
		/// <returns>event detail</returns>
		public Bellelor3EventDetail GetEventDetail(int event_id)
		{
			// Stays null after a null response, a parse failure or a WebException.
			Bellelor3EventDetail ret = null;

			Bellelor3Log.Log($"bellelor GetEventDetail {event_id} started", logPath);


			// event_id goes into the path. lang and viewRole are the only query parameters.
			var path = $"api/1.0/tickets/event/{event_id}/?lang={lang}&view={viewRole}";
			var request = (HttpWebRequest)WebRequest.Create(new Uri(server + path));
			request.Accept = "application/json";
			request.Method = "GET";

			request.PreAuthenticate = true;
			request.Headers.Add("Authorization", "Bearer " + bearer);

			WebResponse eventDetailResponse = null;
			try
			{
				eventDetailResponse = request.GetResponse();
				if (eventDetailResponse == null)
				{
					Bellelor3Log.Log("bellelor GetEventDetail ended with exception - null response", logPath);
				}
				else
				{

					string response = new StreamReader(eventDetailResponse.GetResponseStream()).ReadToEnd();
					eventDetailResponse.Close();
					// obnovi bearer
					bearerLastUsage = DateTime.Now;
					try
					{
						// A parse failure is logged with its message but not the body, and ret
						// stays null.
						ret = new JavaScriptSerializer().Deserialize<Bellelor3EventDetail>(response);
					}
					catch (Exception e)
					{
						Bellelor3Log.Log("bellelor GetEventDetail ended with exception - cannot parse response: " + e.Message, logPath);
					}
				}
			}
			catch (WebException ex)
			{
				ex.Response?.Close();
				// The 401 handling matches GetBasket: the token is cleared so the next GetBearer
				// logs in.
				if (ex.Message.Contains("(401)"))
				{
					bearer = null;
				}
				Bellelor3Log.Log("bellelor GetEventDetail ended with exception - webexpection: " + ex.Message, logPath);

			}
			return ret;
		}




		/// <summary>
		/// Insert item to the cart
		/// </summary>
		/// <param name="jsonForWeb"></param>
		/// <returns>false when the request fails or the server refuses it</returns>
		public bool PostIntoBasket(string jsonForWeb)
		{
			Bellelor3Log.Log("bellelor AddToBasketJson(json) start", logPath);
			// jsonForWeb is sent unchanged. Its shape is not checked here, so only the server
			// decides whether it is valid.
			var request = (HttpWebRequest)WebRequest.Create(new Uri(server + $"api/1.0/orders/basket/?view={viewRole}&lang={lang}"));
			request.Accept = "application/json";
			request.ContentType = "application/json; charset=utf-8";
			request.Method = "POST";

			request.PreAuthenticate = true;
			request.Headers.Add("Authorization", "Bearer " + bearer);

			byte[] bytes = new UTF8Encoding().GetBytes(jsonForWeb);

			try
			{
				// A failure while writing the body logs the JSON and returns false.
				Stream requestStream = request.GetRequestStream();
				requestStream.Write(bytes, 0, bytes.Length);
				requestStream.Close();
			}
			catch (Exception ex)
			{
				Bellelor3Log.Log("bellelor AddToBasketJson(json) ended, json: " + jsonForWeb + ", " + ex.Message, logPath);
				return false;
			}

			WebResponse response = null;
			try
			{
				response = request.GetResponse();
				if (response == null)
				{
					Bellelor3Log.Log("bellelor AddToBasketJson(json) ended, Response null, json: " + jsonForWeb, logPath);
					return false;
				}
				else
				{
					// obnovi bearer
					bearerLastUsage = DateTime.Now;
					//read response
					string responseText = new StreamReader(response.GetResponseStream()).ReadToEnd();
					response.Close();
					Bellelor3Log.Log("bellelor AddToBasketJson(json) ended, Response null, json: " + jsonForWeb + ", response: " + responseText, logPath);
					// Any success status returns true. The response body is only logged, never
					// inspected.
					return true;
				}
			}
			catch (WebException ex)
			{
				ex.Response?.Close();
				// Error statuses, including 401, return false and leave bearer as it is.
				Bellelor3Log.Log("bellelor AddToBasketJson(json) ended, json: " + jsonForWeb + ", " + ex.Message, logPath);
				return false;
			}
		}

		/// <summary>
		/// If the ticket has a condition to take a slot
		/// This POST request can be used from the webpage. After the "basket ticket" can be taken a slot
		/// </summary>
		/// <param name="jsonForWeb">e.g. [{"slot_id":14557,"ticket_id":84411}]</param>
		public bool PostTicketSlots(string jsonForWeb)
		{
			Bellelor3Log.Log("bellelor PostTicketSlots(json) start", logPath);
			// Same endpoint as GetTicketSlots, as a POST with the caller's JSON array as the body.
			var request = (HttpWebRequest)WebRequest.Create(new Uri(server + $"apiv2/public/tickets-slots?lang={lang}&view={viewRole}"));
			request.Accept = "application/json";
			request.ContentType = "application/json; charset=utf-8";
			request.Method = "POST";

			request.PreAuthenticate = true;
			request.Headers.Add("Authorization", "Bearer " + bearer);

			byte[] bytes = new UTF8Encoding().GetBytes(jsonForWeb);

			try
			{
				Stream requestStream = request.GetRequestStream();
				requestStream.Write(bytes, 0, bytes.Length);
				requestStream.Close();
			}
			catch (Exception ex)
			{
				Bellelor3Log.Log("bellelor PostTicketSlots(json) ended, json: " + jsonForWeb + ", " + ex.Message, logPath);
				return false;
			}

			WebResponse response = null;
			try
			{
				response = request.GetResponse();
				if (response == null)
				{
					Bellelor3Log.Log("bellelor PostTicketSlots(json) ended, Response null, json: " + jsonForWeb, logPath);
					return false;
				}
				// obnovi bearer
				bearerLastUsage = DateTime.Now;
				//read response
				string responseText = new StreamReader(response.GetResponseStream()).ReadToEnd();
				response.Close();
				Bellelor3Log.Log("bellelor PostTicketSlots(json) ended, json: " + jsonForWeb + ", response: " + responseText, logPath);
				// Any success status returns true. The body is only logged.
				return true;

			}
			catch (WebException ex)
			{
				ex.Response?.Close();
				// Error statuses return false. The posted JSON is logged alongside the exception
				// message.
				Bellelor3Log.Log("bellelor PostTicketSlots(json) ended, json: " + jsonForWeb + ", " + ex.Message, logPath);
				return false;
			}
		}

		/// <summary>
		/// Delete all basket
		/// </summary>
		public bool ClearBasket()
		{
			Bellelor3Log.Log("bellelor ClearBasket start", logPath);
			// Uses basket item id -1 in the path, with lang=cs and view=web fixed, instead of the
			// lang and viewRole fields.
			var request = (HttpWebRequest)WebRequest.Create(new Uri(server + "api/1.0/orders/basket/-1/?lang=cs&view=web"));
			request.Accept = "application/json";
			request.Method = "DELETE";

			request.PreAuthenticate = true;
			request.Headers.Add("Authorization", "Bearer " + bearer);

			WebResponse response = null;
			try
			{
				response = request.GetResponse();
				if (response == null)
				{
					Bellelor3Log.Log("bellelor ClearBasket ended, Response null", logPath);
					return false;
				}
				else
				{
					// obnovi bearer
					bearerLastUsage = DateTime.Now;
					//read response
					string responseText = new StreamReader(response.GetResponseStream()).ReadToEnd();
					response.Close();
					Bellelor3Log.Log("bellelor ClearBasket ended, response: " + responseText, logPath);
				}
			}
			catch (WebException ex)
			{
				ex.Response?.Close();
				Bellelor3Log.Log("bellelor ClearBasketwd ended" + ex.Message, logPath);
				return false;
			}
			// Reached only after a non-null response has been read. The body content does not
			// affect the result.
			return true;
		}


		/// <summary>
		/// Get the seats of an event
		/// </summary>
		/// <returns>seats of the event</returns>
		public Object GetSeatsOfEventId(int event_id)
		{
			Object ret = null;

			Bellelor3Log.Log("bellelor GetSeatsOfEventId " + event_id + " started", logPath);


			// Like GetSession, this path puts lang first and has no api version segment.
			var path = $"{lang}/api/tickets/seats/{event_id}?view={viewRole}";
			var request = (HttpWebRequest)WebRequest.Create(new Uri(server + path));
			request.Accept = "application/json";
			request.Method = "GET";

			request.PreAuthenticate = true;
			request.Headers.Add("Authorization", "Bearer " + bearer);

			WebResponse seatsResponse = null;
			try
			{
				seatsResponse = request.GetResponse();
				if (seatsResponse == null)
				{
					Bellelor3Log.Log("bellelor GetSeatsOfEventId ended with exception - null response", logPath);
				}
				else
				{

					string response = new StreamReader(seatsResponse.GetResponseStream()).ReadToEnd();
					seatsResponse.Close();
					// obnovi bearer
					bearerLastUsage = DateTime.Now;

					// Every '-' in a key becomes '_'. Values, such as negative numbers and dates, keep
					// their text.
					response = Regex.Replace(response, "\"[^\"]*\"\\s*:", key => key.Value.Replace("-", "_"));

					// With keys rewritten, a body such as {"seat-row": -3} parses as {"seat_row":
					// -3}.
					try
					{
						// Deserializing to Object yields an untyped graph of dictionaries and
						// arrays rather than a data entity. Callers must navigate it by key.
						ret = new JavaScriptSerializer().Deserialize<Object>(response);
					}
					catch (Exception e)
					{
						Bellelor3Log.Log("bellelor GetSeatsOfEventId ended with exception - cannot parse response: " + e.Message, logPath);
					}
				}
			}
			catch (WebException ex)
			{
				ex.Response?.Close();
				if (ex.Message.Contains("(401)"))
				{
					bearer = null;
				}
				// The 401 handling matches GetBasket before the message is logged.
				Bellelor3Log.Log("bellelor GetSeatsOfEventId ended with exception - webexpection: " + ex.Message, logPath);

			}
			return ret;
		}

		/// <summary>
		/// For log lib
		/// </summary>
		/// <returns></returns>
		public string GetLogPath()
		{
			return this.logPath;
		}


		/// <summary>
		/// Deleting ticket from cart
		/// </summary>
		/// <param name="id">basket item id</param>
		public void DeleteFromBasket(int id)
		{
			// Returns nothing. Success and failure are visible only in the log and, for a 401, in
			// the cleared bearer.
			Bellelor3Log.Log("bellelor DeleteFromBasket " + id + " started", logPath);


			// id is the basket item id. ClearBasket sends -1 in this position to remove every
			// item.
			var path = $"api/1.0/orders/basket/{id}/?lang={lang}&view={viewRole}";
			var request = (HttpWebRequest)WebRequest.Create(new Uri(server + path));
			request.Accept = "application/json";
			request.Method = "DELETE";

			request.PreAuthenticate = true;
			request.Headers.Add("Authorization", "Bearer " + bearer);

			WebResponse deleteResponse = null;
			try
			{
				deleteResponse = request.GetResponse();
				if (deleteResponse == null)
				{
					Bellelor3Log.Log("bellelor DeleteFromBasket ended with exception - null response", logPath);
				}
				else
				{

					string response = new StreamReader(deleteResponse.GetResponseStream()).ReadToEnd();
					deleteResponse.Close();
					// obnovi bearer
					bearerLastUsage = DateTime.Now;

					
					// Any response body is logged as success. Its content is not checked.
					Bellelor3Log.Log("bellelor DeleteFromBasket ended OK: " + response, logPath);
				}
			}
			catch (WebException ex)
			{
				ex.Response?.Close();
				// A 401 clears the token as in GetBasket. Other errors only log.
				if (ex.Message.Contains("(401)"))
				{
					bearer = null;
				}
				Bellelor3Log.Log("bellelor DeleteFromBasket ended with exception - webexpection: " + ex.Message, logPath);

			}

		}

	}



}
