/*
 * Keeps the live list of discovered devices and reports additions and removals through
 * ServiceChanged. Callers raise and lower two usage counts. When a count turns positive, Count
 * starts a background thread for that protocol, and the thread runs Browse until the count falls
 * back to zero. Browse sends a query every interval, turns replies into Service objects through
 * ReadDnsSd or WSDiscoveryMessages, and hands each one to Seen; Expire and Remove drop services
 * that have gone quiet or sent a goodbye. Both threads share _Services and _LastSeen under _Lock,
 * and events are raised outside the lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace TALDEZA.LanviNix.Discovery
{
    /// <summary>
    /// Finds the devices: DNS-SD while the peripheral count is above zero, and WS-Discovery for
    /// network video transmitters between StartWSDiscovery and StopWSDiscovery. Each protocol runs
    /// on a thread of its own, which also raises ServiceChanged.
    /// </summary>
    public class ServiceBrowser
    {
        /// <summary>
        /// The one DNS-SD service type the devices announce.
        /// </summary>
        public const string ServiceType = "_lanvinix._tcp.local";

        /// <summary>
        /// Queries and probes go out this often; a service not heard from for three intervals is
        /// removed.
        /// </summary>
        private static readonly TimeSpan QueryInterval = TimeSpan.FromSeconds(2);

        public delegate void ServiceChangedHandler(object sender, ServiceChangeEventArgs e);

        public event ServiceChangedHandler ServiceChanged;

        public static ServiceBrowser Singleton { get; } = new ServiceBrowser();

        private readonly object _Lock = new object();
        /// <summary>
        /// Current services by Id, compared without regard to case.
        /// </summary>
        private readonly Dictionary<string, Service> _Services = new Dictionary<string, Service>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// When each service was last heard from, and by which protocol.
        /// </summary>
        private readonly Dictionary<string, Tuple<int, DateTime>> _LastSeen = new Dictionary<string, Tuple<int, DateTime>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Usage count and running thread for each protocol, indexed by DnsSd and WSDiscovery.
        /// </summary>
        private readonly int[] _Counts = new int[2];
        private readonly Thread[] _Threads = new Thread[2];
        private const int DnsSd = 0, WSDiscovery = 1;

        private ServiceBrowser()
        {
        }

        public IEnumerable<Service> CurrentServices
        {
            get
            {
                lock (_Lock)
                {
                    // The values are copied under the lock, so callers can enumerate them while
                    // discovery threads change the dictionary.
                    return _Services.Values.ToList();
                }
            }
        }

        public void PeripheralDiscoveryCountIncrement() => Count(DnsSd, 1);

        public void PeripheralDiscoveryCountDecrement() => Count(DnsSd, -1);

        public void StartWSDiscovery() => Count(WSDiscovery, 1);

        public void StopWSDiscovery() => Count(WSDiscovery, -1);

        private void Count(int protocol, int change)
        {
            lock (_Lock)
            {
                // The count never drops below 0, so an extra decrement or Stop has no effect.
                _Counts[protocol] = Math.Max(0, _Counts[protocol] + change);
                // A running thread keeps going; a new one starts only after the previous thread
                // has cleared its slot on exit.
                if (_Counts[protocol] > 0 && _Threads[protocol] == null)
                {
                    _Threads[protocol] = new Thread(() => Browse(protocol)) { IsBackground = true, Name = "Discovery " + protocol };
                    _Threads[protocol].Start();
                }
            }
        }

        private void Browse(int protocol)
        {
            var endpoint = protocol == DnsSd ? DiscoverySettings.DnsSdEndpoint : DiscoverySettings.WSDiscoveryEndpoint;
            // The socket is bound to an ephemeral port and never joins the multicast group, so
            // only replies sent back to this socket arrive.
            using (var udp = new UdpClient(new IPEndPoint(IPAddress.Any, 0)))
            {
                // The 200 ms timeout wakes Receive, so the count and the query schedule are
                // checked about five times a second.
                udp.Client.ReceiveTimeout = 200;
                // MinValue makes the first pass send a query at once.
                var nextQuery = DateTime.MinValue;
                while (true)
                {
                    lock (_Lock)
                    {
                        // The slot is cleared under the same lock Count uses, so a later increment
                        // starts a fresh thread.
                        if (_Counts[protocol] == 0)
                        {
                            _Threads[protocol] = null;
                            return;
                        }
                    }
                    if (DateTime.UtcNow >= nextQuery)
                    {
                        nextQuery = DateTime.UtcNow + QueryInterval;
                        // Expiry runs only on this schedule and only for this thread's protocol.
                        Expire(protocol);
                        var query = protocol == DnsSd ? DnsSdQuery() : WSDiscoveryMessages.Probe();
                        try
                        {
                            // A failed send is dropped; the next interval tries again.
                            udp.Send(query, query.Length, endpoint);
                        }
                        catch (SocketException)
                        {
                        }
                    }
                    byte[] data;
                    try
                    {
                        IPEndPoint from = null;
                        data = udp.Receive(ref from);
                    }
                    catch (SocketException)
                    {
                        // Usually the receive timeout; the loop returns to check the count and the
                        // schedule.
                        continue;
                    }
                    try
                    {
                        if (protocol == DnsSd)
                        {
                            // Parse errors, XML errors and anything thrown by the readers land in
                            // the catch below.
                            ReadDnsSd(DnsMessage.Parse(data));
                        }
                        else
                        {
                            foreach (var service in WSDiscoveryMessages.ReadProbeMatches(data))
                            {
                                Seen(service, protocol);
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // A malformed message is dropped; discovery goes on.
                    }
                }
            }
        }

        private static byte[] DnsSdQuery()
        {
            var query = new DnsMessage();
            // A single PTR question for the service type, sent as a query with no flags set.
            query.Questions.Add(new KeyValuePair<string, ushort>(ServiceType, DnsMessage.PTR));
            return query.ToBytes();
        }

        /// <summary>
        /// Each PTR answer for the service type names an instance; its SRV, TXT and A records make
        /// the Service. A PTR with a TTL of 0 is a goodbye.
        /// </summary>
        private void ReadDnsSd(DnsMessage msg)
        {
            // Queries carry no answers for this list.
            if (!msg.IsResponse)
            {
                return;
            }
            foreach (var ptr in msg.Records.Where(r => r.Type == DnsMessage.PTR && SameName(r.Name, ServiceType)))
            {
                // The instance label becomes the Id, e.g. "Core-1._lanvinix._tcp.local" gives
                // "Core-1".
                var id = ptr.Target.Split('.')[0];
                if (ptr.Ttl == 0)
                {
                    Remove(id);
                    continue;
                }
                // An instance whose SRV record is not in the same message is skipped and not
                // counted as seen.
                var srv = msg.Records.FirstOrDefault(r => r.Type == DnsMessage.SRV && SameName(r.Name, ptr.Target));
                if (srv == null)
                {
                    continue;
                }
                // ".local" is six characters, so "core1.local" becomes "core1"; addresses come
                // from the A records named by the SRV target.
                var service = new Service
                {
                    Id = id,
                    HostName = srv.Target.EndsWith(".local", StringComparison.OrdinalIgnoreCase) ? srv.Target.Substring(0, srv.Target.Length - 6) : srv.Target,
                    Ips = msg.Records.Where(r => r.Type == DnsMessage.A && r.Address != null && SameName(r.Name, srv.Target))
                        .Select(r => r.Address.ToString()).ToList(),
                };
                foreach (var text in msg.Records.Where(r => r.Type == DnsMessage.TXT && SameName(r.Name, ptr.Target)).SelectMany(r => r.Texts))
                {
                    // The split is at the first '=': "a=b=c" stores a as "b=c", a bare "flag"
                    // stores an empty value, and a later duplicate key overwrites an earlier one.
                    var eq = text.IndexOf('=');
                    service.TextRecords[eq < 0 ? text : text.Substring(0, eq)] = eq < 0 ? "" : text.Substring(eq + 1);
                }
                DeviceType type;
                // A missing type record or an unknown name leaves the default, Core.
                if (Enum.TryParse(service.GetTextRecord("type"), out type))
                {
                    service.DeviceType = type;
                }
                Seen(service, DnsSd);
            }
        }

        /// <summary>
        /// DNS names compare without regard to case or to leading and trailing dots.
        /// </summary>
        private static bool SameName(string a, string b)
        {
            return string.Equals(a.Trim('.'), b.Trim('.'), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A new service is added. A known one whose host name or set of addresses changed is
        /// replaced: Remove for the old, then Add for the new.
        /// </summary>
        private void Seen(Service service, int protocol)
        {
            Service old;
            bool changed;
            lock (_Lock)
            {
                _Services.TryGetValue(service.Id, out old);
                // Only the host name and the address set are compared, with addresses in any
                // order, so a change to text records or type alone does not replace the stored
                // service.
                changed = old == null || !string.Equals(old.HostName, service.HostName, StringComparison.OrdinalIgnoreCase)
                    || !new HashSet<string>(old.Ips).SetEquals(service.Ips);
                if (changed)
                {
                    _Services[service.Id] = service;
                }
                // The time is refreshed on every sighting, changed or not, and the protocol is
                // stored so that only that protocol's thread expires the entry.
                _LastSeen[service.Id] = Tuple.Create(protocol, DateTime.UtcNow);
            }
            // Events are raised after the lock is released and run on the discovery thread.
            if (changed && old != null)
            {
                Raise(ServiceChangeEventArgs.Changes.Remove, old);
            }
            if (changed)
            {
                Raise(ServiceChangeEventArgs.Changes.Add, service);
            }
        }

        private void Remove(string id)
        {
            Service service;
            lock (_Lock)
            {
                // An unknown Id, such as a repeated goodbye, does nothing.
                if (!_Services.TryGetValue(id, out service))
                {
                    return;
                }
                _Services.Remove(id);
                _LastSeen.Remove(id);
            }
            Raise(ServiceChangeEventArgs.Changes.Remove, service);
        }

        private void Expire(int protocol)
        {
            List<string> stale;
            lock (_Lock)
            {
                // The limit is three intervals, 6 seconds: a service last heard at 10.0 s is
                // dropped on the first check after 16.0 s.
                var limit = DateTime.UtcNow - QueryInterval - QueryInterval - QueryInterval;
                stale = _LastSeen.Where(s => s.Value.Item1 == protocol && s.Value.Item2 < limit).Select(s => s.Key).ToList();
            }
            foreach (var id in stale)
            {
                Remove(id);
            }
        }

        /// <summary>
        /// Each handler is called on its own, so one that throws neither stops the others nor ends
        /// discovery.
        /// </summary>
        private void Raise(ServiceChangeEventArgs.Changes change, Service service)
        {
            // The delegate is read once, so handlers added or removed during the loop do not
            // affect this call.
            var handlers = ServiceChanged;
            if (handlers == null)
            {
                return;
            }
            var args = new ServiceChangeEventArgs(change, service);
            foreach (ServiceChangedHandler handler in handlers.GetInvocationList())
            {
                try
                {
                    handler(this, args);
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
