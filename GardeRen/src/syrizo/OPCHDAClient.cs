using System;
using System.Collections.Generic;
using System.Data;

namespace syrizo
{
    /// <summary>
    /// Reads the history of one OPC HDA server into tables with the columns TimeStamp, Value and
    /// Quality. A read that fails gives null.
    /// </summary>
    public class OPCHDAClient
    {
        private Opc.Hda.Server server;

        private readonly List<Opc.ItemIdentifier> items = new List<Opc.ItemIdentifier>();

        public bool Connect(string host, string serverName)
        {
            // The server object is replaced on every call before connecting, so it is set even
            // when Connect returns false.
            server = new Opc.Hda.Server("opchda://" + host + "/" + serverName);
            try
            {
                server.Connect();
                return true;
            }
            catch (Exception e)
            {
                Console.WriteLine("Connect failed: " + e.Message);
                return false;
            }
        }

        public void Disconnect()
        {
            // The null check lets Disconnect run before any Connect; the item list is emptied
            // either way.
            server?.Disconnect();
            items.Clear();
        }

        /// <summary>
        /// null when the server has no such item.
        /// </summary>
        public Opc.ItemIdentifier AddItem(string name)
        {
            var item = new Opc.ItemIdentifier(name);
            if (!server.CreateItem(item))
            {
                return null;
            }
            items.Add(item);
            return item;
        }

        public bool ClearItem(Opc.ItemIdentifier item)
        {
            // The handle leaves the list even when the server refuses the release, and in that
            // case false comes back.
            items.Remove(item);
            return server.ReleaseItem(item);
        }

        /// <summary>
        /// The raw values of every added item.
        /// </summary>
        public DataTable ReadRaw(DateTime start, DateTime end, int max, bool bounds)
        {
            // Starting from an empty table gives the column schema, so with no items the result is
            // an empty table rather than null.
            DataTable all = ToTable(new Opc.ItemValue[0]);
            foreach (Opc.ItemIdentifier item in items)
            {
                DataTable one = ReadRaw_One_Item(item, start, end, max, bounds);
                if (one == null)
                {
                    // One failed item drops the rows already merged and gives null for the whole
                    // read.
                    return null;
                }
                // With no primary key, Merge appends rows, so equal timestamps from different
                // items stay as separate rows.
                all.Merge(one);
            }
            return all;
        }

        public DataTable ReadRaw_One_Item(Opc.ItemIdentifier item, DateTime start, DateTime end, int max, bool bounds)
        {
            return Read(() => server.ReadRaw(item, start, end, max, bounds));
        }

        /// <summary>
        /// aggregate is the OPC HDA aggregate number, interval in seconds.
        /// </summary>
        public DataTable ReadProcessed_One_Item(string name, DateTime start, DateTime end, int aggregate, int interval)
        {
            // The item is not added to the list, so ReadRaw leaves it out.
            return Read(() => server.ReadProcessed(new Opc.ItemIdentifier(name), start, end, aggregate, TimeSpan.FromSeconds(interval)));
        }

        private static DataTable Read(Func<Opc.ItemValue[]> read)
        {
            try
            {
                return ToTable(read());
            }
            catch (Exception e)
            {
                Console.WriteLine("HDA read failed: " + e.Message);
                return null;
            }
        }

        private static DataTable ToTable(Opc.ItemValue[] values)
        {
            var table = new DataTable();
            table.Columns.Add("TimeStamp", typeof(DateTime));
            table.Columns.Add("Value", typeof(object));
            table.Columns.Add("Quality", typeof(string));
            foreach (Opc.ItemValue value in values)
            {
                table.Rows.Add(value.Timestamp, value.Value, value.Quality);
            }
            return table;
        }
    }
}
