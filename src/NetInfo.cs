using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace ClearRemote
{
    // このPCのアドレスまわり
    internal static class NetInfo
    {
        /// <summary>"a.b.c.d:port"、"[v6]:port"、アドレスだけ、のどれからもアドレス部分を取り出す。</summary>
        public static string AddressOf(string endpoint)
        {
            if (string.IsNullOrEmpty(endpoint)) { return endpoint; }
            string s = endpoint.Trim();
            if (s.StartsWith("["))
            {
                int close = s.IndexOf(']');
                if (close > 0) { s = s.Substring(1, close - 1); }
            }
            else if (s.IndexOf(':') == s.LastIndexOf(':') && s.IndexOf(':') > 0)
            {
                s = s.Substring(0, s.IndexOf(':'));
            }
            IPAddress a;
            if (!IPAddress.TryParse(s, out a)) { return s; }
            return Canonical(a).ToString();
        }

        /// <summary>IPv4 を IPv6 に埋め込んだ形は IPv4 に戻す。</summary>
        public static IPAddress Canonical(IPAddress a)
        {
            return a.IsIPv4MappedToIPv6 ? a.MapToIPv4() : a;
        }

        /// <summary>社内LAN・VPN の範囲（10/8、172.16/12、192.168/16、100.64/10）。</summary>
        public static bool IsPrivate(IPAddress a)
        {
            a = Canonical(a);
            if (a.AddressFamily != AddressFamily.InterNetwork) { return false; }
            byte[] b = a.GetAddressBytes();
            return b[0] == 10
                || (b[0] == 172 && b[1] >= 16 && b[1] <= 31)
                || (b[0] == 192 && b[1] == 168)
                || (b[0] == 100 && b[1] >= 64 && b[1] <= 127);
        }

        public static List<LocalAddress> LocalAddresses()
        {
            List<LocalAddress> list = new List<LocalAddress>();
            try
            {
                foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) { continue; }
                    string text = (nic.Name + " " + nic.Description).ToLowerInvariant();
                    foreach (UnicastIPAddressInformation u in nic.GetIPProperties().UnicastAddresses)
                    {
                        IPAddress a = u.Address;
                        if (a.AddressFamily != AddressFamily.InterNetwork || IPAddress.IsLoopback(a)) { continue; }
                        byte[] b = a.GetAddressBytes();
                        if (b[0] == 169 && b[1] == 254) { continue; }
                        LocalAddress la = new LocalAddress();
                        la.Address = a.ToString();
                        la.AdapterName = nic.Name;
                        la.LikelyVpn = nic.NetworkInterfaceType == NetworkInterfaceType.Ppp || nic.NetworkInterfaceType == NetworkInterfaceType.Tunnel
                            || (b[0] == 100 && b[1] >= 64 && b[1] <= 127)
                            || ContainsAny(text, "vpn", "wireguard", "tailscale", "zerotier", "openvpn", "tap-", "anyconnect", "globalprotect", "forti");
                        la.LikelyVirtual = ContainsAny(text, "hyper-v", "vethernet", "virtualbox", "vmware", "docker", "wsl", "npcap", "loopback", "veth", "virbr", "br-");
                        list.Add(la);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Write("アドレスの一覧を取得できませんでした: " + ex.Message);
            }
            return list;
        }

        private static bool ContainsAny(string text, params string[] words)
        {
            foreach (string w in words) { if (text.Contains(w)) { return true; } }
            return false;
        }

        /// <summary>host に繋ぐと自分自身に届くか。</summary>
        public static bool IsThisMachine(string host)
        {
            if (string.IsNullOrEmpty(host)) { return false; }
            try
            {
                host = host.Trim();
                if (string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(host, Environment.MachineName, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(host, Dns.GetHostName(), StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
                IPAddress a;
                if (!IPAddress.TryParse(host.Trim('[', ']'), out a)) { return false; }
                a = Canonical(a);
                if (IPAddress.IsLoopback(a)) { return true; }
                foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    foreach (UnicastIPAddressInformation u in nic.GetIPProperties().UnicastAddresses)
                    {
                        if (Canonical(u.Address).Equals(a)) { return true; }
                    }
                }
            }
            catch { }
            return false;
        }
    }
}
