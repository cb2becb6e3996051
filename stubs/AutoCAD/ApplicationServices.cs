// Stands in for AutoCAD's Autodesk.AutoCAD.ApplicationServices, and for the part of AutoCAD that loads a
// plug-in (NETLOAD) and runs the commands typed, TABLEDIT among AutoCAD's own.
using System.Collections;
using System.Reflection;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public sealed class CommandEventArgs(string globalCommandName) : EventArgs
    {
        public string GlobalCommandName { get; } = globalCommandName;
    }
    public delegate void CommandEventHandler(object sender, CommandEventArgs e);

    public sealed class DocumentCollectionEventArgs(Document document) : EventArgs
    {
        public Document Document { get; } = document;
    }
    public delegate void DocumentCollectionEventHandler(object sender, DocumentCollectionEventArgs e);

    public sealed class SystemVariableChangedEventArgs(string name) : EventArgs
    {
        public string Name { get; } = name;
    }
    public delegate void SystemVariableChangedEventHandler(object sender, SystemVariableChangedEventArgs e);

    public sealed class DocumentLock : IDisposable
    {
        /// <summary>
        /// Disposing does nothing, since LockDocument locks nothing here; in AutoCAD the lock keeps
        /// other access out of the document until it is disposed.
        /// </summary>
        public void Dispose() { }
    }

    public sealed class Document
    {
        internal Document() => Editor = new Editor(this);

        public Database Database { get; } = new();
        public Editor Editor { get; }
        public event CommandEventHandler? CommandEnded;
        public DocumentLock LockDocument() => new();

        // Runs a command as if typed: the leading cancels (\x03), the _ and the closing space are dropped.
        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand)
        {
            if (activate) Core.Application.DocumentManager.MdiActiveDocument = this;
            string name = command.TrimStart('\x03').TrimStart('_').Trim().ToUpperInvariant();
            if (!Core.Application.Commands.TryGetValue(name, out var run))
            {
                Editor.WriteMessage($"\nUnknown command \"{name}\".");
                return;
            }
            // The command runs at once, and CommandEnded follows before this method returns,
            // whereas AutoCAD queues the string and runs it only once control goes back to
            // AutoCAD.
            run();
            CommandEnded?.Invoke(this, new CommandEventArgs(name));
        }
    }

    public sealed class DocumentCollection : IEnumerable<Document>
    {
        private readonly List<Document> docs = [];
        public Document? MdiActiveDocument { get; set; }
        public event DocumentCollectionEventHandler? DocumentCreated;

        /// <summary>Opens a new, empty drawing as the active document.</summary>
        public Document Add(string templateFileName)
        {
            // templateFileName is ignored and the drawing starts empty, where AutoCAD builds the
            // new drawing from that template.
            var doc = new Document();
            docs.Add(doc);
            MdiActiveDocument = doc;
            DocumentCreated?.Invoke(this, new DocumentCollectionEventArgs(doc));
            return doc;
        }

        public IEnumerator<Document> GetEnumerator() => docs.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        public static DocumentCollection DocumentManager { get; } = new();

        // No system variable changes here.
        public static event SystemVariableChangedEventHandler? SystemVariableChanged { add { } remove { } }

        public static object GetSystemVariable(string name) => name.ToUpperInvariant() switch
        {
            "DWGPREFIX" => Environment.CurrentDirectory + System.IO.Path.DirectorySeparatorChar,
            "DWGNAME" => "Drawing1.dwg",
            _ => throw new Runtime.Exception("eInvalidInput"),
        };

        internal static readonly Dictionary<string, Action> Commands = new() { ["TABLEDIT"] = TableEdit };

        /// <summary>Loads a plug-in as NETLOAD does: runs its IExtensionApplication's Initialize, and registers
        /// each [CommandMethod] of its [CommandClass] types under the command's name.</summary>
        public static void NetLoad(Assembly assembly)
        {
            foreach (var cls in assembly.GetCustomAttributes<CommandClassAttribute>())
                foreach (var method in cls.Type.GetMethods())
                    foreach (var cmd in method.GetCustomAttributes<CommandMethodAttribute>())
                        Commands[cmd.GlobalName.ToUpperInvariant()] = () =>
                            method.Invoke(method.IsStatic ? null : Activator.CreateInstance(cls.Type), null);
            foreach (var type in assembly.GetExportedTypes().Where(t => typeof(IExtensionApplication).IsAssignableFrom(t)))
                ((IExtensionApplication)Activator.CreateInstance(type)!).Initialize();
        }

        // AutoCAD's TABLEDIT, as a user types into a table cell: the table (its handle), the row and column
        // (counted from 0, the title row first) and the new text.
        private static void TableEdit()
        {
            var doc = DocumentManager.MdiActiveDocument!;
            var ed = doc.Editor;
            var pick = new PromptEntityOptions("\nSelect a table (handle): ");
            pick.SetRejectMessage("\nNot a table.");
            pick.AddAllowedClass(typeof(Table), true);
            var picked = ed.GetEntity(pick);
            if (picked.Status != PromptStatus.OK) return;
            using var tr = doc.Database.TransactionManager.StartTransaction();
            var table = (Table)tr.GetObject(picked.ObjectId, OpenMode.ForWrite);
            var row = ed.GetInteger(new PromptIntegerOptions("\nRow: ") { LowerLimit = 0, UpperLimit = table.Rows.Count - 1 });
            if (row.Status != PromptStatus.OK) return;
            var column = ed.GetInteger(new PromptIntegerOptions("\nColumn: ") { LowerLimit = 0, UpperLimit = table.Columns.Count - 1 });
            if (column.Status != PromptStatus.OK) return;
            var text = ed.GetString(new PromptStringOptions("\nCell text: ") { AllowSpaces = true });
            if (text.Status != PromptStatus.OK) return;
            table.Cells[row.Value, column.Value].TextString = text.StringResult;
            tr.Commit();
        }
    }
}
