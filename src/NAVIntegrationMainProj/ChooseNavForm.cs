using System.Windows.Forms;

namespace MelbeTix
{
    /// <summary>
    /// Lets the user choose one of several running NAV clients by its database name
    /// </summary>
    public class ChooseNavForm : Form
    {
        ListBox lstNavClients = new ListBox();

        public ChooseNavForm()
        {
            Text = "Choose NAV client";
            Button btnCancel = new Button();
            btnCancel.Text = "Cancel";
            btnCancel.DialogResult = DialogResult.Cancel;
            Button btnOK = new Button();
            btnOK.Text = "OK";
            btnOK.DialogResult = DialogResult.OK;
            AcceptButton = btnOK;
            CancelButton = btnCancel;
            lstNavClients.Dock = DockStyle.Fill;
            btnOK.Dock = btnCancel.Dock = DockStyle.Bottom;
            // Added first on purpose. WinForms docks the last-added control first, so the buttons
            // claim the bottom and the list fills the rest.
            Controls.AddRange(new Control[] { lstNavClients, btnOK, btnCancel });
        }

        /// <summary>
        /// Lists the names to choose from, the first one selected
        /// </summary>
        public void SetItems(string[] items)
        {
            lstNavClients.Items.AddRange(items);
            // Items are appended, not replaced. An empty array makes setting index 0 throw
            // ArgumentOutOfRangeException.
            lstNavClients.SelectedIndex = 0;
        }

        public string GetSelectedItem()
        {
            return (string)lstNavClients.SelectedItem;
        }
    }
}
