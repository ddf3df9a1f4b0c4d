/*
 * Keeps at most one IceLink connection per remote peer instance id, in a dictionary guarded by a
 * single lock. New connections come from the static CreateConnectionFunc, which must be set before
 * CreateConnection is called; an existing entry for the same key is returned instead. The removal
 * methods take entries out under the lock, and most of them close connections outside it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FM.IceLink;
using SelmeVex.TeleService.RequesterClient.Core.Conference;

namespace RequesterClient.IceLink.Signalling
{
    public class IceLinkConnectionController
    {
        /// <summary>
        /// Keyed by SignallingPeer.InstanceId.
        /// </summary>
        private readonly Dictionary<string, Connection> connectionCollection = new Dictionary<string, Connection>();
        private readonly object connectionLock = new object();

        public Connection GetByInstanceId(string instanceId)
        {
            lock (connectionLock)
            {
                // A null instanceId makes the dictionary throw ArgumentNullException.
                if (connectionCollection.TryGetValue(instanceId, out var connection))
                {
                    return connection;
                }
            }
            return null;
        }

        /// <summary>
        /// Closes first, then removes by value, so it works whatever key the connection was stored
        /// under.
        /// </summary>
        public void RemoveAndCloseConnection(Connection connection)
        {
            connection.Close();
            RemoveConnection(connection);
        }

        public void RemoveAndCloseConnection(string instanceId)
        {
            Connection c = null;
            lock (connectionLock)
            {
               if (connectionCollection.ContainsKey(instanceId))
               {
                    c = connectionCollection[instanceId];
                    connectionCollection.Remove(instanceId);
                }
            }
            // Close runs after the lock is released, so a slow close does not block other callers.
            c?.Close();
        }

        public void RemoveConnection(Connection connection)
        {
            lock (connectionLock)
            {
                // A linear scan by reference; when nothing matches, the default pair has a null
                // key, hence the check.
                var kvp = connectionCollection.FirstOrDefault(pair => pair.Value == connection);

                if (kvp.Key != null)
                {
                    connectionCollection.Remove(kvp.Key);
                }
            }
        }

        public void CleanConnectionCollection()
        {
            IList<Connection> connections;
            lock (connectionLock)
            {
                // Takes a snapshot and clears it under the lock, then closes each connection
                // outside it.
                connections = connectionCollection.Values.ToList();
                connectionCollection.Clear();
            }
            foreach (var connection in connections)
            {
                connection.Close();
            }
        }

        /// <summary>
        /// A static factory shared by every controller, with a public setter and a private getter.
        /// It receives the peer, the ICE servers and the calling controller.
        /// </summary>
        public static Func<SignallingPeer, IceServer[], IceLinkConnectionController, Connection> CreateConnectionFunc { private get; set; }

        public Connection CreateConnection(SignallingPeer peerClient, IceServer[] iceServers)
        {
            if (CreateConnectionFunc == null)
                throw new ArgumentNullException(nameof(CreateConnectionFunc));

            lock (connectionLock)
            {
                var key = peerClient.InstanceId;

                // A null or empty instance id yields null and no connection is stored.
                if (string.IsNullOrEmpty(key))
                {
                    return null;
                }

                if (connectionCollection.ContainsKey(key))
                {
                    return connectionCollection[key];
                }

                // The factory runs inside the lock, so two concurrent calls for the same key
                // cannot create two connections.
                var connection = CreateConnectionFunc(peerClient, iceServers, this);
                connectionCollection[key] = connection;

                return connection;
            }
        }
    }
}
