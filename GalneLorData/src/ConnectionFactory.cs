/*
 * Keeps one process-wide registry of connections reached through GetInstance. It holds two
 * collections: one prototype connection per ConnectionType, registered up front and used only as a
 * builder, and the list of live connections, which every list operation reads or changes under
 * familyLock. Create builds a connection and wires the communication service to it, but does not
 * put it in the list; Add does that, returning any already listed connection with the same type
 * and name instead. The lookups match by type and name or ask each connection whether it owns a
 * path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalneLor.Common;

namespace GalneLor.Data
{
    // Factory
    public class ConnectionFactory
    {
        /// <summary>
        /// Created once when the type is first used; the constructor is protected, so other callers
        /// go through GetInstance.
        /// </summary>
        private static ConnectionFactory family = new ConnectionFactory();

        /// <summary>
        /// Guards connList only; registredConnectionBuilders is read and written without it.
        /// </summary>
        protected readonly object familyLock = new object();

        protected IList<Connection> connList = new List<Connection>();

        /// <summary>
        /// One prototype per type, whose ConnectionBuilder makes the real connections.
        /// </summary>
        private IDictionary<ConnectionType, Connection> registredConnectionBuilders= new Dictionary<ConnectionType, Connection>();

        protected ConnectionFactory() { }

        /// <summary>
        /// The first registration for a type wins: a second call for the same type returns false
        /// and leaves the earlier prototype in place.
        /// </summary>
        public bool RegisterConnection(ConnectionType ctype, Connection con)
        {
            if (registredConnectionBuilders.ContainsKey(ctype)) return false;
            registredConnectionBuilders.Add(ctype, con);
            return true;
        }

        /// <summary>
        /// Returns null for an unregistered type, and a listed connection of the same type and name
        /// unchanged, with commService left untouched. Otherwise it builds a new connection, links
        /// commService back to it and tags the service "OFFLINE" for the OFFLINE type and "ONLINE"
        /// for any other; startPath becomes the connection's root path.
        /// </summary>
        public Connection Create(ConnectionType ctype, ICommunicationService commService, String name, String login, String password, int timeout, String rootUrl, String startPath, String logSource)
        {
            Connection con = null;
            if (!registredConnectionBuilders.TryGetValue(ctype, out con))
                return null;


            var existingCon = FindByName(ctype, name);
            if (existingCon != null)
            {
                return existingCon;
            }

            con = con.ConnectionBuilder(commService, name, login, password, rootUrl, startPath, timeout);
            con.LogSource = logSource;
            commService.connInfo = con;

            String logS = "ONLINE";
            if (ctype == ConnectionType.OFFLINE)
                logS = "OFFLINE";

            commService.ConnectionSource = logS;
            commService.LogSource = logSource;

            return con;
        }
        

        public static ConnectionFactory GetInstance()
        {
            return family;
        }

        // Ajout simple
        public Connection Add(Connection con)
        {
            // The lookup and the insert hold the lock together (FindByName takes it again), so two
            // threads adding the same name at once insert it once.
            lock (familyLock)
            {
                Connection existingCon = FindByName(con.ConType, con.name);
                if (existingCon != null)
                {
                    return existingCon;
                }

                connList.Add(con);
            }

            return con;
        }

        /// <summary>
        /// List.Remove uses Connection.Equals, so this removes the first listed entry with the same
        /// name and type even if it is a different instance.
        /// </summary>
        public bool Delete(Connection con)
        {
            bool b;
            lock (familyLock)
            {
                b = connList.Remove(con);
            }
            return b;
        }


        /// <summary>
        /// Matching is on exact ConType and a case-sensitive name comparison; null when nothing
        /// matches.
        /// </summary>
        public Connection FindByName(ConnectionType conType, String name)
        {
            Connection toReturnCon;
            lock (familyLock)
            {
                toReturnCon = connList.FirstOrDefault(c => c.ConType == conType && c.name.Equals(name)); 
            }
            return toReturnCon;
        }

        /// <summary>
        /// Returns the first connection in insertion order that claims the path, calling each
        /// subclass's DoesPathBelongToConnection while still holding the lock.
        /// </summary>
        public Connection FindByPath(String path)
        {
            lock (familyLock)
            {
                foreach (Connection p in connList)
                    if (p.DoesPathBelongToConnection(path))
                        return p;
            }

            return null;
        }

        /// <summary>
        /// Hands back a copy, so callers can iterate it while other threads add or delete
        /// connections.
        /// </summary>
        public IList<Connection> GetConnections()
        {
            IList<Connection> lstToReturn;
            lock (familyLock)
            {
                lstToReturn = new List<Connection>(connList);
            }
            return lstToReturn;
        }
    }
}
