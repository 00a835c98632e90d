// Stand-in for Windows' running object table, installed into libole32.so (ole32.c) on first use.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using FILETIME = System.Runtime.InteropServices.ComTypes.FILETIME;

namespace Navision
{
    public class RunningObjectTable : IRunningObjectTable
    {
        [DllImport("ole32.dll")]
        static extern void SetRunningObjectTable(IRunningObjectTable rot);

        static RunningObjectTable current;
        readonly Dictionary<int, KeyValuePair<IMoniker, object>> running = new Dictionary<int, KeyValuePair<IMoniker, object>>();
        int lastCookie;

        public static RunningObjectTable Current
        {
            get
            {
                if (current == null)
                    SetRunningObjectTable(current = new RunningObjectTable());
                return current;
            }
        }

        /// <summary>A moniker to register an object under: only its identity counts</summary>
        public static IMoniker CreateMoniker()
        {
            return (IMoniker)new Moniker().GetTransparentProxy();
        }

        /// <summary>
        /// grfFlags is ignored in this stub, whereas Windows reads it (for example
        /// ROTFLAGS_REGISTRATIONKEEPSALIVE).
        /// </summary>
        public int Register(int grfFlags, object punkObject, IMoniker pmkObjectName)
        {
            running[++lastCookie] = new KeyValuePair<IMoniker, object>(pmkObjectName, punkObject);
            return lastCookie;
        }

        public void Revoke(int dwRegister)
        {
            running.Remove(dwRegister);
        }

        public void EnumRunning(out IEnumMoniker ppenumMoniker)
        {
            ppenumMoniker = new MonikerEnumerator { monikers = running.Values.Select(entry => entry.Key).ToArray() };
        }

        public int GetObject(IMoniker pmkObjectName, out object ppunkObject)
        {
            // Matches by reference identity of the moniker proxy, whereas Windows compares
            // monikers by their own equality.
            ppunkObject = running.Values.FirstOrDefault(entry => entry.Key == pmkObjectName).Value;
            return ppunkObject != null ? 0 : unchecked((int)0x800401E3); // MK_E_UNAVAILABLE
        }

        /// <summary>
        /// These throw in this stub; Windows implements them.
        /// </summary>
        public int IsRunning(IMoniker pmkObjectName) { throw new NotImplementedException(); }
        public void NoteChangeTime(int dwRegister, ref FILETIME pfiletime) { throw new NotImplementedException(); }
        public int GetTimeOfLastChange(IMoniker pmkObjectName, out FILETIME pfiletime) { throw new NotImplementedException(); }

        class Moniker : RealProxy
        {
            public Moniker() : base(typeof(IMoniker)) { }

            public override IMessage Invoke(IMessage msg) { throw new NotImplementedException(); }
        }

        class MonikerEnumerator : IEnumMoniker
        {
            public IMoniker[] monikers;
            int next;

            public int Next(int celt, IMoniker[] rgelt, IntPtr pceltFetched)
            {
                int fetched = 0;
                while (fetched < celt && next < monikers.Length)
                    rgelt[fetched++] = monikers[next++];
                if (pceltFetched != IntPtr.Zero)
                    Marshal.WriteInt32(pceltFetched, fetched);
                return fetched == celt ? 0 : 1;
            }

            public int Skip(int celt) { throw new NotImplementedException(); }
            public void Reset() { throw new NotImplementedException(); }
            public void Clone(out IEnumMoniker ppenum) { throw new NotImplementedException(); }
        }
    }
}
