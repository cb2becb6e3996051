using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;

namespace TagSync;

/// <summary>
/// Keeps schedules and tags in line by themselves: after each command that ends in a drawing, other than
/// TagSync's own (each of them syncs when it is done), so an edit typed in a schedule's cell reaches its tag.
/// If the host can't be hooked, Start throws and the plugin falls back to TAGSYNC by hand.
/// </summary>
internal static class AutoSync
{
    /// <summary>TAGSYNCLOG: report each automatic sync on the command line.</summary>
    public static bool Verbose { get; set; }

    private static readonly HashSet<string> OwnCommands = typeof(Commands).GetMethods()
        .SelectMany(m => m.GetCustomAttributes<CommandMethodAttribute>())
        .Select(a => a.GlobalName)
        .ToHashSet(StringComparer.OrdinalIgnoreCase);

    public static void Start()
    {
        var docs = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager;
        foreach (Document doc in docs) Hook(doc);
        docs.DocumentCreated += (_, e) => Hook(e.Document);
    }

    private static void Hook(Document doc) => doc.CommandEnded += (_, e) =>
    {
        if (OwnCommands.Contains(e.GlobalCommandName)) return;
        using (doc.LockDocument()) Commands.SyncAll(doc, quiet: !Verbose);
    };
}
