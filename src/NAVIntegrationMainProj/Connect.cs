using System;
using System.Windows.Forms;
using Extensibility;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio.CommandBars;
using Microsoft.VisualStudio.TeamFoundation.VersionControl;


namespace MelbeTix
{
    /// <summary>The object for implementing an Add-in.</summary>
    /// <seealso class='IDTExtensibility2' />
    public class Connect : IDTExtensibility2, IDTCommandTarget
	{
		/// <summary>Implements the constructor for the Add-in object. Place your initialization code within this method.</summary>
		public Connect()
		{
		}

		/// <summary>Implements the OnConnection method of the IDTExtensibility2 interface. Receives notification that the Add-in is being loaded.</summary>
		/// <param term='application'>Root object of the host application.</param>
		/// <param term='connectMode'>Describes how the Add-in is being loaded.</param>
		/// <param term='addInInst'>Object representing this Add-in.</param>
		/// <seealso class='IDTExtensibility2' />
		public void OnConnection(object application, ext_ConnectMode connectMode, object addInInst, ref Array custom)
		{
			// OnConnection runs before OnStartupComplete, QueryStatus and Exec, which all
			// dereference these two fields.
			_applicationObject = (DTE2)application;
			_addInInstance = (AddIn)addInInst;
		}

		/// <summary>Implements the OnDisconnection method of the IDTExtensibility2 interface. Receives notification that the Add-in is being unloaded.</summary>
		/// <param term='disconnectMode'>Describes how the Add-in is being unloaded.</param>
		/// <param term='custom'>Array of parameters that are host application specific.</param>
		/// <seealso class='IDTExtensibility2' />
		public void OnDisconnection(ext_DisconnectMode disconnectMode, ref Array custom)
		{
		}

		/// <summary>Implements the OnAddInsUpdate method of the IDTExtensibility2 interface. Receives notification when the collection of Add-ins has changed.</summary>
		/// <param term='custom'>Array of parameters that are host application specific.</param>
		/// <seealso class='IDTExtensibility2' />		
		public void OnAddInsUpdate(ref Array custom)
		{
		}

		/// <summary>Implements the OnStartupComplete method of the IDTExtensibility2 interface. Receives notification that the host application has completed loading.</summary>
		/// <param term='custom'>Array of parameters that are host application specific.</param>
		/// <seealso class='IDTExtensibility2' />
		public void OnStartupComplete(ref Array custom)
		{
            Command cmdGetFromNAV = null;
            Command cmdSendToNAV = null;

            CommandBarControl cbcSendToNAVitem = null;
            CommandBarControl cbcGetFromNAVitem = null;

            // The last argument is the bitmap index handed to AddNamedCommand for the command's
            // icon.
            AddNewMenuItem(Connect.GETFROMNAV_COMMAND_NAME, "Get from NAV", cmdGetFromNAV, cbcGetFromNAVitem, 59);
            AddNewMenuItem(Connect.SENDTONAV_COMMAND_NAME, "Send to NAV", cmdSendToNAV, cbcSendToNAVitem, 25);

		}


		/// <summary>Implements the OnBeginShutdown method of the IDTExtensibility2 interface. Receives notification that the host application is being unloaded.</summary>
		/// <param term='custom'>Array of parameters that are host application specific.</param>
		/// <seealso class='IDTExtensibility2' />
		public void OnBeginShutdown(ref Array custom)
		{
		}

		/// <summary>Implements the QueryStatus method of the IDTCommandTarget interface. This is called when the command's availability is updated</summary>
		/// <param term='commandName'>The name of the command to determine state for.</param>
		/// <param term='neededText'>Text that is needed for the command.</param>
		/// <param term='status'>The state of the command in the user interface.</param>
		/// <param term='commandText'>Text requested by the neededText parameter.</param>
		/// <seealso class='Exec' />
        public void QueryStatus(string CmdName, vsCommandStatusTextWanted NeededText, ref vsCommandStatus StatusOption, ref object CommandText)
        {
            // Status is set only when no text is requested. For other requests StatusOption is
            // returned as received.
            if (NeededText == vsCommandStatusTextWanted.vsCommandStatusTextWantedNone)
            {
                // Commands registered through AddNamedCommand are addressed as ProgID + "." +
                // short name, so the comparison must use the same form.
                if (CmdName == _addInInstance.ProgID + "." + SENDTONAV_COMMAND_NAME)
                {
                    // Each status query builds a NAVIntegrator, which connects to the Team
                    // Foundation server in its constructor. The item is hidden rather than
                    // disabled when the selection has a file that is not .txt.
                    StatusOption = new NAVIntegrator((VersionControlExt)_applicationObject.GetObject("Microsoft.VisualStudio.TeamFoundation.VersionControl.VersionControlExt")).ShowSendtoNAVMenu()
                        ? vsCommandStatus.vsCommandStatusEnabled | vsCommandStatus.vsCommandStatusSupported
                        : vsCommandStatus.vsCommandStatusInvisible | vsCommandStatus.vsCommandStatusSupported;
                }

                if (CmdName == _addInInstance.ProgID + "." + GETFROMNAV_COMMAND_NAME)
                {
                    // Get from NAV is always offered. Files whose names do not fit the pattern are
                    // skipped later in GetOneFile.
                    StatusOption = vsCommandStatus.vsCommandStatusEnabled | vsCommandStatus.vsCommandStatusSupported;
                }

            }
        }

		/// <summary>Implements the Exec method of the IDTCommandTarget interface. This is called when the command is invoked.</summary>
		/// <param term='commandName'>The name of the command to execute.</param>
		/// <param term='executeOption'>Describes how the command should be run.</param>
		/// <param term='varIn'>Parameters passed from the caller to the command handler.</param>
		/// <param term='varOut'>Parameters passed from the command handler to the caller.</param>
		/// <param term='handled'>Informs the caller if the command was handled or not.</param>
		/// <seealso class='Exec' />
        public void Exec(string CmdName, vsCommandExecOption ExecuteOption, ref object VariantIn, ref object VariantOut, ref bool Handled)
        {

            Handled = false;

            // The integrator is built before the option check, so the server connection is made
            // even when the command does not run.
            NAVIntegrator NAVintegr = new NAVIntegrator((VersionControlExt)_applicationObject.GetObject("Microsoft.VisualStudio.TeamFoundation.VersionControl.VersionControlExt"));

            // Only a default invocation runs a command. Any other option does nothing.
            if (ExecuteOption == vsCommandExecOption.vsCommandExecOptionDoDefault)
            {

                if (CmdName == _addInInstance.ProgID + "." + SENDTONAV_COMMAND_NAME)
                {
                    NAVintegr.SendtoNAV();
                }

                if (CmdName == _addInInstance.ProgID + "." + GETFROMNAV_COMMAND_NAME)
                {
                    NAVintegr.GetfromNAV();
                }

            }

        }

        /// <summary>
        /// This method add the items to the menu of explorer
        /// </summary>
        /// <param name="strCommandName">Command name</param>
        /// <param name="strMenuCaption">Menu caption</param>
        /// <param name="cmdCommand">COmmand object</param>
        /// <param name="cbcMenuItem">Control bar</param>
        /// <param name="intBitmap">Bitmap image for item</param>
        private void AddNewMenuItem(string strCommandName, string strMenuCaption, Command cmdCommand,
            CommandBarControl cbcMenuItem, int intBitmap)
        {
            CommandBar cmsdSourceControlExplorer;
            CommandBars cmsSourceControlExplorer;

            object[] contextUIGuids = null;


            // Any failure in registering the command or adding the control is swallowed, and the
            // menu item is then simply absent.
            try
            {
                try
                {
                    // Commands.Item throws when the command does not exist yet. The empty catch
                    // turns that into the null case below.
                    cmdCommand = _applicationObject.Commands.Item(_addInInstance.ProgID + "." + strCommandName, -1);
                }
                catch
                {}

                // The control is added only when the command is newly created. A command surviving
                // from an earlier load keeps its control, so the menu item is not duplicated.
                if (cmdCommand == null)
                {
                    cmdCommand = _applicationObject.Commands.AddNamedCommand(_addInInstance,
                        strCommandName, strCommandName, strMenuCaption, true, intBitmap,
                        ref contextUIGuids, (int)vsCommandStatus.vsCommandStatusSupported+
                        (int)vsCommandStatus.vsCommandStatusEnabled);

                    cmsSourceControlExplorer = (CommandBars)_applicationObject.CommandBars;
                    // The command bar is looked up by this exact name. If no bar has it, the
                    // lookup fails and the outer catch hides the failure.
                    cmsdSourceControlExplorer = cmsSourceControlExplorer["Source Control Explorer"];

                    // The control goes in at position 7 of the Source Control Explorer context
                    // menu.
                    cbcMenuItem = (CommandBarControl)cmdCommand.AddControl(cmsdSourceControlExplorer, 7);

                    cbcMenuItem.Caption = strMenuCaption;
                    cbcMenuItem.TooltipText = strMenuCaption;
                }
            }
            catch
            {
            }
        }


		private EnvDTE80.DTE2 _applicationObject;
		private AddIn _addInInstance;
        /// <summary>
        /// These short names are combined with ProgID here and in QueryStatus and Exec. All uses
        /// must agree.
        /// </summary>
        private const string SENDTONAV_COMMAND_NAME = "SendtoNAV";
        private const string GETFROMNAV_COMMAND_NAME = "GetfromNAV";
    }
}
