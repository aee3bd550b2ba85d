/*
 * Lists the OPC DA 3.0 servers on each host the OpcCom ServerEnumerator reports. Each server
 * becomes a ServerInfo holding its name and one discovery url.
 */
using System.Collections.Generic;

namespace Obrimex.Opc.Da
{
    /// <summary>
    /// Finds the OPC DA servers on every host the server enumerator knows.
    /// </summary>
    public class DaDicover
    {
        public class ServerInfo
        {
            public string ApplicationUri { get; set; }

            public string ApplicationType { get; set; }

            public List<string> DiscoveryUrls { get; } = new List<string>();

            public List<string> SecurityPolicyUris { get; } = new List<string>();
        }

        public List<ServerInfo> FindServers()
        {
            var enumerator = new global::OpcCom.ServerEnumerator();
            var found = new List<ServerInfo>();
            // A host with no DA 3.0 servers adds nothing; an exception from any host ends the
            // whole search.
            foreach (string host in enumerator.EnumerateHosts())
            {
                foreach (global::Opc.Server server in enumerator.GetAvailableServers(global::Opc.Specification.COM_DA_30, host, null))
                {
                    // ApplicationType is always "Server", and the server's Name serves as the
                    // application uri.
                    var info = new ServerInfo { ApplicationUri = server.Name, ApplicationType = "Server" };
                    info.DiscoveryUrls.Add(server.Url);
                    found.Add(info);
                }
            }
            return found;
        }
    }
}
