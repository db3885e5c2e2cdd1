using System;
using System.Collections.Generic;

namespace TALDEZA.LanviNix.Discovery
{
    /// <summary>
    /// One discovered device: its DNS-SD instance (or WS-Discovery endpoint), host name, addresses,
    /// type and text records.
    /// </summary>
    public class Service
    {
        internal readonly Dictionary<string, string> TextRecords = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public string Id { get; internal set; }

        public string HostName { get; internal set; }

        public List<string> Ips { get; internal set; } = new List<string>();

        public DeviceType DeviceType { get; internal set; }

        /// <summary>
        /// The value of a key=value text record, or null when the device sent none.
        /// </summary>
        public string GetTextRecord(string name)
        {
            return TextRecords.TryGetValue(name, out var value) ? value : null;
        }
    }

    public class ServiceChangeEventArgs : EventArgs
    {
        public enum Changes
        {
            Add,
            Remove
        }

        public ServiceChangeEventArgs(Changes change, Service service)
        {
            Change = change;
            Service = service;
        }

        public Changes Change { get; }

        public Service Service { get; }
    }
}
