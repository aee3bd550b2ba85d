using Obrimex.Opc.Common;
using Obrimex.Opc.Da;
using System;

namespace Obrimex.Opc.Hda
{
    /// <summary>
    /// A DaClient that also reads and writes the server's history (OPC HDA).
    /// </summary>
    public class HDaClient : DaClient
    {
        private readonly global::Opc.Hda.Server history;

        public HDaClient(Uri serverUrl) : base(serverUrl)
        {
            history = new global::Opc.Hda.Server(serverUrl.OriginalString);
        }

        public override void Connect()
        {
            base.Connect();
            history.Connect();
        }

        public override void Disconnect()
        {
            base.Disconnect();
            history.Disconnect();
        }

        /// <summary>
        /// As StringRead, from the newest value in history.
        /// </summary>
        public Tuple<string, string, string, string, string> HDaStringRead(string name)
        {
            return ToStrings(Newest(name));
        }

        public ReadEvent<object> HDaReadVQT(string name)
        {
            return ToEvent(Newest(name));
        }

        /// <summary>
        /// Inserts the value at the present time into history, or replaces the value there.
        /// </summary>
        public Result<global::Opc.Ua.StatusCode> HDaWriteVQT(string name, string value)
        {
            var item = new global::Opc.ItemIdentifier(ToItemId(name));
            return new Result<global::Opc.Ua.StatusCode>(history.InsertReplace(item, DateTime.Now, value));
        }

        private global::Opc.ItemValue Newest(string name)
        {
            var item = new global::Opc.ItemIdentifier(ToItemId(name));
            if (!history.CreateItem(item))
            {
                return new global::Opc.ItemValue { Status = global::Opc.Ua.StatusCodes.BadNodeIdUnknown };
            }
            global::Opc.ItemValue[] values = history.ReadRaw(item, DateTime.MinValue, DateTime.MaxValue, 0, false);
            history.ReleaseItem(item);
            return values[values.Length - 1];
        }
    }

    public class HDaCacheManager : CacheManager<HDaClient>
    {
    }
}
