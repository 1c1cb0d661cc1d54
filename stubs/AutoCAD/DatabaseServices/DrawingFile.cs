// Plain stand-in for AutoCAD's .NET API (AutoCAD is a CAD host program that can't be had here):
// Database.ReadDwgFile and Database.SaveAs, which read and write the stand-in's own drawing file
// (no DWG reader is to be had). The file is plain JSON:
//
// {
//   "Format": "Autodesk.AutoCAD.Stub drawing 1",
//   "Version": "AC1032",                                  // DwgVersion; read back as OriginalFileVersion
//   "Header": { "Insunits": "Millimeters", "Measurement": "Metric", "Lunits": 2, "Luprec": 4, "Ltscale": 1.0,
//               "Dimscale": 1.0, "Clayer": "0", "Celtype": "ByLayer", "Textstyle": "Standard", "Dimstyle": "Standard" },
//   "Linetypes":  [ { "Name": "DASHED", "AsciiDescription": "Dashed __ __ __" } ],
//   "Layers":     [ { "Name": "A-WALL", "Color": "1", "LinetypeObjectId": "DASHED", "LineWeight": "LineWeight035",
//                     "Transparency": 127, "IsPlottable": false, "Description": "Walls" },
//                   { "Name": "A-DIMS" } ],
//   "TextStyles": [ { "Name": "ISO-2.5", "FileName": "isocp.shx", "TextSize": 2.5, "XScale": 0.8 } ],
//   "DimStyles":  [ { "Name": "ISO-25", "Dimtxsty": "ISO-2.5", "Dimtxt": 2.5, "Dimclrd": "1" } ],
//   "Blocks":     [ { "Name": "*Model_Space", "Entities": [
//                       { "Type": "DBText", "Layer": "A-WALL", "TextStyleId": "ISO-2.5", "TextString": "Door", "Height": 2.5 },
//                       { "Type": "RotatedDimension", "Layer": "A-DIMS", "DimensionStyle": "ISO-25", "Annotative": "True" } ] },
//                   { "Name": "*Paper_Space" },
//                   { "Name": "PLAN", "IsFromExternalReference": true, "PathName": "plan.json" } ]
// }
//
// - A record or entity is an object whose keys are its read/write property names in this stand-in
//   (LayerTableRecord, TextStyleTableRecord, DimStyleTableRecord, Entity and the entity classes); any
//   key may be left out, leaving that property at its default. SaveAs leaves out values equal to the
//   default (an entity's Layer is always written). An entity's "Type" is its class name: Line, Circle,
//   Polyline, Hatch, BlockReference, DBText, MText, AttributeDefinition, AttributeReference,
//   RotatedDimension, AlignedDimension.
// - Values: enums by name (numbers accepted); an ObjectId by the name of the record it points at
//   (linetype, layer, text style, dim style or block, after the property); Color "ByLayer" | "ByBlock" |
//   an ACI number "1".."255" (a JSON number is accepted too) | "r,g,b"; Transparency "ByLayer" |
//   "ByBlock" | alpha 0..255 (255 opaque); Point3d [x, y, z]; FontDescriptor
//   { "TypeFace", "Bold", "Italic", "CharacterSet", "PitchAndFamily" }.
// - A BlockReference's "Attributes" holds its attribute references (objects as AttributeReference entities).
// - Xref blocks: "IsFromExternalReference": true and "PathName" (absolute or relative to the file's
//   folder); a nested xref block (added by ResolveXrefs) also has "XrefParent", its parent xref block.
// - Records every drawing has (layer "0", linetypes ByLayer/ByBlock/Continuous, text style and dim style
//   "Standard", *Model_Space, *Paper_Space) are added on reading when the file lacks them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial class Database
    {
        private const string FormatName = "Autodesk.AutoCAD.Stub drawing 1";

        private static readonly string[] HeaderNames =
            { "Insunits", "Measurement", "Lunits", "Luprec", "Ltscale", "Dimscale", "Clayer", "Celtype", "Textstyle", "Dimstyle" };

        /// <summary>Properties that repeat another one (by name or index) and are not written.</summary>
        private static readonly HashSet<string> Aliases = new HashSet<string> { "Name", "LayerId", "Linetype", "ColorIndex", "DimensionStyleName" };

        private static readonly Dictionary<string, Type> EntityTypes = new[]
        {
            typeof(Line), typeof(Circle), typeof(Polyline), typeof(Hatch), typeof(BlockReference), typeof(DBText), typeof(MText),
            typeof(AttributeDefinition), typeof(AttributeReference), typeof(RotatedDimension), typeof(AlignedDimension),
        }.ToDictionary(t => t.Name, StringComparer.OrdinalIgnoreCase);

        /// <summary>Files that a database read and still holds open, as AutoCAD does until CloseInput(true) or Dispose.</summary>
        private static readonly List<string> HeldFiles = new List<string>();
        private string _heldFile;

        /// <summary>Replaces this database's contents with the drawing file at <paramref name="fileName"/> (the stand-in's JSON form).</summary>
        public void ReadDwgFile(string fileName, FileOpenMode mode, bool allowCPConversion, string password)
        {
            CloseInput(true);
            var root = JsonNode.Parse(File.ReadAllText(fileName))?.AsObject() ?? throw new InvalidDataException("eBadDwgFile: " + fileName);
            CreateTables();
            OriginalFileVersion = root["Version"] is JsonNode v ? (DwgVersion)FromJson(v, typeof(DwgVersion), null) : DwgVersion.Current;

            ReadRecords(root["Linetypes"], Linetypes, () => new LinetypeTableRecord());
            ReadRecords(root["Layers"], Layers, () => new LayerTableRecord());
            ReadRecords(root["TextStyles"], TextStyles, () => new TextStyleTableRecord());
            var blocks = ReadRecords(root["Blocks"], Blocks, () => new BlockTableRecord(), "Entities", "IsFromExternalReference", "XrefParent");
            ReadRecords(root["DimStyles"], DimStyles, () => new DimStyleTableRecord());
            AddDefaultRecords();
            // A layer read without a linetype takes Continuous, as a layer added to a drawing does.
            foreach (ObjectId id in Layers) Get<LayerTableRecord>(id).OnAdded();
            if (root["Header"] is JsonObject header)
                foreach (var pair in header)
                    SetProperty(this, typeof(Database).GetProperty(pair.Key, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase), pair.Value);

            foreach (var (json, rec) in blocks)
            {
                var btr = (BlockTableRecord)rec;
                if (json["IsFromExternalReference"]?.GetValue<bool>() == true)
                {
                    btr._isXref = true;
                    btr._xrefStatus = XrefStatus.Unresolved;
                }
                if (json["XrefParent"] is JsonNode parent) btr._xrefParent = Blocks[parent.GetValue<string>()];
                foreach (var e in json["Entities"]?.AsArray() ?? new JsonArray())
                {
                    string typeName = e["Type"]?.GetValue<string>() ?? "";
                    if (!EntityTypes.TryGetValue(typeName, out var type)) throw new InvalidDataException("Unknown entity type: " + typeName);
                    var ent = (Entity)Activator.CreateInstance(type);
                    btr.AppendEntity(ent);
                    ApplyProperties(ent, e.AsObject(), "Type", "Attributes");
                    foreach (var a in e["Attributes"]?.AsArray() ?? new JsonArray())
                    {
                        var att = new AttributeReference();
                        ((BlockReference)ent).AttributeCollection.AppendAttribute(att);
                        ApplyProperties(att, a.AsObject(), "Type");
                    }
                }
            }
            Filename = Path.GetFullPath(fileName);
            lock (HeldFiles) HeldFiles.Add(_heldFile = Filename);
        }

        /// <summary>Lets go of the file this database was read from (closeFile true).</summary>
        public void CloseInput(bool closeFile)
        {
            if (!closeFile || _heldFile == null) return;
            lock (HeldFiles) HeldFiles.Remove(_heldFile);
            _heldFile = null;
        }

        public void ReadDwgFile(string fileName, FileShare fileSharing, bool allowCPConversion, string password)
            => ReadDwgFile(fileName, FileOpenMode.OpenForReadAndAllShare, allowCPConversion, password);

        /// <summary>Writes this database to <paramref name="fileName"/> in the stand-in's JSON form; it becomes the database's Filename.</summary>
        public void SaveAs(string fileName, DwgVersion version)
        {
            lock (HeldFiles)
                if (HeldFiles.Contains(Path.GetFullPath(fileName)))
                    throw new IOException("eFileSharingViolation: " + fileName + " is held open by a database that read it");
            var header = new JsonObject();
            foreach (var name in HeaderNames) header[name] = ToJson(typeof(Database).GetProperty(name).GetValue(this));
            var root = new JsonObject
            {
                ["Format"] = FormatName,
                ["Version"] = version.ToString(),
                ["Header"] = header,
                ["Linetypes"] = WriteRecords(Linetypes),
                ["Layers"] = WriteRecords(Layers),
                ["TextStyles"] = WriteRecords(TextStyles),
                ["DimStyles"] = WriteRecords(DimStyles),
                ["Blocks"] = WriteRecords(Blocks),
            };
            File.WriteAllText(fileName, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
            Filename = Path.GetFullPath(fileName);
        }

        // ---- reading ---------------------------------------------------------------------

        private List<(JsonObject, SymbolTableRecord)> ReadRecords(JsonNode array, SymbolTable table, Func<SymbolTableRecord> create, params string[] special)
        {
            var read = new List<(JsonObject, SymbolTableRecord)>();
            foreach (var node in array?.AsArray() ?? new JsonArray())
            {
                var json = node.AsObject();
                var rec = create();
                rec.Name = json["Name"]?.GetValue<string>();
                table.Add(rec);
                ApplyProperties(rec, json, special);
                read.Add((json, rec));
            }
            return read;
        }

        private void ApplyProperties(DBObject obj, JsonObject json, params string[] skip)
        {
            foreach (var pair in json)
            {
                if (pair.Key == "Name" || skip.Contains(pair.Key)) continue;
                var prop = obj.GetType().GetProperty(pair.Key, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                if (prop == null || prop.GetSetMethod() == null)
                    throw new InvalidDataException($"{obj.GetType().Name} has no settable property '{pair.Key}'");
                SetProperty(obj, prop, pair.Value);
            }
        }

        private void SetProperty(object target, PropertyInfo prop, JsonNode value)
        {
            if (prop == null) throw new InvalidDataException("Unknown header variable");
            prop.SetValue(target, FromJson(value, prop.PropertyType, prop.Name));
        }

        private object FromJson(JsonNode node, Type type, string propName)
        {
            if (type == typeof(ObjectId))
                return node == null ? ObjectId.Null : Entity.Resolve(TableFor(propName), node.GetValue<string>());
            if (node == null) return null;
            if (type == typeof(string)) return node.GetValue<string>();
            if (type == typeof(bool)) return node.GetValue<bool>();
            if (type.IsEnum)
                return node.GetValueKind() == JsonValueKind.String ? Enum.Parse(type, node.GetValue<string>(), true) : Enum.ToObject(type, node.GetValue<int>());
            if (type == typeof(Color)) return ParseColor(node);
            if (type == typeof(Transparency))
                return node.GetValueKind() == JsonValueKind.Number ? new Transparency(node.GetValue<byte>())
                    : new Transparency(Enum.Parse<TransparencyMethod>(node.GetValue<string>(), true));
            if (type == typeof(Point3d))
            {
                var a = node.AsArray();
                return new Point3d(a[0].GetValue<double>(), a[1].GetValue<double>(), a.Count > 2 ? a[2].GetValue<double>() : 0);
            }
            if (type == typeof(FontDescriptor))
                return new FontDescriptor(node["TypeFace"]?.GetValue<string>() ?? "", node["Bold"]?.GetValue<bool>() ?? false,
                    node["Italic"]?.GetValue<bool>() ?? false, node["CharacterSet"]?.GetValue<int>() ?? 0, node["PitchAndFamily"]?.GetValue<int>() ?? 0);
            return Convert.ChangeType(node.GetValue<double>(), type, System.Globalization.CultureInfo.InvariantCulture);
        }

        private SymbolTable TableFor(string propName) => propName switch
        {
            "LinetypeObjectId" or "LinetypeId" or "Celtype" => Linetypes,
            "Clayer" => Layers,
            "TextStyleId" or "Dimtxsty" or "Textstyle" => TextStyles,
            "DimensionStyle" or "Dimstyle" => DimStyles,
            _ => Blocks,
        };

        private static Color ParseColor(JsonNode node)
        {
            if (node.GetValueKind() == JsonValueKind.Number) return Color.FromColorIndex(ColorMethod.ByAci, node.GetValue<short>());
            string s = node.GetValue<string>().Trim();
            if (s.Equals("ByLayer", StringComparison.OrdinalIgnoreCase)) return Color.FromColorIndex(ColorMethod.ByLayer, 256);
            if (s.Equals("ByBlock", StringComparison.OrdinalIgnoreCase)) return Color.FromColorIndex(ColorMethod.ByBlock, 0);
            var parts = s.Split(',');
            return parts.Length == 3
                ? Color.FromRgb(byte.Parse(parts[0]), byte.Parse(parts[1]), byte.Parse(parts[2]))
                : Color.FromColorIndex(ColorMethod.ByAci, short.Parse(s));
        }

        // ---- writing ---------------------------------------------------------------------

        private JsonArray WriteRecords(SymbolTable table)
        {
            var array = new JsonArray();
            foreach (ObjectId id in table)
            {
                var rec = (SymbolTableRecord)Lookup(id);
                var json = WriteObject(rec);
                if (rec is BlockTableRecord btr)
                {
                    if (btr._isXref) json["IsFromExternalReference"] = true;
                    if (Lookup(btr._xrefParent) is BlockTableRecord parent) json["XrefParent"] = parent.Name;
                    var entities = new JsonArray();
                    foreach (ObjectId entId in btr)
                    {
                        var obj = Lookup(entId);
                        var ent = WriteObject(obj);
                        if (obj is BlockReference br && br._attributes.Count > 0)
                            ent["Attributes"] = new JsonArray(br._attributes.Select(a => (JsonNode)WriteObject(Lookup(a))).ToArray());
                        entities.Add(ent);
                    }
                    if (entities.Count > 0) json["Entities"] = entities;
                }
                array.Add(json);
            }
            return array;
        }

        private JsonObject WriteObject(DBObject obj)
        {
            var json = new JsonObject();
            if (obj is SymbolTableRecord rec) json["Name"] = rec.Name;
            else json["Type"] = obj.GetType().Name;
            var fresh = Activator.CreateInstance(obj.GetType());
            foreach (var prop in obj.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (!prop.CanRead || prop.GetSetMethod() == null || prop.GetIndexParameters().Length > 0 || Aliases.Contains(prop.Name)) continue;
                object value = prop.GetValue(obj);
                if (prop.Name != "Layer" && Equals(value, prop.GetValue(fresh))) continue;
                json[prop.Name] = ToJson(value);
            }
            return json;
        }

        private JsonNode ToJson(object value) => value switch
        {
            null => null,
            string s => JsonValue.Create(s),
            bool b => JsonValue.Create(b),
            Enum e => JsonValue.Create(e.ToString()),
            ObjectId id => Lookup(id) is SymbolTableRecord r ? JsonValue.Create(r.Name) : null,
            Color c => JsonValue.Create(c.IsByLayer ? "ByLayer" : c.IsByBlock ? "ByBlock" : c.ToString()),
            Transparency t => t.IsByAlpha ? JsonValue.Create((int)t.Alpha) : JsonValue.Create(t.TransparencyMethod.ToString()),
            Point3d p => new JsonArray(p.X, p.Y, p.Z),
            FontDescriptor f => new JsonObject
            {
                ["TypeFace"] = f.TypeFace ?? "", ["Bold"] = f.Bold, ["Italic"] = f.Italic,
                ["CharacterSet"] = f.CharacterSet, ["PitchAndFamily"] = f.PitchAndFamily,
            },
            double d => JsonValue.Create(d),
            _ => JsonValue.Create(Convert.ToInt64(value)),
        };
    }
}
