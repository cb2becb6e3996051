// Stands in for AutoCAD itself: opens one empty drawing, loads TagSync as NETLOAD does, then runs each
// line of standard input as a command (the command's prompts read the lines after it) until the input ends.
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices.Core;

var doc = Application.DocumentManager.Add("");
Application.NetLoad(Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "TagSync.dll")));
while (Console.ReadLine() is string line)
    if (line.Trim() != "") doc.SendStringToExecute(line.Trim() + " ", true, false, true);
Console.WriteLine();
