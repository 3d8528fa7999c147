namespace BluetoothReceiver;

/// <summary>
/// What the .NET 6+ SDK generates for Windows Forms, written out for .NET Framework 4.8.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
