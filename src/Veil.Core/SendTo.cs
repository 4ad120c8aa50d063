namespace Veil.Core;

/// <summary>
/// The right-click → Send to → "Clean with Veil" entry: a shortcut in the per-user Send To folder
/// that starts the program with `--sendto`.
/// </summary>
public static class SendTo
{
    public const string Name = "Clean with Veil";

    // The per-user Send To folder, or the VEIL_SENDTO_DIR override.
    private static string Folder =>
        Environment.GetEnvironmentVariable("VEIL_SENDTO_DIR") is { Length: > 0 } o ? o
        : Environment.GetFolderPath(Environment.SpecialFolder.SendTo);

    /// <summary>
    /// Exists and Remove look only under the current Name, so a shortcut saved under another name
    /// isn't found.
    /// </summary>
    private static string LinkFile => Path.Combine(Folder, Name + ".lnk");

    public static bool Exists => File.Exists(LinkFile);

    // Writes the .lnk through WScript.Shell (target, arguments, working folder, description).
    public static void Create()
    {
        // Checked before any COM object exists, so failing here leaves nothing to release.
        var program = Environment.ProcessPath
            ?? throw new InvalidOperationException("The program's own path is not known.");

        // GetTypeFromProgID gives null when the WScript.Shell ProgID isn't registered.
        var shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")
            ?? throw new InvalidOperationException("Windows Script Host is not available on this PC."))!;
        try
        {
            dynamic sh = shell;
            dynamic link = sh.CreateShortcut(LinkFile);
            link.TargetPath = program;
            link.Arguments = "--sendto";
            link.WorkingDirectory = Path.GetDirectoryName(program);
            link.Description = "Remove hidden information from the selected files";
            link.Save();
            System.Runtime.InteropServices.Marshal.FinalReleaseComObject(link);
        }
        finally { System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell); }
    }

    public static void Remove()
    {
        // With no shortcut present this does nothing.
        if (File.Exists(LinkFile)) File.Delete(LinkFile);
    }
}
