using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;

namespace PldConfigurator.Core.Properties;

[GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
[DebuggerNonUserCode]
internal class Resources
{
    private static System.Resources.ResourceManager _resourceManager;

    private static CultureInfo _resourceCulture;

    internal Resources()
    {
    }

    [EditorBrowsable(EditorBrowsableState.Advanced)]
    internal static System.Resources.ResourceManager ResourceManager
    {
        get
        {
            if (_resourceManager == null)
            {
                _resourceManager = new System.Resources.ResourceManager("PldConfigurator.Core.Properties.Resources", typeof(Resources).Assembly);
            }
            return _resourceManager;
        }
    }

    [EditorBrowsable(EditorBrowsableState.Advanced)]
    internal static CultureInfo Culture
    {
        get
        {
            return _resourceCulture;
        }
        set
        {
            _resourceCulture = value;
        }
    }

    internal static byte[] RamFlasherBinary
    {
        get
        {
            return (byte[])ResourceManager.GetObject("RamFlasherBinary", _resourceCulture);
        }
    }

    internal static byte[] RamEnabler
    {
        get
        {
            return (byte[])ResourceManager.GetObject("RamEnabler", _resourceCulture);
        }
    }

    internal static byte[] NorFlasherBinary
    {
        get
        {
            return (byte[])ResourceManager.GetObject("NorFlasherBinary", _resourceCulture);
        }
    }

    internal static byte[] _70Eflasher
    {
        get
        {
            return (byte[])ResourceManager.GetObject("70Eflasher", _resourceCulture);
        }
    }

    internal static byte[] UpdaterProg
    {
        get
        {
            return (byte[])ResourceManager.GetObject("UpdaterProg", _resourceCulture);
        }
    }

    internal static byte[] UpdaterTimer
    {
        get
        {
            return (byte[])ResourceManager.GetObject("UpdaterTimer", _resourceCulture);
        }
    }

    internal static byte[] UpdateBootinfoProg
    {
        get
        {
            return (byte[])ResourceManager.GetObject("UpdateBootinfoProg", _resourceCulture);
        }
    }

    internal static byte[] UpdateBootinfoTimer
    {
        get
        {
            return (byte[])ResourceManager.GetObject("UpdateBootinfoTimer", _resourceCulture);
        }
    }

    internal static byte[] BootMaster
    {
        get
        {
            return (byte[])ResourceManager.GetObject("BootMaster", _resourceCulture);
        }
    }
}
