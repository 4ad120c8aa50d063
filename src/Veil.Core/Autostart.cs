using Microsoft.Win32;
namespace Veil.Core;

public static class Autostart
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string Value = "Veil";

    public static bool On
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            // A missing Run key, or a value of any non-string type, reads as off.
            return key?.GetValue(Value) is string;
        }
    }

    public static void Set(bool on)
    {
        // With overridden paths the Run key is left alone.
        if (Paths.Overridden) return;
        // CreateSubKey opens the key for writing and creates it if absent, so both branches get a
        // key.
        using var key = Registry.CurrentUser.CreateSubKey(RunKey);
        // Launched as `--tray` so Veil doesn't open a window every sign-in.
        if (on) key!.SetValue(Value, "\"" + Environment.ProcessPath + "\" --tray");
        else key!.DeleteValue(Value, false);
    }
}
