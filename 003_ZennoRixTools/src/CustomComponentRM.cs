/*
 * Resource manager for a type. If reading the string "Name" throws during construction, it points
 * MainAssembly at the executable assembly so that later lookups search there.
 */
using System;
using System.Text;
using System.ComponentModel;
using System.Reflection;
using System.Resources;

namespace ZennoRix.Tools
{
    public class CustomComponentRM: ComponentResourceManager
    {
        Assembly callAssRef, exeAssRef;
        Type GetByNameType;

        public CustomComponentRM(Type a_type, Assembly a_callingAssembly, Assembly a_exeAssembly) : base(a_type)
        {
            GetByNameType = a_type;
            callAssRef = a_callingAssembly;
            exeAssRef = a_exeAssembly;
            SetExeRM();
        }

        private void SetExeRM()
        {
            try
            {
                // Only whether this call throws matters; the returned string is discarded.
                this.GetString("Name");
            }
            catch
            {
                this.MainAssembly = exeAssRef;
            }
        }
    }
}
