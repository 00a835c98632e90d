// Stand-in for the Dynamics NAV classic client: its object designer over a folder that is its database.
using System;
using System.IO;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using System.Text.RegularExpressions;
using MelbeTix.NavWrapper;

namespace Navision
{
    public class NavClient : IObjectDesigner
    {
        const int E_FAIL = unchecked((int)0x80004005), E_NOTIMPL = unchecked((int)0x80004001);
        static readonly string[] types = { null, "Table", "Form", "Report", "Dataport", "Codeunit", "XMLport", "MenuSuite", "Page" };
        static readonly Regex navObject = new Regex(@"^OBJECT (" + string.Join("|", types, 1, 8) + @") (\d+) \S.*?(?=^OBJECT |\z)",
            RegexOptions.Multiline | RegexOptions.Singleline);
        static readonly Encoding text = Encoding.GetEncoding(28591);
        readonly string database;

        public NavClient(string database)
        {
            this.database = database;
        }

        string ObjectFile(int objectType, int objectId)
        {
            return Path.Combine(database, objectType + "_" + objectId + ".txt");
        }

        /// <summary>Stores each object of the text, or nothing when the text holds none</summary>
        public int WriteObjects(IStream source)
        {
            STATSTG stat;
            source.Stat(out stat, 1);
            byte[] bytes = new byte[stat.cbSize];
            source.Read(bytes, bytes.Length, IntPtr.Zero);
            MatchCollection objects = navObject.Matches(text.GetString(bytes));
            foreach (Match found in objects)
                File.WriteAllText(ObjectFile(Array.IndexOf(types, found.Groups[1].Value), int.Parse(found.Groups[2].Value)), found.Value, text);
            return objects.Count > 0 ? 0 : E_FAIL;
        }

        public int ReadObject(int objectType, int objectId, IStream destination)
        {
            string file = ObjectFile(objectType, objectId);
            if (!File.Exists(file))
                return E_FAIL;
            byte[] bytes = File.ReadAllBytes(file);
            destination.Write(bytes, bytes.Length, IntPtr.Zero);
            return 0;
        }

        public int GetDatabaseName(out string databaseName)
        {
            databaseName = Path.GetFileName(Path.GetFullPath(database).TrimEnd('/'));
            return 0;
        }

        /// <summary>
        /// These return E_NOTIMPL in this stub, whereas the NAV client carries out filtered export,
        /// compilation and the server-name query.
        /// </summary>
        public int ReadObjects(string filter, IStream destination) { return E_NOTIMPL; }
        public int CompileObject(int objectType, int objectId) { return E_NOTIMPL; }
        public int CompileObjects(string filter) { return E_NOTIMPL; }
        public int GetServerName(out string serverName) { serverName = null; return E_NOTIMPL; }
    }
}
