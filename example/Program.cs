// The host's part: a console program that plays AutoCAD for the plug-in, over the AutoCAD stand-in.
// Usage: dotnet run --project example -- <drawing.json> <COMMAND> [save-as.json]
// It opens the drawing file (the stand-in's JSON form; an empty drawing is written first when the
// path does not exist), loads the plug-in, runs one command found by its [CommandMethod] name
// (prompts read their answers from standard input) and saves the drawing. The plug-in is reached by
// reflection only.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Ralsalio.Example
{
    public static class Program
    {
        /// <summary>Idle ticks raised after the command, so that work it queued for Idle runs.</summary>
        private const int IdleTicksAfterCommand = 10;

        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: dotnet run --project example -- <drawing.json> <COMMAND> [save-as.json]");
                return 2;
            }
            string drawing = args[0];
            string commandName = args[1].TrimStart('_', '.');
            string saveAs = args.Length > 2 ? args[2] : drawing;

            Type[] types = LoadableTypes(Assembly.Load("Ralsalio.Plugin"));
            MethodInfo command = types
                .SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly))
                .FirstOrDefault(m => m.GetCustomAttributes<CommandMethodAttribute>()
                    .Any(a => string.Equals(a.GlobalName, commandName, StringComparison.OrdinalIgnoreCase)));
            if (command == null)
            {
                Console.Error.WriteLine($"Unknown command: {args[1]}");
                return 1;
            }

            if (!File.Exists(drawing))
            {
                using (var empty = new Database(true, true))
                    empty.SaveAs(drawing, DwgVersion.Current);
            }
            Document doc = Application.DocumentManager.Open(drawing);

            Type appType = types.First(t => typeof(IExtensionApplication).IsAssignableFrom(t) && !t.IsAbstract && !t.IsInterface);
            var app = (IExtensionApplication)Activator.CreateInstance(appType);
            app.Initialize();
            Application.RaiseIdle();

            int exitCode = 0;
            try
            {
                // AutoCAD makes a new instance of the declaring class for an instance command.
                object target = command.IsStatic ? null : Activator.CreateInstance(command.DeclaringType);
                (command.Invoke(target, null) as Task)?.GetAwaiter().GetResult();
            }
            catch (System.Exception ex)
            {
                var cause = ex is TargetInvocationException tie && tie.InnerException != null ? tie.InnerException : ex;
                Console.Error.WriteLine($"\nCommand {commandName} failed: {cause}");
                exitCode = 3;
            }

            for (int i = 0; i < IdleTicksAfterCommand; i++)
            {
                Thread.Sleep(20);
                Application.RaiseIdle();
            }

            // A failed command leaves the file as it was.
            if (exitCode == 0)
                doc.Database.SaveAs(saveAs, DwgVersion.Current);
            app.Terminate();
            return exitCode;
        }

        /// <summary>The plug-in's types that load here (types built on WPF classes do not, WPF not running on this machine).</summary>
        private static Type[] LoadableTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                return ex.Types.Where(t => t != null).ToArray();
            }
        }
    }
}
