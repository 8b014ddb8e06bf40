/*
 * Looks texts up by name in this assembly's ZennoRix.Flashers.Resources resource set through one
 * shared ResourceManager, for the current UI culture.
 */
using System.Resources;

namespace ZennoRix.Flashers
{
    /// <summary>
    /// Texts of Resources.resx.
    /// </summary>
    internal static class Resources
    {
        private static readonly ResourceManager manager = new ResourceManager("ZennoRix.Flashers.Resources", typeof(Resources).Assembly);

        internal static string MSG_NO_DEVICE
        {
            get { return manager.GetString("MSG_NO_DEVICE"); }
        }
    }
}
