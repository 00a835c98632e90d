/*
 * Runs the add-in end to end inside a throwaway folder tree. The tree holds a version control
 * server folder, its workspace copy, and two NAV databases, each a folder named after the
 * database. Click loads the add-in into a fresh Host with the chosen databases and selected items
 * and answers every dialog by picking "Other". It records each dialog's text and checks the two
 * menu entries before clicking one. Tests then compare files in the databases and workspace, the
 * dialog texts, and the shared Logger's info and error lists. The Logger is one instance for the
 * whole process, so these checks see whatever the latest command left there.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EnvDTE;
using MelbeTix.NavWrapper;
using VisualStudio;
using Xunit;

namespace MelbeTix.Tests
{
    public class JobTests : IDisposable
    {
        /// <summary>
        /// The status of a visible, enabled command; a hidden one is Supported together with
        /// Invisible.
        /// </summary>
        const vsCommandStatus Shown = vsCommandStatus.vsCommandStatusEnabled | vsCommandStatus.vsCommandStatusSupported;
        /// <summary>
        /// A random folder under the temp path per test instance. The .AddIn registration file is
        /// expected beside the test assembly.
        /// </summary>
        readonly string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()), addIn = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NAVIntegration.AddIn");
        readonly List<string> dialogs = new List<string>();
        /// <summary>
        /// The add-in's singleton, so entries written during Click are read here afterwards.
        /// </summary>
        readonly Logger log = Logger.GetInstance();

        public JobTests()
        {
            // "server" plays the server's item store ($/) and "ws" the workspace mapped to it. The
            // stub client named by "Cronus" or "Other" reports that folder name as its database
            // name.
            foreach (string folder in new[] { "server/objects", "ws/objects", "Cronus", "Other" })
                Directory.CreateDirectory(Path.Combine(root, folder));
            CheckIn("objects/TAB18.txt", "OBJECT Table 18 Customer\r\n{\r\n}\r\n");
            CheckIn("objects/COD80.txt", "OBJECT Codeunit 80 Sales-Post\r\n{\r\n}\r\n");
            // This text has no "OBJECT type number" header, so the stub's WriteObjects matches
            // nothing and returns E_FAIL; sending it yields the error the send test expects.
            CheckIn("objects/Readme.txt", "The sales objects.\r\n");
        }

        public void Dispose()
        {
            Directory.Delete(root, true);
        }

        void Write(string file, string text)
        {
            File.WriteAllText(Path.Combine(root, file), text);
        }

        /// <summary>
        /// Same text on server and in the workspace, as after a check-in, so an undone checkout
        /// restores exactly this text.
        /// </summary>
        void CheckIn(string item, string text)
        {
            Write("server/" + item, text);
            Write("ws/" + item, text);
        }

        string Read(string file)
        {
            return File.ReadAllText(Path.Combine(root, file));
        }

        /// <summary>
        /// Each call registers its own NAV clients, and disposing the Host revokes them, so clients
        /// from one click never show up in the next.
        /// </summary>
        vsCommandStatus Click(string caption, string[] navDatabases, params string[] selectedItems)
        {
            using (Host host = new Host(addIn, Path.Combine(root, "server"), Path.Combine(root, "ws"), navDatabases.Select(database => Path.Combine(root, database)).ToArray(), selectedItems))
            using (Host.AnswerDialogs("Other", dialogs.Add))
            {
                Assert.Equal(new[] { "MelbeTix.Connect.GetfromNAV: Get from NAV", "MelbeTix.Connect.SendtoNAV: Send to NAV" },
                    host.Menu.Select(item => item.Command + ": " + item.Caption));
                return host.Click(caption);
            }
        }

        [Theory]
        [InlineData("$/objects", true)]
        [InlineData("$/objects/TAB18.txt", true)]
        [InlineData("$/objects/Design.doc", false)]
        public void LoadPutsBothItemsOnTheMenuAndSendToNavShowsForFoldersAndTextFilesOnly(string selectedItem, bool shown)
        {
            // A folder and a .txt file show Send to NAV, and a .doc file hides it; Get from NAV
            // shows for all three.
            Assert.Equal(shown ? Shown : vsCommandStatus.vsCommandStatusSupported | vsCommandStatus.vsCommandStatusInvisible,
                Click("Send to NAV", new string[0], selectedItem));
            Assert.Equal(Shown, Click("Get from NAV", new string[0], selectedItem));
        }

        [Fact]
        public void SendToNavImportsTheObjectsAndLogsTheFileNavRefuses()
        {
            CheckIn("PAG21.txt", "OBJECT Page 21 Customer Card\r\n{\r\n}\r\n");
            // Selects a folder and a file at the server root. With one client running no chooser
            // opens. The three objects land as type_number files (Table 18 as 1_18.txt, Page 21 as
            // 8_21.txt), each holding its whole source file, since each file has one object.
            // Readme.txt gives the single error, and one summary dialog follows.
            Click("Send to NAV", new[] { "Cronus" }, "$/objects", "$/PAG21.txt");

            Assert.Equal(new[] { "objects/TAB18.txt", "objects/COD80.txt", "PAG21.txt" }.Select(item => Read("server/" + item)),
                new[] { "Cronus/1_18.txt", "Cronus/5_80.txt", "Cronus/8_21.txt" }.Select(Read));
            Assert.EndsWith("Readme.txt", log.logError.Single().Item);
            Assert.Equal(3, log.logInfo.Count);
            Assert.StartsWith("Finished with Errors", dialogs.Single());
        }

        [Fact]
        public void GetFromNavExportsTheObjectsAndUndoesTheCheckoutOfAMissingOne()
        {
            // The database holds changed versions of two objects. Report 206 is checked in but
            // missing from Cronus, so its ReadObject fails, and the local edit must give way to
            // the server copy.
            Write("Cronus/1_18.txt", "OBJECT Table 18 Customer\r\n{ changed }\r\n");
            Write("Cronus/5_80.txt", "OBJECT Codeunit 80 Sales-Post\r\n{ changed }\r\n");
            CheckIn("objects/REP206.txt", "OBJECT Report 206 Sales - Invoice\r\n{\r\n}\r\n");
            Write("ws/objects/REP206.txt", "a local edit");
            Click("Get from NAV", new[] { "Cronus" }, "$/objects/TAB18.txt", "$/objects/COD80.txt", "$/objects/REP206.txt");

            Assert.Equal(Read("Cronus/1_18.txt"), Read("ws/objects/TAB18.txt"));
            Assert.Equal(Read("Cronus/5_80.txt"), Read("ws/objects/COD80.txt"));
            Assert.Equal(Read("server/objects/REP206.txt"), Read("ws/objects/REP206.txt"));
            // Items are logged as type name, "_" and number, for example "Table_18".
            Assert.Equal(new[] { "Table_18", "Codeunit_80" }, log.logInfo.Select(item => item.Item));
            Assert.Equal("Report_206", log.logError.Single().Item);

            // With no NAV database, no client is running, so the click logs one error and no info.
            Click("Get from NAV", new string[0], "$/objects/TAB18.txt");
            Assert.Equal("No Nav Running", log.logError.Single().Message);
            Assert.Empty(log.logInfo);
        }

        [Fact]
        public void TheNavClientChosenAmongSeveralServesTheWholeRun()
        {
            // Two clients are running, so the chooser opens first, listing both in registration
            // order; it is answered with Other. The summary dialog is the second entry.
            Click("Send to NAV", new[] { "Cronus", "Other" }, "$/objects");

            Assert.Equal("Choose NAV client: Cronus, Other", dialogs.First());
            Assert.Equal(2, dialogs.Count);
            // Both objects reach Other and none reach Cronus, so the chosen client serves every
            // file of the run.
            Assert.Equal(new[] { "1_18.txt", "5_80.txt" }, Directory.GetFiles(Path.Combine(root, "Other")).Select(Path.GetFileName).OrderBy(file => file));
            Assert.Empty(Directory.GetFiles(Path.Combine(root, "Cronus")));
        }

        [Fact]
        public void SetNavisionClientRefusesADatabaseNameNoClientHas()
        {
            // Root serves as both server and workspace folder, with nothing selected. The only
            // client reports "Cronus", so the name "Missing" matches none.
            using (new Host(addIn, root, root, new[] { Path.Combine(root, "Cronus") }, new string[0]))
                Assert.Equal("Missing", Assert.Throws<RuntimeObjectTableRoutines.NoNavRunningException>(
                    () => new NavWrapper.NavWrapper().SetNavisionClient("Missing")).DatabaseName);
        }
    }
}
