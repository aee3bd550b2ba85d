using System;

namespace Obrimex.Opc.Common
{
    /// <summary>
    /// One read of a tag: its value, quality, time and short type name (see DaClient.ConvertDataType).
    /// </summary>
    public class ReadEvent<T>
    {
        public T Value { get; set; }

        public Quality Quality { get; set; }

        public DateTime Timestamp { get; set; }

        public string type { get; set; }
    }
}
