// Console stand-in for Rhino, the host program, doing the host's part and no more: it creates the
// plug-in object and its commands as Rhino does on load, makes an empty document and runs the
// command whose name is typed at the Command prompt.
using System.Reflection;
using Rhino;
using Rhino.Commands;
using Rhino.PlugIns;

namespace RhinoHost;

public static class Program
{
    public static int Main(string[] args)
    {
        int unitsAt = Array.IndexOf(args, "--units");
        var units = unitsAt >= 0 && unitsAt + 1 < args.Length ? Enum.Parse<UnitSystem>(args[unitsAt + 1], true) : UnitSystem.Meters;
        Load(Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "GsiElevationMesh.dll")));
        CommandLoop(RhinoDoc.Create(units));
        return 0;
    }

    /// <summary>
    /// Creates the plug-in object, then each command of the plug-in's assembly.
    /// </summary>
    public static void Load(Assembly plugIn)
    {
        var types = plugIn.GetTypes().Where(t => !t.IsAbstract).ToList();
        foreach (var type in types.Where(t => t.IsSubclassOf(typeof(PlugIn))).Concat(types.Where(t => t.IsSubclassOf(typeof(Command)))))
        {
            Activator.CreateInstance(type);
        }
    }

    /// <summary>
    /// Each line names a command to run on the document; its prompts read the lines after it. End
    /// of input ends the loop.
    /// </summary>
    public static void CommandLoop(RhinoDoc doc)
    {
        while (true)
        {
            Console.Write("Command: ");
            var line = Console.ReadLine();
            if (Console.IsInputRedirected) Console.WriteLine(line);
            if (line == null) return;
            if (line.Trim().Length > 0) RhinoApp.RunCommand(doc, line.Trim());
        }
    }
}
