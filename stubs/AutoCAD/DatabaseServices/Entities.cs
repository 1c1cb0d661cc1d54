// Plain stand-in for AutoCAD's .NET API (AutoCAD is a CAD host program that can't be had here):
// entities (Autodesk.AutoCAD.DatabaseServices). An entity keeps its layer, linetype and styles as
// record ids, so renaming a record renames it for every entity that uses it.
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public abstract class Entity : DBObject
    {
        private ObjectId _layerId, _linetypeId;
        private string _pendingLayer, _pendingLinetype;

        /// <summary>The layer's name; setting it needs a layer of that name (any case) in the drawing.</summary>
        public string Layer
        {
            get => _db?.Lookup(_layerId) is SymbolTableRecord r ? r.Name : _pendingLayer ?? "0";
            set
            {
                if (_db == null) _pendingLayer = value;
                else _layerId = Resolve(_db.Layers, value);
            }
        }

        public ObjectId LayerId { get => _layerId; set => _layerId = value; }

        /// <summary>The linetype's name; setting it needs a linetype of that name in the drawing.</summary>
        public string Linetype
        {
            get => _db?.Lookup(_linetypeId) is SymbolTableRecord r ? r.Name : _pendingLinetype ?? "ByLayer";
            set
            {
                if (_db == null) _pendingLinetype = value;
                else _linetypeId = Resolve(_db.Linetypes, value);
            }
        }

        public ObjectId LinetypeId { get => _linetypeId; set => _linetypeId = value; }

        public Color Color { get; set; } = Color.FromColorIndex(ColorMethod.ByLayer, 256);

        public int ColorIndex
        {
            get => Color.ColorIndex;
            set => Color = Color.FromColorIndex(ColorMethod.ByAci, (short)value);
        }

        public LineWeight LineWeight { get; set; } = LineWeight.ByLayer;
        public Transparency Transparency { get; set; }

        internal static ObjectId Resolve(SymbolTable table, string name)
            => table?.Find(name)?.ObjectId ?? throw new KeyNotFoundException("eKeyNotFound: " + name);

        /// <summary>Fills in what was left unset when the entity was appended to a block.</summary>
        internal virtual void OnAppended()
        {
            _layerId = _layerId.IsNull ? (_pendingLayer != null ? Resolve(_db.Layers, _pendingLayer) : _db.Clayer) : _layerId;
            _linetypeId = _linetypeId.IsNull ? (_pendingLinetype != null ? Resolve(_db.Linetypes, _pendingLinetype) : _db.Celtype) : _linetypeId;
        }

        internal override IEnumerable<ObjectId> References() { yield return _layerId; yield return _linetypeId; }
    }

    public class Line : Entity
    {
        public Line() { }
        public Line(Point3d pointer1, Point3d pointer2) { StartPoint = pointer1; EndPoint = pointer2; }

        public Point3d StartPoint { get; set; }
        public Point3d EndPoint { get; set; }
    }

    public class Circle : Entity
    {
        public Point3d Center { get; set; }
    }

    public class Polyline : Entity
    {
    }

    public class Hatch : Entity
    {
    }

    /// <summary>An insert of a block (or of an xref's block).</summary>
    public class BlockReference : Entity
    {
        public BlockReference() { }
        public BlockReference(Point3d position, ObjectId blockTableRecord) { Position = position; BlockTableRecord = blockTableRecord; }

        public Point3d Position { get; set; }
        public ObjectId BlockTableRecord { get; set; }

        public string Name => _db?.Lookup(BlockTableRecord) is SymbolTableRecord r ? r.Name : "";

        internal List<ObjectId> _attributes = new List<ObjectId>();

        /// <summary>The ids of the attribute references this insert owns.</summary>
        public AttributeCollection AttributeCollection => new AttributeCollection(this);

        internal override IEnumerable<ObjectId> References()
        {
            foreach (var id in base.References()) yield return id;
            yield return BlockTableRecord;
        }
    }

    /// <summary>The attribute references of a block reference, as ids.</summary>
    public class AttributeCollection : IEnumerable<ObjectId>
    {
        private readonly BlockReference _owner;

        internal AttributeCollection(BlockReference owner) { _owner = owner; }

        /// <summary>Adds an attribute reference to the database, owned by the (appended) block reference.</summary>
        internal ObjectId AppendAttribute(AttributeReference attribute)
        {
            _owner._db.Touch(_owner);
            var id = _owner._db.AddObject(attribute, _owner.ObjectId);
            _owner._attributes.Add(id);
            attribute.OnAppended();
            return id;
        }

        public IEnumerator<ObjectId> GetEnumerator() => _owner._attributes.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>Single-line text.</summary>
    public class DBText : Entity
    {
        public string TextString { get; set; } = "";
        public Point3d Position { get; set; }
        public double Height { get; set; }
        public double WidthFactor { get; set; } = 1.0;

        /// <summary>Oblique angle in radians.</summary>
        public double Oblique { get; set; }

        /// <summary>The text style; the database's current one when appended without one.</summary>
        public ObjectId TextStyleId { get; set; }

        public string TextStyleName => _db?.Lookup(TextStyleId) is SymbolTableRecord r ? r.Name : "";

        internal override void OnAppended()
        {
            base.OnAppended();
            if (TextStyleId.IsNull) TextStyleId = _db.Textstyle;
        }

        internal override IEnumerable<ObjectId> References()
        {
            foreach (var id in base.References()) yield return id;
            yield return TextStyleId;
        }
    }

    public class AttributeDefinition : DBText
    {
        public string Tag { get; set; } = "";
        public string Prompt { get; set; } = "";
    }

    public class AttributeReference : DBText
    {
        public string Tag { get; set; } = "";
    }

    /// <summary>Multi-line text; <see cref="Contents"/> holds the formatting codes.</summary>
    public class MText : Entity
    {
        public string Contents { get; set; } = "";
        public Point3d Location { get; set; }
        public double TextHeight { get; set; }
        public double Width { get; set; }

        public ObjectId TextStyleId { get; set; }

        internal override void OnAppended()
        {
            base.OnAppended();
            if (TextStyleId.IsNull) TextStyleId = _db.Textstyle;
        }

        internal override IEnumerable<ObjectId> References()
        {
            foreach (var id in base.References()) yield return id;
            yield return TextStyleId;
        }
    }

    public abstract class Dimension : Entity
    {
        /// <summary>The dimension style; the database's current one when appended without one.</summary>
        public ObjectId DimensionStyle { get; set; }

        /// <summary>The dimension style's name; setting it needs a style of that name in the drawing.</summary>
        public string DimensionStyleName
        {
            get => _db?.Lookup(DimensionStyle) is SymbolTableRecord r ? r.Name : "";
            set => DimensionStyle = Resolve(_db?.DimStyles, value);
        }

        internal override void OnAppended()
        {
            base.OnAppended();
            if (DimensionStyle.IsNull) DimensionStyle = _db.Dimstyle;
        }

        internal override IEnumerable<ObjectId> References()
        {
            foreach (var id in base.References()) yield return id;
            yield return DimensionStyle;
        }
    }

    public class RotatedDimension : Dimension
    {
    }

    public class AlignedDimension : Dimension
    {
    }
}
