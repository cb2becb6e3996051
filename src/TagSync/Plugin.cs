using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using Exception = System.Exception;

namespace TagSync;

/// <summary>
/// TagSync's entry point, loaded by AutoCAD.
/// </summary>
public class Plugin : IExtensionApplication
{
    public void Initialize()
    {
        // Schedule auto-sync. Commands and the ribbon still work if this fails; TAGSYNC does the
        // same job by hand.
        string autoSync;
        try { StartAutoSync(); autoSync = "Schedules sync automatically."; }
        catch (Exception) { autoSync = "Auto-sync unavailable here; use TAGSYNC."; }

        // The ribbon tab. Optional: if it can't be added, the commands still work.
        try { StartRibbon(); } catch (Exception) { }

        // Re-validate an activated key at most once a day. A failure must not break startup.
        string status;
        try { License.CheckInBackground(); status = License.Current().Message; }
        catch (Exception e) { status = "License check failed: " + e.Message; }

        // Report on the command line.
        var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (doc == null) return;
        var ed = doc.Editor;
        ed.WriteMessage(
            $"\nTagSync {GetType().Assembly.GetName().Version?.ToString(3)} loaded: DTAG, WTAG, TAGPLACE, TAGRENUM, " +
            $"TAGDATA, TAGSCHED, TAGSYNC, TAGEXPORT, TAGUPGRADE, TAGACTIVATE, TAGLICENSE. {autoSync} {status}");
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void StartAutoSync() => AutoSync.Start();

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void StartRibbon() => Ribbon.Start();

    public void Terminate() { }
}
