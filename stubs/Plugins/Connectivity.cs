// Stand-in for Xam.Plugin.Connectivity (not served here): reports this machine's real network state (System.Net.NetworkInformation).
// Seam: none; CrossConnectivity.Current reads the host's interfaces and follows NetworkChange events.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Plugin.Connectivity.Abstractions;

namespace Plugin.Connectivity.Abstractions
{
    /// <summary>
    /// Kind of an active connection.
    /// </summary>
    public enum ConnectionType
    {
        Cellular,
        WiFi,
        Desktop,
        Wimax,
        Other,
        Bluetooth
    }

    public class ConnectivityChangedEventArgs : EventArgs
    {
        public bool IsConnected { get; set; }
    }

    public class ConnectivityTypeChangedEventArgs : EventArgs
    {
        public bool IsConnected { get; set; }

        public IEnumerable<ConnectionType> ConnectionTypes { get; set; }
    }

    public delegate void ConnectivityChangedEventHandler(object sender, ConnectivityChangedEventArgs e);

    public delegate void ConnectivityTypeChangedEventHandler(object sender, ConnectivityTypeChangedEventArgs e);

    public interface IConnectivity
    {
        bool IsConnected { get; }

        /// <summary>
        /// Types of the active connections; empty when not connected.
        /// </summary>
        IEnumerable<ConnectionType> ConnectionTypes { get; }

        event ConnectivityChangedEventHandler ConnectivityChanged;

        event ConnectivityTypeChangedEventHandler ConnectivityTypeChanged;
    }
}

namespace Plugin.Connectivity
{
    public static class CrossConnectivity
    {
        private static readonly Lazy<IConnectivity> implementation = new Lazy<IConnectivity>(() => new ConnectivityImplementation());

        public static IConnectivity Current => implementation.Value;
    }

    /// <summary>
    /// Connected means: an interface other than loopback or a tunnel is up and has an address.
    /// A machine whose only working interface is loopback (Linux reports "lo" as Unknown rather
    /// than Up) also counts as connected, with the single type <see cref="ConnectionType.Other"/>,
    /// so that a server on localhost stays reachable; whether a given server answers is left to
    /// the app's own reachability checks. The events are raised on the thread that reports the
    /// network change (NetworkChange), only when the state differs from the one last seen.
    /// </summary>
    public class ConnectivityImplementation : IConnectivity
    {
        private readonly object stateLock = new object();
        private bool isConnected;
        private List<ConnectionType> connectionTypes;

        public ConnectivityImplementation()
        {
            (isConnected, connectionTypes) = ReadState();
            NetworkChange.NetworkAddressChanged += (sender, e) => Refresh();
            NetworkChange.NetworkAvailabilityChanged += (sender, e) => Refresh();
        }

        public event ConnectivityChangedEventHandler ConnectivityChanged;

        public event ConnectivityTypeChangedEventHandler ConnectivityTypeChanged;

        /// <summary>
        /// Read from the interfaces on every call, so it is current even between change events.
        /// </summary>
        public bool IsConnected => ReadState().Item1;

        public IEnumerable<ConnectionType> ConnectionTypes => ReadState().Item2;

        /// <summary>
        /// Called on a network change: reads the state again and raises the events for what
        /// changed since the last change.
        /// </summary>
        private void Refresh()
        {
            var (connected, types) = ReadState();
            bool connectedChanged;
            bool typesChanged;
            lock (stateLock)
            {
                connectedChanged = connected != isConnected;
                typesChanged = !types.SequenceEqual(connectionTypes);
                isConnected = connected;
                connectionTypes = types;
            }

            if (connectedChanged)
            {
                ConnectivityChanged?.Invoke(this, new ConnectivityChangedEventArgs { IsConnected = connected });
            }

            if (typesChanged)
            {
                ConnectivityTypeChanged?.Invoke(this, new ConnectivityTypeChangedEventArgs { IsConnected = connected, ConnectionTypes = types.ToList() });
            }
        }

        private static (bool, List<ConnectionType>) ReadState()
        {
            var interfaces = NetworkInterface.GetAllNetworkInterfaces();
            var types = interfaces
                .Where(i => i.OperationalStatus == OperationalStatus.Up
                            && i.NetworkInterfaceType != NetworkInterfaceType.Loopback
                            && i.NetworkInterfaceType != NetworkInterfaceType.Tunnel
                            && HasAddress(i))
                .Select(i => ToConnectionType(i.NetworkInterfaceType))
                .Distinct()
                .OrderBy(t => t)
                .ToList();
            if (types.Count > 0)
            {
                return (true, types);
            }

            var loopbackWorks = interfaces.Any(i => i.NetworkInterfaceType == NetworkInterfaceType.Loopback
                                                    && i.OperationalStatus != OperationalStatus.Down
                                                    && HasAddress(i));
            return loopbackWorks
                ? (true, new List<ConnectionType> { ConnectionType.Other })
                : (false, new List<ConnectionType>());
        }

        private static bool HasAddress(NetworkInterface networkInterface)
        {
            return networkInterface.GetIPProperties().UnicastAddresses
                .Any(a => a.Address.AddressFamily == AddressFamily.InterNetwork
                          || (a.Address.AddressFamily == AddressFamily.InterNetworkV6 && !a.Address.IsIPv6LinkLocal));
        }

        private static ConnectionType ToConnectionType(NetworkInterfaceType type)
        {
            switch (type)
            {
                case NetworkInterfaceType.Ethernet:
                case NetworkInterfaceType.Ethernet3Megabit:
                case NetworkInterfaceType.FastEthernetT:
                case NetworkInterfaceType.FastEthernetFx:
                case NetworkInterfaceType.GigabitEthernet:
                    return ConnectionType.Desktop;
                case NetworkInterfaceType.Wireless80211:
                    return ConnectionType.WiFi;
                case NetworkInterfaceType.Wwanpp:
                case NetworkInterfaceType.Wwanpp2:
                case NetworkInterfaceType.Ppp:
                    return ConnectionType.Cellular;
                case NetworkInterfaceType.Wman:
                    return ConnectionType.Wimax;
                default:
                    return ConnectionType.Other;
            }
        }
    }
}
