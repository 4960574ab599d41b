/*
 * Fetches calendar items between two times from Exchange Web Services. It builds a SOAP FindItem
 * request with a calendar view, posts it with Basic authentication, and maps each returned
 * CalendarItem element onto the small CalendarItemType and ItemIdType classes declared below. The
 * call blocks until the reply arrives. The endpoint is the EWS_URL environment variable when it is
 * set, and the default constant otherwise.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Exchange365WS;

namespace ClientPlugins.Timelines.ExchangeCalendar.LegacyApi
{
	/// <summary>
	/// Calendar items from Exchange Web Services, for timelines that keep a user name and password.
	/// </summary>
	public static class ExchangeCalendarService
	{
		private const string DefaultEwsUrl = "https://outlook.office365.com/EWS/Exchange.asmx";

		private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
		private static readonly XNamespace Types = "http://schemas.microsoft.com/exchange/services/2006/types";
		private static readonly XNamespace Messages = "http://schemas.microsoft.com/exchange/services/2006/messages";

		public static IEnumerable<CalendarItemType> GetCalendarItems(string user, string password, DateTime from, DateTime to)
		{
			// The CalendarView limits the search to the from..to window, and Exchange returns
			// single occurrences of recurring items within it. Both bounds are converted to UTC
			// first, so a local 09:00 at UTC+2 is sent as 07:00Z.
			var request = new XDocument(new XElement(Soap + "Envelope",
				new XAttribute(XNamespace.Xmlns + "soap", Soap),
				new XAttribute(XNamespace.Xmlns + "t", Types),
				new XAttribute(XNamespace.Xmlns + "m", Messages),
				new XElement(Soap + "Header", new XElement(Types + "RequestServerVersion", new XAttribute("Version", "Exchange2013"))),
				new XElement(Soap + "Body",
					new XElement(Messages + "FindItem", new XAttribute("Traversal", "Shallow"),
						new XElement(Messages + "ItemShape", new XElement(Types + "BaseShape", "AllProperties")),
						new XElement(Messages + "CalendarView",
							new XAttribute("StartDate", XmlConvert.ToString(from.ToUniversalTime(), XmlDateTimeSerializationMode.Utc)),
							new XAttribute("EndDate", XmlConvert.ToString(to.ToUniversalTime(), XmlDateTimeSerializationMode.Utc))),
						new XElement(Messages + "ParentFolderIds", new XElement(Types + "DistinguishedFolderId", new XAttribute("Id", "calendar")))))));

			using (var httpClient = new HttpClient())
			{
				// The header value is the Base64 of "user:password" encoded as UTF-8, and the
				// client sends it on its request.
				httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic",
					Convert.ToBase64String(Encoding.UTF8.GetBytes($"{user}:{password}")));
				var content = new StringContent(request.ToString(), Encoding.UTF8, "text/xml");
				var response = httpClient.PostAsync(Environment.GetEnvironmentVariable("EWS_URL") ?? DefaultEwsUrl, content).Result;
				// The body is read before the status check so that a failure's exception message
				// carries the server's reply text after the status code.
				string xml = response.Content.ReadAsStringAsync().Result;
				if (!response.IsSuccessStatusCode)
				{
					throw new Exception($"{response.StatusCode} {xml}");
				}

				// CalendarItem elements are matched by the types namespace anywhere in the reply.
				// A missing ItemId, Subject, Location or Categories gives null, and a missing
				// IsAllDayEvent reads as false, but a missing Start or End makes the explicit
				// DateTime conversion throw. ToArray runs the mapping before the client is
				// disposed.
				return XDocument.Parse(xml).Descendants(Types + "CalendarItem").Select(item => new CalendarItemType
				{
					ItemId = new ItemIdType { Id = (string)item.Element(Types + "ItemId")?.Attribute("Id") },
					Subject = (string)item.Element(Types + "Subject"),
					Location = (string)item.Element(Types + "Location"),
					Categories = item.Element(Types + "Categories")?.Elements(Types + "String").Select(c => c.Value).ToArray(),
					Start = (DateTime)item.Element(Types + "Start"),
					End = (DateTime)item.Element(Types + "End"),
					IsAllDayEvent = (bool?)item.Element(Types + "IsAllDayEvent") ?? false
				}).ToArray();
			}
		}
	}
}

namespace Exchange365WS
{
	/// <summary>
	/// The Exchange Web Services calendar item, with the members the importer reads.
	/// </summary>
	public class CalendarItemType
	{
		public ItemIdType ItemId { get; set; }

		public string Subject { get; set; }

		public string Location { get; set; }

		/// <summary>
		/// Null when the item has no Categories element.
		/// </summary>
		public string[] Categories { get; set; }

		public DateTime Start { get; set; }

		public DateTime End { get; set; }

		public bool IsAllDayEvent { get; set; }
	}

	public class ItemIdType
	{
		public string Id { get; set; }
	}
}
