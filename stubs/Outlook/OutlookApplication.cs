// Stand-in for the running Outlook application: answers, from the CALENDAR_EVENTS file, one store with one
// calendar folder per calendar and its appointments, with only the members the Outlook calendar part calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace OutlookStandIn
{
    [ProgId("Outlook.Application")]
    public class OutlookApplication
    {
        public OutlookApplication()
        {
            var file = Environment.GetEnvironmentVariable("CALENDAR_EVENTS");
            if (string.IsNullOrEmpty(file) || !File.Exists(file))
                throw new COMException("Outlook is not running (no CALENDAR_EVENTS file).", unchecked((int)0x800401E3));
            var appointments = JArray.Parse(File.ReadAllText(file)).Select(e => new AppointmentItem
            {
                EntryID = (string)e["id"],
                Subject = (string)e["subject"],
                Location = (string)e["location"],
                Categories = string.Join(", ", e["categories"]?.Values<string>() ?? new string[0]),
                Start = ((DateTimeOffset)e["start"]).LocalDateTime,
                End = ((DateTimeOffset)e["end"]).LocalDateTime,
                AllDayEvent = (bool?)e["isAllDay"] ?? false,
                Calendar = (string)e["calendar"]
            }).ToList();
            var calendars = appointments.GroupBy(a => a.Calendar)
                .Select(g => new Folder(g.Key, g.Key, 1, new Items(g.ToList())))
                .ToList();
            var root = new Folder("root", "Mailbox", 0, new Items(new List<AppointmentItem>()), calendars);
            Session = new NameSpace(new Collection<Store>(new List<Store> { new Store(root) }));
        }

        public NameSpace Session { get; }
    }

    public class Collection<T>
    {
        protected readonly List<T> items;

        public Collection(List<T> items)
        {
            this.items = items;
        }

        public int Count => items.Count;

        public T Item(int index) => items[index - 1];
    }

    public class NameSpace
    {
        public NameSpace(Collection<Store> stores)
        {
            Stores = stores;
        }

        public Collection<Store> Stores { get; }

        public Folder GetFolderFromID(string entryId)
        {
            var root = Stores.Item(1).GetRootFolder();
            return root.EntryID == entryId
                ? root
                : Enumerable.Range(1, root.Folders.Count).Select(root.Folders.Item).FirstOrDefault(f => f.EntryID == entryId)
                  ?? throw new COMException($"The folder {entryId} was not found.");
        }
    }

    public class Store
    {
        private readonly Folder root;

        public Store(Folder root)
        {
            this.root = root;
        }

        public Folder GetRootFolder() => root;
    }

    public class Folder
    {
        public Folder(string entryId, string name, int defaultItemType, Items items, List<Folder> folders = null)
        {
            EntryID = entryId;
            Name = name;
            DefaultItemType = defaultItemType;
            Items = items;
            Folders = new Collection<Folder>(folders ?? new List<Folder>());
        }

        public string EntryID { get; }
        public string Name { get; }
        public int DefaultItemType { get; }
        public Items Items { get; }
        public Collection<Folder> Folders { get; }
    }

    public class Items : Collection<AppointmentItem>
    {
        public Items(List<AppointmentItem> appointments) : base(appointments)
        {
        }

        /// <summary>
        /// Only stored in this stub and never read, unlike Outlook, where setting it together with
        /// a sort on [Start] makes the items expand each occurrence of a recurring appointment.
        /// </summary>
        public bool IncludeRecurrences { get; set; }

        /// <summary>
        /// Accepts only "[Start]", sorts ascending and throws for anything else, unlike Outlook,
        /// which sorts by any item property.
        /// </summary>
        public void Sort(string property)
        {
            if (property != "[Start]")
                throw new COMException($"Sorting by {property} is not supported here.");
            items.Sort((a, b) => a.Start.CompareTo(b.Start));
        }

        /// <summary>Keeps the appointments in the window of a filter "[Start] &lt; 'to' AND [End] &gt; 'from'".</summary>
        public Items Restrict(string filter)
        {
            // Accepts only this one filter shape and throws for any other, unlike Outlook, whose
            // Restrict takes general filter expressions.
            var match = Regex.Match(filter, @"^\[Start\] < '([^']+)' AND \[End\] > '([^']+)'$");
            if (!match.Success)
                throw new COMException($"The filter {filter} is not supported here.");
            var to = DateTime.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
            var from = DateTime.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
            return new Items(items.Where(a => a.Start < to && a.End > from).ToList());
        }
    }

    public class AppointmentItem
    {
        public string EntryID { get; set; }
        public string Subject { get; set; }
        public string Location { get; set; }
        public string Categories { get; set; }
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        public bool AllDayEvent { get; set; }
        internal string Calendar { get; set; }
    }
}
