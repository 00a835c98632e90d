// Stand-in for Visual Studio 2008, the host that loads the add-in: it does the host's part and no more.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Windows.Forms;
using System.Xml.Linq;
using EnvDTE;
using EnvDTE80;
using Extensibility;
using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.VersionControl.Client;
using Microsoft.VisualStudio.CommandBars;
using Microsoft.VisualStudio.TeamFoundation.VersionControl;
using Navision;

namespace VisualStudio
{
    public class MenuItem
    {
        public string Command, Caption, TooltipText;
    }

    public class Host : IDisposable
    {
        public readonly List<MenuItem> Menu = new List<MenuItem>();
        readonly Dictionary<string, Command> commands = new Dictionary<string, Command>();
        readonly List<int> navClients = new List<int>();
        readonly VersionControlExt versionControl;
        readonly IDTCommandTarget addIn;
        readonly string progId;

        /// <summary>Starts the NAV clients, then loads the add-in named in the .AddIn file as Visual Studio does at start-up</summary>
        public Host(string addInFile, string serverFolder, string workspaceFolder, string[] navDatabases, string[] selectedItems)
        {
            RunningObjectTable table = RunningObjectTable.Current;
            foreach (string database in navDatabases)
                navClients.Add(table.Register(0, new NavClient(database), RunningObjectTable.CreateMoniker()));

            Workspace workspace = new Workspace { LocalFolder = workspaceFolder,
                VersionControlServer = new VersionControlServer { TeamFoundationServer = new TeamFoundationServer(serverFolder) } };
            versionControl = new VersionControlExt { Explorer = new VersionControlExplorerExt { Workspace = workspace,
                SelectedItems = selectedItems.Select(item => new VersionControlExplorerItem(workspace, item)).ToArray() } };

            XDocument registration = XDocument.Load(addInFile);
            Func<string, string> setting = name => registration.Descendants().First(element => element.Name.LocalName == name).Value;
            progId = setting("FullClassName");
            object connect = Assembly.LoadFrom(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(addInFile)), setting("Assembly"))).CreateInstance(progId);
            addIn = (IDTCommandTarget)connect;

            Array custom = new object[0];
            ((IDTExtensibility2)connect).OnConnection(Proxy(typeof(DTE2), null), ext_ConnectMode.ext_cm_Startup, Proxy(typeof(AddIn), null), ref custom);
            ((IDTExtensibility2)connect).OnStartupComplete(ref custom);
        }

        /// <summary>Clicks a menu item: asks the add-in for its state, and runs it when enabled and visible</summary>
        public vsCommandStatus Click(string caption)
        {
            string command = Menu.Single(item => item.Caption == caption).Command;
            vsCommandStatus status = vsCommandStatus.vsCommandStatusUnsupported;
            object commandText = null, variantIn = null, variantOut = null;
            bool handled = false;
            addIn.QueryStatus(command, vsCommandStatusTextWanted.vsCommandStatusTextWantedNone, ref status, ref commandText);
            if ((status & (vsCommandStatus.vsCommandStatusEnabled | vsCommandStatus.vsCommandStatusInvisible)) == vsCommandStatus.vsCommandStatusEnabled)
                addIn.Exec(command, vsCommandExecOption.vsCommandExecOptionDoDefault, ref variantIn, ref variantOut, ref handled);
            return status;
        }

        public void Dispose()
        {
            navClients.ForEach(RunningObjectTable.Current.Revoke);
        }

        /// <summary>Answers the dialogs that open: picks this choice where there is a list, then presses OK</summary>
        public static IDisposable AnswerDialogs(string choice, Action<string> read)
        {
            Timer timer = new Timer { Interval = 200 };
            timer.Tick += (sender, e) =>
            {
                foreach (Form dialog in Application.OpenForms.Cast<Form>().ToArray())
                {
                    ListBox list = dialog.Controls.OfType<ListBox>().FirstOrDefault();
                    if (list != null)
                        list.SelectedItem = choice;
                    FieldInfo messageText = dialog.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                    read(list != null ? dialog.Text + ": " + string.Join(", ", list.Items.Cast<string>()) : (string)messageText.GetValue(dialog));
                    dialog.DialogResult = DialogResult.OK;
                }
            };
            timer.Start();
            return timer;
        }

        object Answer(string member, object[] args, object state)
        {
            switch (member)
            {
                case "get_ProgID":
                    return progId;
                case "get_Commands":
                    return Proxy(typeof(Commands), null);
                case "Item":
                    return commands[(string)args[0]];
                case "AddNamedCommand":
                    string name = progId + "." + args[1];
                    return commands[name] = (Command)Proxy(typeof(Command), name);
                case "get_CommandBars":
                    return Proxy(typeof(CommandBars), null);
                case "get_Item":
                    // Only the Source Control Explorer bar exists here and any other name throws,
                    // whereas Visual Studio returns its other command bars too.
                    if ((string)args[0] == "Source Control Explorer")
                        return Proxy(typeof(CommandBar), null);
                    break;
                // The position argument is ignored and each control is appended to Menu in call
                // order, whereas Visual Studio places the control at the given index.
                case "AddControl":
                    MenuItem item = new MenuItem { Command = (string)state };
                    Menu.Add(item);
                    return Proxy(typeof(CommandBarControl), item);
                case "set_Caption":
                    return ((MenuItem)state).Caption = (string)args[0];
                case "set_TooltipText":
                    return ((MenuItem)state).TooltipText = (string)args[0];
                case "GetObject":
                    if ((string)args[0] == "Microsoft.VisualStudio.TeamFoundation.VersionControl.VersionControlExt")
                        return versionControl;
                    break;
            }
            // Any member not handled above throws NotImplementedException, whereas Visual Studio's
            // automation objects implement them; the add-in can only use these members under this
            // host.
            throw new NotImplementedException(member);
        }

        object Proxy(Type type, object state)
        {
            return new Automation(type, this, state).GetTransparentProxy();
        }

        class Automation : RealProxy
        {
            readonly Host host;
            readonly object state;

            public Automation(Type type, Host host, object state) : base(type)
            {
                this.host = host;
                this.state = state;
            }

            public override IMessage Invoke(IMessage msg)
            {
                IMethodCallMessage call = (IMethodCallMessage)msg;
                try
                {
                    return new ReturnMessage(host.Answer(call.MethodName, call.Args, state), call.Args, call.ArgCount, call.LogicalCallContext, call);
                }
                catch (Exception e)
                {
                    return new ReturnMessage(e, call);
                }
            }
        }

        static void Main(string[] args)
        {
            Func<string, string[]> option = flag => args.Where((arg, i) => i > 0 && args[i - 1] == flag).ToArray();
            string[] selectedItems = args.Skip(3).Where((arg, i) => !arg.StartsWith("--") && !args[i + 2].StartsWith("--")).ToArray();
            using (Host host = new Host(args[0], args[1], args[2], option("--nav"), selectedItems))
            using (AnswerDialogs(option("--choose").FirstOrDefault(), Console.WriteLine))
            {
                host.Menu.ForEach(item => Console.WriteLine("Source Control Explorer menu: {0} ({1})", item.Caption, item.Command));
                foreach (string caption in option("--click"))
                    Console.WriteLine("{0}: {1}", caption, host.Click(caption));
            }
        }
    }
}
