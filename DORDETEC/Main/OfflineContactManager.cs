using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using DORDETEC.Main.Interfaces;

namespace DORDETEC.Main
{
    /// <summary>
    /// Exports an account's contacts to a .sje file and imports them into an account's server
    /// roster, on a worker thread. When done it sets isOk, errorText and total and calls the
    /// callback on that worker thread.
    /// </summary>
    public static class OfflineContactManager
    {
        public delegate void ExportEnd();
        public delegate void ImportEnd();

        public static bool isOk;
        public static string errorText;
        public static int total;

        /// <summary>
        /// The contacts are taken on the caller's thread, because the roster tree belongs to it.
        /// </summary>
        public static void ExportContacts(SJXmppClient client, string fileName, ExportEnd onEnd)
        {
            List<RosterContactData> contacts = new List<RosterContactData>();
            foreach (RosterContact contact in client.GetAllContacts())
                contacts.Add(contact.data);
            new Thread(() =>
            {
                Run(() => WriteFile(fileName, contacts));
                onEnd();
            }).Start();
        }

        public static void ImportContacts(ISJIMClient client, string fileName, ImportEnd onEnd)
        {
            new Thread(() =>
            {
                Run(() =>
                {
                    List<RosterContactData> contacts = ReadFile(fileName);
                    foreach (RosterContactData contact in contacts)
                        client.AddContact(contact.imId, contact.name, contact.groupName.Length > 0 ? contact.groupName : null);
                    return contacts.Count;
                });
                onEnd();
            }).Start();
        }

        private static void Run(Func<int> work)
        {
            try
            {
                total = work();
                errorText = "";
                isOk = true;
            }
            catch (Exception ex)
            {
                total = 0;
                errorText = ex.Message;
                isOk = false;
            }
        }

        /// <summary>
        /// Writes one contact element per contact, with its address, name and group; returns the
        /// number written.
        /// </summary>
        public static int WriteFile(string fileName, List<RosterContactData> contacts)
        {
            new XDocument(new XElement("contacts", contacts.Select(x => new XElement("contact",
                new XAttribute("imId", x.imId), new XAttribute("name", x.name ?? ""), new XAttribute("group", x.groupName ?? ""))))).Save(fileName);
            return contacts.Count;
        }

        /// <summary>
        /// Throws when the file is no contact list.
        /// </summary>
        public static List<RosterContactData> ReadFile(string fileName)
        {
            XElement root = XDocument.Load(fileName).Root;
            if (root.Name != "contacts")
                throw new FormatException(fileName);
            return root.Elements("contact").Select(x => new RosterContactData
            {
                imId = (string)x.Attribute("imId"),
                name = (string)x.Attribute("name") ?? "",
                groupName = (string)x.Attribute("group") ?? ""
            }).ToList();
        }
    }
}
