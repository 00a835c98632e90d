/*
 * Moves NAV object text files between the items selected in Source Control Explorer and a running
 * NAV client, through NavWrapper. The constructor resolves the explorer's workspace to a version
 * control service, which is used to list the .txt items in selected folders. SendtoNAV and
 * GetfromNAV each clear the Logger, create a new wrapper in the field nw, expand the selection
 * into file paths and pass each one to a per-file helper that records the outcome. The helpers use
 * nw, so they work only after one of those public methods has set it. At the end, the info and
 * error counts decide which message box appears.
 */
using System;
using System.Text.RegularExpressions;

using Microsoft.TeamFoundation.VersionControl.Client;
using Microsoft.TeamFoundation.VersionControl;

using EnvDTE80;
using System.Windows.Forms;
using Microsoft.TeamFoundation.Client;
using Microsoft.VisualStudio.TeamFoundation.VersionControl;
using System.IO;
using MelbeTix.NavWrapper;
using MelbeTix;

namespace MelbeTix
{
    class NAVIntegrator
    {
        /// <summary>
        /// Opens a new TeamFoundationServer connection by the name of the server the explorer's
        /// workspace is bound to, then takes its VersionControlServer service, which SendtoNAV and
        /// GetfromNAV use to list folder contents.
        /// </summary>
        public NAVIntegrator(VersionControlExt newVce)
        {
            vce = newVce;
            vcexplorer = vce.Explorer;

            string tfsHostName = vcexplorer.Workspace.VersionControlServer.TeamFoundationServer.Name;
            tfs = new TeamFoundationServer(tfsHostName);
            vcserver = (VersionControlServer)tfs.GetService(typeof(VersionControlServer));

        }

        /// <summary>
        /// Maps the string type of Nav object into enumeration NavObjects
        /// </summary>
        /// <param name="strObjType"></param>
        /// <returns></returns>
        private NavObjects GetNavObjType(string strObjType)
        {
            // Table is also the fallback, so a code that is not listed below, such as "XYZ",
            // silently maps to Table instead of failing.
            NavObjects curObjType = NavObjects.Table;

            // The codes are compared case-sensitively in upper case, which is why GetOneFile
            // upper-cases the captured file type before calling.
            switch (strObjType)
            {
                case "TAB":
                    curObjType = NavObjects.Table;
                    break;
                case "FOR":
                    curObjType = NavObjects.Form;
                    break;
                case "REP":
                    curObjType = NavObjects.Report;
                    break;
                case "DAT":
                    curObjType = NavObjects.Dataport;
                    break;
                case "COD":
                    curObjType = NavObjects.Codeunit;
                    break;
                case "XML":
                    curObjType = NavObjects.XmlPort;
                    break;
                case "MEN":
                    curObjType = NavObjects.MenuSuite;
                    break;
                case "PAG": //Page
                    curObjType = NavObjects.Page;
                    break;
            }


            return curObjType;
        }

        /// <summary>
        /// This method sends the selected items to NAV
        /// </summary>
        public void SendtoNAV()
        {

            // The log is cleared first so that the counts checked after the loop reflect only the
            // files handled in this run.
            Logger log = Logger.GetInstance();
            log.ClearLog();

            // A new wrapper is created on every run; a client chosen during the run through
            // SetNavisionClient stays on this instance and is used for the files that follow.
            nw = new NavWrapper.NavWrapper();

            foreach (VersionControlExplorerItem item in vcexplorer.SelectedItems)
            {
                if (item.IsFolder)
                {
                    // A folder contributes the .txt items the server returns for it, each mapped
                    // to its local path in the workspace. A selected file is sent by its local
                    // path with no extension check here; ShowSendtoNAVMenu filters the selection
                    // when the menu is shown.
                    ItemSet items = vcserver.GetItems(item.SourceServerPath + @"\*.txt");
                    foreach (Item fileitem in items.Items)
                    {
                        SendOneFileToNav(log, vcexplorer.Workspace.GetLocalItemForServerItem(fileitem.ServerItem));
                    }
                }
                else
                    SendOneFileToNav(log, item.LocalPath);


            }




            // Nothing was logged, for example when the selected folders hold no .txt files, or
            // when every file failed with an exception that SendOneFileToNav reports in its own
            // message box rather than in the log.
            if (log.logInfo.Count == 0 && log.logError.Count == 0)
            {
                MessageBox.Show("There is nothing to send.");
                return;
            }

            if (log.logError.Count == 0)
            {
                MessageBox.Show(string.Format("{0} objects were exported to NAV successfully.",
                                    log.logInfo.Count));

            }
            else
            {
                // Builds one report with all errors before all info lines, such as
                // "Error:C:\nav\cod50000.txt:Failed to send to Nav".
                StringWriter sw = new StringWriter();
                
                sw.WriteLine("Finished with Errors");
                foreach (LogItem lg in log.logError)
                    sw.WriteLine("Error:{0}:{1}", lg.Item, lg.Message);
                foreach (LogItem lg in log.logInfo)
                    sw.WriteLine("Info :{0}:{1}", lg.Item, lg.Message);
                
                MessageBox.Show(sw.ToString());
            }

        }

        /// <summary>
        /// This method sends one file to NAV
        /// </summary>
        /// <param name="log"></param>
        /// <param name="strfileName"></param>
        private void SendOneFileToNav(Logger log, string strfileName)
        {
            // Write failures are logged under the exception's file name. When several NAV clients
            // are running, the user picks one, nw is switched to it and the same file is sent once
            // more. Cancelling the dialog logs nothing for the file.
            try
            {
                nw.SendToNav(strfileName);
                log.AppendInfo(strfileName, "Sent to Nav");
            }
            catch (NavWritingObjectsException ex)
            {
                log.AppendError(ex.FileName, "Failed to send to Nav");
            }
            catch (RuntimeObjectTableRoutines.NoNavRunningException)
            {
                log.AppendError(strfileName, "Failed to send no Nav Running");
            }
            catch (RuntimeObjectTableRoutines.SeveralNavClientsRunningException ex)
            {
                //propose to choose a client from existing list
                ChooseNavForm frm = new ChooseNavForm();
                frm.SetItems(ex.GetObjectNames());
                if (frm.ShowDialog() == DialogResult.OK)
                {
                    string selNavName = frm.GetSelectedItem();
                    try
                    {
                        nw.SetNavisionClient(selNavName);

                        nw.SendToNav(strfileName);
                        log.AppendInfo(strfileName, "Sent to Nav");

                    }
                    catch (RuntimeObjectTableRoutines.NoNavRunningException ex2)
                    {
                        log.AppendError(ex2.DatabaseName, "No Nav With such db name");

                    }
                    catch (NavWritingObjectsException ex2)
                    {
                        log.AppendError(ex2.FileName, "Failed to send to Nav");
                    }


                }
            }

            catch (Exception ex)
            {
                // Any other exception is only shown to the user and is not logged, so it does not
                // count towards the error total.
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// This method gets the selected files from NAV
        /// </summary>
        public void GetfromNAV()
        {
            string strfileName;

            Logger log = Logger.GetInstance();
            log.ClearLog();

            

            nw = new NavWrapper.NavWrapper();

            // Applied to the lower-cased path, "c:\nav\cod50000.txt" gives Path "c:\nav\",
            // Filetype "cod" and ObjId "50000". Path is lazy, so the three letters are taken at
            // the earliest position that still leaves digits followed by .txt at the end.
            Regex regFileName = new Regex(@"(?<Path>.*?)(?<Filetype>\w{3})(?<ObjId>\d+)(\.txt$)");

            foreach (VersionControlExplorerItem item in vcexplorer.SelectedItems)
            {
                if (item.IsFolder)
                {
                    ItemSet items = vcserver.GetItems(item.SourceServerPath + @"\*.txt");
                    foreach (Item fileitem in items.Items)
                    {
                        strfileName = vcexplorer.Workspace.GetLocalItemForServerItem(fileitem.ServerItem);
                        GetOneFile(strfileName, log, regFileName);
                    }
                }
                else
                GetOneFile(item.LocalPath, log, regFileName);
                  
            }


            if (log.logInfo.Count == 0 && log.logError.Count == 0)
            {
                MessageBox.Show("There is nothing to import from NAV.");
                return;
            }

            if (log.logError.Count == 0)
            {
                MessageBox.Show(string.Format("{0} objects were imported from NAV successfully.", log.logInfo.Count));
                
            }
            else
            {
                StringWriter sw = new StringWriter();
                
                sw.WriteLine("Finished with Errors");
                foreach (LogItem lg in log.logError)
                    sw.WriteLine("Error:{0}:{1}", lg.Item, lg.Message);
                foreach (LogItem lg in log.logInfo)
                    sw.WriteLine("Info :{0}:{1}", lg.Item, lg.Message);

                MessageBox.Show(sw.ToString());
            }

        }

        /// <summary>
        /// This method gets the file from nav as line example "table10060.txt"
        /// </summary>
        /// <param name="strfileName"></param>
        private void GetOneFile(string strfileName, Logger log, Regex theReg)
        {
            // Lower-casing lets ".TXT" endings match too. Because the pattern is anchored at the
            // end, a path yields at most one match; a name such as "readme.txt" yields none, and
            // the file is skipped without any log entry.
            MatchCollection nms = theReg.Matches(strfileName.ToLower());
            foreach (Match m in nms)
            {
                if (m.Length == 0)
                    continue;

                NavObjects navType = GetNavObjType(m.Groups["Filetype"].Value.ToUpper());
                // A digit run beyond the Int32 range throws here, outside the try below, so the
                // exception leaves GetfromNAV.
                int ObjId = Convert.ToInt32(m.Groups["ObjId"].Value);

                try
                {
                    // The file is checked out before NavWrapper writes the exported object into
                    // it. Every failure branch below undoes this pending edit, so only successful
                    // imports stay checked out.
                    vcexplorer.Workspace.PendEdit(strfileName);


                    nw.GetFromNav(navType, ObjId, strfileName);

                    // Entries are keyed by type and number, for example "Codeunit_50000", rather
                    // than by file path.
                    log.AppendInfo(string.Format("{0}_{1}", navType, ObjId), "Get from Nav");

                }
                catch (RuntimeObjectTableRoutines.NoNavRunningException ex)
                {
                    log.AppendError(ex.DatabaseName, "No Nav Running");
                    vcexplorer.Workspace.Undo(strfileName);
                }
                catch (NavWrapper.NavReadingObjectException ex)
                {
                    vcexplorer.Workspace.Undo(strfileName);

                    log.AppendError(string.Format("{0}_{1}", ex.Type, ex.ObjectNumber), "Failed to get from Nav");

                }
                catch (RuntimeObjectTableRoutines.SeveralNavClientsRunningException ex)
                {
                    // The pending edit is undone before the dialog. If the user picks a client,
                    // the edit is pended again and the import retried once on that client.
                    // Cancelling leaves the file unchanged and unlogged.
                    vcexplorer.Workspace.Undo(strfileName);

                    //propose to choose a client from existing list
                    ChooseNavForm frm = new ChooseNavForm();
                    frm.SetItems(ex.GetObjectNames());
                    if (frm.ShowDialog() == DialogResult.OK)
                    {
                        string selNavName = frm.GetSelectedItem();
                        try
                        {
                            nw.SetNavisionClient(selNavName);
                            vcexplorer.Workspace.PendEdit(strfileName);


                            nw.GetFromNav(navType, ObjId, strfileName);

                            log.AppendInfo(string.Format("{0}_{1}", navType, ObjId), "Get from Nav");


                        }
                        catch (RuntimeObjectTableRoutines.NoNavRunningException ex2)
                        {
                            vcexplorer.Workspace.Undo(strfileName);

                            log.AppendError(ex2.DatabaseName, "No Nav With such db name");

                        }
                        catch (NavReadingObjectException ex2)
                        {
                            vcexplorer.Workspace.Undo(strfileName);

                            log.AppendError(string.Format("{0}_{1}", ex2.Type, ex2.ObjectNumber), "Failed to get from Nav");
                        }


                    }
                }
            }

        }

        /// <summary>
        /// Controllers the visibility of Send item to VS Explorer
        /// </summary>
        /// <returns></returns>
        public Boolean ShowSendtoNAVMenu()
        {
            // Returns true only when every selected item is a folder or a path ending in ".txt" in
            // any case. The first other file stops the loop with false, and an empty selection
            // also gives false, so QueryStatus hides the send command.
            Boolean blnShow = false;


            foreach (VersionControlExplorerItem item in vcexplorer.SelectedItems)
            {
                string lowerString = item.SourceServerPath.ToLower();

                if ((lowerString.EndsWith(".txt")) || item.IsFolder)
                    blnShow = true;
                else
                {
                    blnShow = false;
                    break;
                }

            }

            return blnShow;

        }


        /// <summary>
        /// vcexplorer supplies the selection and workspace, and vcserver lists folder contents. nw
        /// is replaced at the start of each SendtoNAV or GetfromNAV call and shared with their
        /// per-file helpers.
        /// </summary>
        VersionControlExt vce;
        VersionControlExplorerExt vcexplorer;
        TeamFoundationServer tfs;
        VersionControlServer vcserver;

        NavWrapper.NavWrapper nw;
    }
}
