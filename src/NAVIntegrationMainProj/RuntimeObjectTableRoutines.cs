/*
 * Declares the NAV client's object designer COM interface and finds running clients through the
 * Windows running object table. GetNavisionClient walks every registered moniker and keeps each
 * object that implements IObjectDesigner and reports a database name, filtered by the requested
 * name if one is given. It then returns the first client kept or throws. Its two nested exceptions
 * carry what a caller needs next: the name that matched nothing, or the names of every client
 * found so one can be chosen.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace MelbeTix.NavWrapper
{
    /// <summary>
    /// NAV classic client's COM interface for its object designer; declared up to the last method called
    /// </summary>
    [ComImport, Guid("50000004-0000-1000-0001-0000836BD2D2"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IObjectDesigner
    {
        /// <summary>
        /// PreserveSig keeps the raw HRESULT as the return value instead of turning failures into
        /// exceptions, so callers test for 0. The slot order follows declaration order, so
        /// reordering these methods would call the wrong entries.
        /// </summary>
        [PreserveSig] int ReadObject(int objectType, int objectId, IStream destination);
        [PreserveSig] int ReadObjects(string filter, IStream destination);
        [PreserveSig] int WriteObjects(IStream source);
        [PreserveSig] int CompileObject(int objectType, int objectId);
        [PreserveSig] int CompileObjects(string filter);
        [PreserveSig] int GetServerName(out string serverName);
        [PreserveSig] int GetDatabaseName(out string databaseName);
    }

    /// <summary>
    /// Finds the running NAV clients in Windows' running object table
    /// </summary>
    public class RuntimeObjectTableRoutines
    {
        [DllImport("ole32.dll")]
        static extern int GetRunningObjectTable(int reserved, out IRunningObjectTable prot);

        /// <summary>
        /// The running client whose database has this name, or, with no name, the only client running
        /// </summary>
        public static IObjectDesigner GetNavisionClient(string databaseName)
        {
            // Parallel lists: names[i] is the database name of clients[i].
            List<IObjectDesigner> clients = new List<IObjectDesigner>();
            List<string> names = new List<string>();
            IRunningObjectTable rot;
            IEnumMoniker monikers;
            // A one-slot array, refilled on each Next call that asks for one moniker.
            IMoniker[] moniker = new IMoniker[1];
            object running;
            string name;

            GetRunningObjectTable(0, out rot);
            rot.EnumRunning(out monikers);
            // Next returns 0 only when it filled the slot; any other value ends the walk.
            while (monikers.Next(1, moniker, IntPtr.Zero) == 0)
            {
                // GetObject's result is not checked; an entry that is null or not an object
                // designer gives null on the next line and is skipped.
                rot.GetObject(moniker[0], out running);
                IObjectDesigner client = running as IObjectDesigner;
                // Clients whose GetDatabaseName fails are skipped even when no name is asked for.
                // The match is the case-sensitive ordinal ==, so "cronus" does not find "Cronus".
                if (client != null && client.GetDatabaseName(out name) == 0 && (databaseName == null || name == databaseName))
                {
                    clients.Add(client);
                    names.Add(name);
                }
            }

            // The exception carries the requested name, or null when any client would have done.
            if (clients.Count == 0)
                throw new NoNavRunningException(databaseName);
            // With a name, several matches are allowed and the first found wins. Without a name,
            // two clients such as "Cronus" and "Other" throw with both names, in enumeration
            // order.
            if (clients.Count > 1 && databaseName == null)
                throw new SeveralNavClientsRunningException(names.ToArray());
            return clients[0];
        }

        public class NoNavRunningException : Exception
        {
            public NoNavRunningException(string databaseName)
            {
                DatabaseName = databaseName;
            }

            public string DatabaseName { get; private set; }
        }

        public class SeveralNavClientsRunningException : Exception
        {
            /// <summary>
            /// Database names in the order the running object table listed them.
            /// </summary>
            readonly string[] objectNames;

            public SeveralNavClientsRunningException(string[] objectNames)
            {
                this.objectNames = objectNames;
            }

            public string[] GetObjectNames()
            {
                return objectNames;
            }
        }
    }
}
