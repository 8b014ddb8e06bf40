using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace ZennoRix.Tools
{
    // The update reminder's window: tells that a newer release may be available.
    public class UpdateForm : Form
    {
        readonly CustomComponentRM rm;

        public CustomComponentRM GetRM
        {
            get { return rm; }
        }

        public UpdateForm(Assembly a_callingAssembly)
        {
            rm = new CustomComponentRM(typeof(UpdateForm), a_callingAssembly, Assembly.GetEntryAssembly() ?? a_callingAssembly);
            Text = rm.GetString("UpdFormTitle");
            Controls.Add(new Label { Text = rm.GetString("UpdFormMessage"), Dock = DockStyle.Fill, Padding = new Padding(12) });
            ClientSize = new Size(360, 100);
        }
    }
}
