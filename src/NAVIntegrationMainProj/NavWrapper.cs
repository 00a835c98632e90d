/*
 * Defines the NAV object type numbers and moves object text between files and a running NAV client
 * through its COM object designer. NavWrapper either keeps the client picked by SetNavisionClient
 * or, when none was set, looks up the only running client again on each call. SendToNav streams a
 * file into the client's WriteObjects. GetFromNav collects ReadObject's output in memory and then
 * writes it to a file. NavStream adapts a .NET stream to the COM IStream the client reads from and
 * writes to. A nonzero HRESULT from the client becomes an exception that carries the file name, or
 * the object type and number.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using STATSTG = System.Runtime.InteropServices.ComTypes.STATSTG;

namespace MelbeTix.NavWrapper
{
    /// <summary>
    /// NAV object types, valued with NAV's numbers
    /// </summary>
    public enum NavObjects
    {
        /// <summary>
        /// GetFromNav casts these to int for ReadObject, so Codeunit 80 is requested as type 5,
        /// object 80.
        /// </summary>
        Table = 1, Form = 2, Report = 3, Dataport = 4, Codeunit = 5, XmlPort = 6, MenuSuite = 7, Page = 8
    }

    /// <summary>
    /// Imports object files into the running NAV client and exports objects from it
    /// </summary>
    public class NavWrapper
    {
        /// <summary>
        /// Null until SetNavisionClient runs; once set, every later call on this wrapper goes to
        /// that same client.
        /// </summary>
        IObjectDesigner navisionClient;

        /// <summary>
        /// Takes the running NAV client whose database has this name
        /// </summary>
        public void SetNavisionClient(string databaseName)
        {
            // Throws NoNavRunningException when no client has this database name; when several
            // have it, the first one found is kept.
            navisionClient = RuntimeObjectTableRoutines.GetNavisionClient(databaseName);
        }

        /// <summary>
        /// The client set, else the only one running
        /// </summary>
        IObjectDesigner NavisionClient
        {
            // With no client set, each access walks the running object table anew. It throws
            // NoNavRunningException when no client runs and SeveralNavClientsRunningException when
            // more than one does.
            get { return navisionClient ?? RuntimeObjectTableRoutines.GetNavisionClient(null); }
        }

        /// <summary>
        /// Any nonzero return from WriteObjects counts as failure, success codes such as S_FALSE
        /// included; the using block closes the file on that path too.
        /// </summary>
        public void SendToNav(string fileName)
        {
            using (FileStream file = File.OpenRead(fileName))
                if (NavisionClient.WriteObjects(new NavStream(file)) != 0)
                    throw new NavWritingObjectsException(fileName);
        }

        public void GetFromNav(NavObjects type, int objectNumber, string fileName)
        {
            // The object is buffered in memory and written to the file only after ReadObject
            // returns 0, so a failed read leaves any existing file untouched.
            MemoryStream text = new MemoryStream();
            if (NavisionClient.ReadObject((int)type, objectNumber, new NavStream(text)) != 0)
                throw new NavReadingObjectException(type, objectNumber);
            File.WriteAllBytes(fileName, text.ToArray());
        }
    }

    public class NavWritingObjectsException : Exception
    {
        public NavWritingObjectsException(string fileName)
        {
            FileName = fileName;
        }

        public string FileName { get; private set; }
    }

    public class NavReadingObjectException : Exception
    {
        public NavReadingObjectException(NavObjects type, int objectNumber)
        {
            Type = type;
            ObjectNumber = objectNumber;
        }

        public NavObjects Type { get; private set; }
        public int ObjectNumber { get; private set; }
    }

    /// <summary>
    /// A COM IStream over a .NET stream, to hand to NAV
    /// </summary>
    class NavStream : IStream
    {
        /// <summary>
        /// Not owned: NavStream never disposes it, so the caller's using or scope decides its
        /// lifetime.
        /// </summary>
        readonly Stream stream;

        public NavStream(Stream stream)
        {
            this.stream = stream;
        }

        /// <summary>
        /// Stream.Read may return fewer than cb bytes (0 at the end); that count, not cb, is
        /// reported through pcbRead when the caller passed a pointer.
        /// </summary>
        public void Read(byte[] pv, int cb, IntPtr pcbRead)
        {
            int read = stream.Read(pv, 0, cb);
            if (pcbRead != IntPtr.Zero)
                Marshal.WriteInt32(pcbRead, read);
        }

        /// <summary>
        /// Reports all cb bytes as written, since Stream.Write either writes them all or throws.
        /// </summary>
        public void Write(byte[] pv, int cb, IntPtr pcbWritten)
        {
            stream.Write(pv, 0, cb);
            if (pcbWritten != IntPtr.Zero)
                Marshal.WriteInt32(pcbWritten, cb);
        }

        public void Stat(out STATSTG pstatstg, int grfStatFlag)
        {
            // Type 2 is STGTY_STREAM; cbSize is the whole length whatever the position, and
            // grfStatFlag is ignored, so no name is ever returned.
            pstatstg = new STATSTG { type = 2, cbSize = stream.Length };
        }

        /// <summary>
        /// These throw NotImplementedException, whose HResult is E_NOTIMPL, so only Read, Write and
        /// Stat work on this stream.
        /// </summary>
        public void Seek(long dlibMove, int dwOrigin, IntPtr plibNewPosition) { throw new NotImplementedException(); }
        public void SetSize(long libNewSize) { throw new NotImplementedException(); }
        public void CopyTo(IStream pstm, long cb, IntPtr pcbRead, IntPtr pcbWritten) { throw new NotImplementedException(); }
        public void Commit(int grfCommitFlags) { throw new NotImplementedException(); }
        public void Revert() { throw new NotImplementedException(); }
        public void LockRegion(long libOffset, long cb, int dwLockType) { throw new NotImplementedException(); }
        public void UnlockRegion(long libOffset, long cb, int dwLockType) { throw new NotImplementedException(); }
        public void Clone(out IStream ppstm) { throw new NotImplementedException(); }
    }
}
