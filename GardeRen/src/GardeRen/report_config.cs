/*
 * Groups seven integer fields named enable_ for report parts such as key, timestamps, quality and
 * type.
 */
using System.Net.WebSockets;
using Newtonsoft.Json;
using WebSocketSharp;

namespace GardeRen
{
    struct report_config
    {
        public int enable_key;
        public int enable_server_time;
        public int enable_source_time;
        public int enable_quality;
        public int enable_type;
        public int enable_local_time;
        public int enable_report_bad;
    }
}
