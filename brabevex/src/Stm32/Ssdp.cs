/*
 * Finds devices on the local networks by SSDP multicast discovery. SendMSearch sends one M-SEARCH
 * from each local IPv4 and link-local IPv6 address and collects every reply until the timeout.
 * GetDevices and GetBasicDevices then parse each reply's headers and return the distinct
 * responding addresses, sorted by their text. GetBasicDevices also downloads each reply's device
 * description from its LOCATION header and keeps only devices whose modelName equals the requested
 * model. Both calls block for the whole one-second search.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Xml;

namespace brabevex.Stm32
{
    class Ssdp
    {
        /// <summary>
        /// Orders addresses by their text rather than numerically, so an address ending in .10
        /// sorts before one ending in .9.
        /// </summary>
        class CompareIpAddress : IComparer<IPAddress>
        {
            public int Compare(IPAddress x, IPAddress y)
            {
                return x.ToString().CompareTo(y.ToString());
            }
        }

        /// <summary>
        /// One reply: SendMSearch fills the sender's address and raw text, and ParseReply and
        /// GetDescription later fill the header map and the description XML.
        /// </summary>
        class ResultItem
        {
            public IPAddress Address;
            public string Reply;
            public Dictionary<string, string> ParsedReply;
            public XmlDocument Description;
        }

        /// <summary>
        /// st is the search target; timeout is both the MX value in the request and the number of
        /// seconds the receive loop runs.
        /// </summary>
        private static ResultItem[] SendMSearch(string st, int timeout)
        {
            List<ResultItem> result = new List<ResultItem>();

            IPAddress[] addresses = Dns.GetHostAddresses(Dns.GetHostName());
            ResultItem item;
            List<UdpClient> clients = new List<UdpClient>();
            string send_buffer_str;
            byte[] send_buffer_IPv4;
            byte[] send_buffer_IPv6;
            string recv_buffer_str;
            byte[] recv_buffer;
            IPEndPoint ep_IPv4;
            IPEndPoint ep_IPv6;
            IPEndPoint remote_ep;
            DateTime t_stop;

            foreach (IPAddress ip in addresses)
            {
                if (ip.AddressFamily == AddressFamily.InterNetwork)
                {
                    // Port 0 lets the system pick a free local port; binding each client to one
                    // local address gives one search socket per address.
                    clients.Add(new UdpClient(new IPEndPoint(ip, 0)));
                }
                else if (ip.AddressFamily == AddressFamily.InterNetworkV6 && ip.IsIPv6LinkLocal)
                {
                    clients.Add(new UdpClient(new IPEndPoint(ip, 0)));
                }
            }

            // Header lines end in CRLF and an empty line ends the request; MX tells responders how
            // many seconds they may wait before answering.
            send_buffer_str = String.Format("M-SEARCH * HTTP/1.1\r\nHOST: 239.255.255.250:1900\r\nST: {0}\r\nMAN: \"ssdp:discover\"\r\nMX: {1}\r\n\r\n", st, timeout);
            send_buffer_IPv4 = Encoding.UTF8.GetBytes(send_buffer_str);

            send_buffer_str = String.Format("M-SEARCH * HTTP/1.1\r\nHOST: [FF02::C]:1900\r\nST: {0}\r\nMAN: \"ssdp:discover\"\r\nMX: {1}\r\n\r\n", st, timeout);
            send_buffer_IPv6 = Encoding.UTF8.GetBytes(send_buffer_str);

            ep_IPv4 = new IPEndPoint(new IPAddress(new byte[] { 239, 255, 255, 250 }), 1900);
            ep_IPv6 = new IPEndPoint(IPAddress.Parse("FF02::C"), 1900);

            // An interface that cannot send the search is skipped, so the others are still
            // searched and every client is closed below.
            foreach (UdpClient udp_client in clients)
            {
                try
                {
                    if (udp_client.Client.AddressFamily == AddressFamily.InterNetwork)
                    {
                        udp_client.Send(send_buffer_IPv4, send_buffer_IPv4.Length, ep_IPv4);
                    }
                    else
                    {
                        udp_client.Send(send_buffer_IPv6, send_buffer_IPv6.Length, ep_IPv6);
                    }
                }
                catch (SocketException)
                {
                }
            }

            t_stop = DateTime.Now.AddSeconds(timeout);

            // Polls all clients without blocking until the deadline, calling Receive only when
            // Available reports data. A device that answers on several sockets or more than once
            // yields several items, and the callers drop the repeated addresses.
            while (DateTime.Now < t_stop)
            {
                foreach (UdpClient udp_client in clients)
                {
                    if (udp_client.Available != 0)
                    {
                        remote_ep = null;

                        recv_buffer = udp_client.Receive(ref remote_ep);
                        recv_buffer_str = Encoding.UTF8.GetString(recv_buffer);

                        item = new ResultItem();

                        item.Address = remote_ep.Address;
                        item.Reply = recv_buffer_str;

                        result.Add(item);
                    }
                }
            }

            foreach (UdpClient udp_client in clients)
            {
                udp_client.Close();
            }

            return result.ToArray();
        }

        /// <summary>
        /// Builds the header map: the status line is skipped, and every other line is split at its
        /// first colon, with the name trimmed and upper-cased and the value trimmed. "st: urn:x:y"
        /// yields key ST and value "urn:x:y", keeping later colons in the value; a repeated header
        /// keeps its last value.
        /// </summary>
        private static void ParseReply(ResultItem item)
        {
            string[] tokens;
            int colon_index;

            item.ParsedReply = new Dictionary<string, string>();

            tokens = item.Reply.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

            foreach (string token in tokens)
            {
                if (token.StartsWith("HTTP"))
                {
                    continue;
                }

                colon_index = token.IndexOf(':');

                if (colon_index == -1)
                {
                    continue;
                }

                item.ParsedReply[token.Substring(0, colon_index).Trim().ToUpper()] = token.Substring(colon_index + 1).Trim();
            }
        }

        private static void GetDescription(ResultItem item)
        {
            System.Net.WebClient wc;
            string desc_str;

            item.Description = new XmlDocument();
            // A null resolver stops the parser from fetching external entities or DTDs referenced
            // by the downloaded XML.
            item.Description.XmlResolver = null;

            if (!item.ParsedReply.ContainsKey("LOCATION"))
            {
                return;
            }

            // Any download or parse failure leaves Description empty, so GetDescriptionNode
            // returns null for this reply.
            try
            {
                wc = new System.Net.WebClient();
                desc_str = wc.DownloadString(item.ParsedReply["LOCATION"]);
                wc.Dispose();
                item.Description.LoadXml(desc_str);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Looks up a direct child of root/device in the UPnP device namespace and returns its
        /// text, or null when that element is absent.
        /// </summary>
        private static string GetDescriptionNode(ResultItem item, string node)
        {
            XmlNamespaceManager ns;
            XmlNode xml_node;

            ns = new XmlNamespaceManager(item.Description.NameTable);
            ns.AddNamespace("x", "urn:schemas-upnp-org:device-1-0");

            xml_node = item.Description.SelectSingleNode("/x:root/x:device/x:" + node, ns);

            if (xml_node == null)
            {
                return null;
            }

            return xml_node.InnerText;
        }

        public static IPAddress[] GetDevices(string st)
        {
            List<IPAddress> addresses = new List<IPAddress>();
            ResultItem[] items;

            // Waits the full one second for replies.
            items = SendMSearch(st, 1);

            foreach (ResultItem item in items)
            {
                ParseReply(item);

                // One device may reply several times; only the first occurrence of its address is
                // kept.
                if (addresses.Contains(item.Address))
                {
                    continue;
                }

                addresses.Add(item.Address);
            }

            addresses.Sort(new CompareIpAddress());

            return addresses.ToArray();
        }

        public static IPAddress[] GetBasicDevices(string model)
        {
            List<IPAddress> addresses = new List<IPAddress>();
            ResultItem[] items;

            items = SendMSearch("urn:schemas-upnp-org:device:Basic:1.0", 1);

            foreach (ResultItem item in items)
            {
                ParseReply(item);
                // The description is fetched for every reply, including repeats whose address is
                // already in the list.
                GetDescription(item);

                if (addresses.Contains(item.Address))
                {
                    continue;
                }

                // Exact, case-sensitive comparison, so any difference in spelling or whitespace of
                // modelName excludes the device.
                if (GetDescriptionNode(item, "modelName") != model)
                {
                    continue;
                }

                addresses.Add(item.Address);
            }

            addresses.Sort(new CompareIpAddress());

            return addresses.ToArray();
        }
    }
}
