using Mint.Client;
using Veil.Core;
using Veil.Ui;

namespace Veil;

static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        Paths.Init(args);

        // --activate <code> : activate the licence on this computer with the given code.
        // --licence         : tell whether this computer may run, without opening the window.
        // --deactivate      : give the seat back.
        // These run with no window at all.
        var i = Array.IndexOf(args, "--activate");
        // A trailing --activate with no code after it is ignored, and the other switches or the
        // window take over.
        if (i >= 0 && i + 1 < args.Length)
        {
            // Main is synchronous, so the call is waited on here.
            var result = Licensing.Client.ActivateAsync(args[i + 1]).GetAwaiter().GetResult();
            Log.Write(result.Success ? $"Activate: ok - {result.Message}" : $"Activate: {result.Error} - {result.Message}");
            return result.Success ? 0 : 1;
        }
        if (args.Contains("--licence"))
        {
            var s = Licensing.Status;
            Log.Write($"Licence: {Licensing.ShortLabel(s)} | may run: {s.CanRun} | {s.Message}");
            // Exit code 2, unlike the 1 of the other switches, means the check ran but this
            // computer may not run.
            return s.CanRun ? 0 : 2;
        }
        if (args.Contains("--deactivate"))
        {
            var ok = Licensing.Client.DeactivateAsync().GetAwaiter().GetResult();
            Log.Write(ok ? "Deactivate: ok" : "Deactivate: the licence server could not be reached");
            return ok ? 0 : 1;
        }

        var app = new App();
        app.InitializeComponent();
        return app.Run();
    }
}
