/*
 * Builds a fixed-size window whose title and message come from a CustomComponentRM set up with
 * this form type, the calling assembly and the entry assembly (or the caller when there is none).
 */
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace ZennoRix.Tools
{
    // The update reminder's window: tells that a newer release may be available.
    public class UpdateForm : Form
    {
        public CustomComponentRM GetRM { get; }

        public UpdateForm(Assembly a_callingAssembly)
        {
            GetRM = new CustomComponentRM(typeof(UpdateForm), a_callingAssembly, Assembly.GetEntryAssembly() ?? a_callingAssembly);
            Text = GetRM.GetString("UpdFormTitle");
            Controls.Add(new Label { Text = GetRM.GetString("UpdFormMessage"), Dock = DockStyle.Fill, Padding = new Padding(12) });
            ClientSize = new Size(360, 100);
        }
    }
}
