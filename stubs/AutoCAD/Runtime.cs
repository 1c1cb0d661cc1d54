// Plain stand-in for AutoCAD's .NET API (AutoCAD is a CAD host program that can't be had here):
// the Autodesk.AutoCAD.Runtime members that the plug-in uses.
using System;

namespace Autodesk.AutoCAD.Runtime
{
    /// <summary>Implemented by a plug-in's entry class; the host calls Initialize after loading it and Terminate on exit.</summary>
    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }

    /// <summary>Flags of a command registered with <see cref="CommandMethodAttribute"/>.</summary>
    [Flags]
    public enum CommandFlags
    {
        Modal = 0,
        Transparent = 1,
        UsePickSet = 2,
        Redraw = 4,
        NoPerspective = 8,
        NoMultiple = 16,
        NoTileMode = 32,
        NoPaperSpace = 64,
        NoOem = 256,
        Undefined = 512,
        InProgress = 1024,
        Defun = 2048,
        NoNewStack = 65536,
        NoInternalLock = 131072,
        DocReadLock = 524288,
        DocExclusiveLock = 1048576,
        Session = 2097152,
        Interruptible = 4194304,
        NoHistory = 8388608,
        NoUndoMarker = 16777216,
        NoBlockEditor = 33554432,
    }

    /// <summary>Marks a public method as a command; the host finds it by <see cref="GlobalName"/>.</summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName) : this(null, globalName, CommandFlags.Modal) { }

        public CommandMethodAttribute(string globalName, CommandFlags flags) : this(null, globalName, flags) { }

        public CommandMethodAttribute(string groupName, string globalName, CommandFlags flags)
        {
            GroupName = groupName;
            GlobalName = globalName;
            Flags = flags;
        }

        public string GroupName { get; }
        public string GlobalName { get; }
        public CommandFlags Flags { get; }
    }

    /// <summary>Names the assembly's <see cref="IExtensionApplication"/> type.</summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class ExtensionApplicationAttribute : Attribute
    {
        public ExtensionApplicationAttribute(Type type) { Type = type; }
        public Type Type { get; }
    }

    /// <summary>Names a type of the assembly that holds commands.</summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class CommandClassAttribute : Attribute
    {
        public CommandClassAttribute(Type type) { Type = type; }
        public Type Type { get; }
    }

    /// <summary>Run-time class of a database object, as <c>ObjectId.ObjectClass</c> gives it.</summary>
    public sealed class RXClass
    {
        private RXClass(string name, string dxfName) { Name = name; DxfName = dxfName; }

        /// <summary>Class name, e.g. "AcDbLine".</summary>
        public string Name { get; }

        /// <summary>DXF name, e.g. "LINE"; empty for classes that have none.</summary>
        public string DxfName { get; }

        private static readonly System.Collections.Generic.Dictionary<Type, string> DxfNames = new System.Collections.Generic.Dictionary<Type, string>
        {
            [typeof(DatabaseServices.Line)] = "LINE",
            [typeof(DatabaseServices.Circle)] = "CIRCLE",
            [typeof(DatabaseServices.Polyline)] = "LWPOLYLINE",
            [typeof(DatabaseServices.Hatch)] = "HATCH",
            [typeof(DatabaseServices.BlockReference)] = "INSERT",
            [typeof(DatabaseServices.DBText)] = "TEXT",
            [typeof(DatabaseServices.MText)] = "MTEXT",
            [typeof(DatabaseServices.AttributeDefinition)] = "ATTDEF",
            [typeof(DatabaseServices.AttributeReference)] = "ATTRIB",
            [typeof(DatabaseServices.RotatedDimension)] = "DIMENSION",
            [typeof(DatabaseServices.AlignedDimension)] = "DIMENSION",
            [typeof(DatabaseServices.LayerTableRecord)] = "LAYER",
            [typeof(DatabaseServices.LinetypeTableRecord)] = "LTYPE",
            [typeof(DatabaseServices.TextStyleTableRecord)] = "STYLE",
            [typeof(DatabaseServices.DimStyleTableRecord)] = "DIMSTYLE",
            [typeof(DatabaseServices.BlockTableRecord)] = "BLOCK_RECORD",
        };

        public static RXClass GetClass(Type type)
        {
            string name = type == typeof(DatabaseServices.DBText) ? "AcDbText" : "AcDb" + type.Name;
            return new RXClass(name, DxfNames.TryGetValue(type, out var dxf) ? dxf : "");
        }

        public override string ToString() => Name;
    }
}
