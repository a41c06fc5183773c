using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Resources;

namespace Zalralix.Host.Resources;

[GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
[DebuggerNonUserCode]
public class Global_de
{
    private static ResourceManager? resourceMan;
    private static CultureInfo? resourceCulture;

    internal Global_de()
    {
    }

    [EditorBrowsable(EditorBrowsableState.Advanced)]
    public static ResourceManager ResourceManager
    {
        get
        {
            if (Equals(null, resourceMan))
                resourceMan = new ResourceManager("Zalralix.Host.Resources.Global", typeof(Global_de).Assembly);
            return resourceMan;
        }
    }

    [EditorBrowsable(EditorBrowsableState.Advanced)]
    public static CultureInfo? Culture
    {
        get => resourceCulture;
        set => resourceCulture = value;
    }

    public static string? Importing_Measurements => ResourceManager.GetString("Importing Measurements", resourceCulture);

    public static string? May_take_some_time => ResourceManager.GetString("May take some time", resourceCulture);

    public static string? Cancel => ResourceManager.GetString("Cancel", resourceCulture);

    public static string? Import_Measurements => ResourceManager.GetString("Import Measurements", resourceCulture);

    public static string? No_Measurements => ResourceManager.GetString("No Measurements", resourceCulture);

    public static string? Version => ResourceManager.GetString("Version", resourceCulture);

    public static string? OK => ResourceManager.GetString("OK", resourceCulture);

    public static string? Error => ResourceManager.GetString("Error", resourceCulture);

    public static string? Only_Raa_Files => ResourceManager.GetString("Only Raa Files", resourceCulture);

    public static string? Settings => ResourceManager.GetString("Settings", resourceCulture);

    public static string? Language => ResourceManager.GetString("Language", resourceCulture);

    public static string? English => ResourceManager.GetString("English", resourceCulture);

    public static string? German => ResourceManager.GetString("German", resourceCulture);

    public static string? Attached_Measurements => ResourceManager.GetString("Attached Measurements", resourceCulture);
}
