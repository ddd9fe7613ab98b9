namespace WelveVo;

/// <summary>
/// The .NET 6+ Windows Forms SDK generates this class; a net48 build has to carry its own.
/// </summary>
internal static class ApplicationConfiguration
{
    /// <summary>Visual styles on, GDI (TextRenderer) text by default, as the generated one does.</summary>
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
