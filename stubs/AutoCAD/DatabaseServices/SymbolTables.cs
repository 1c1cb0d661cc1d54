// Plain stand-in for AutoCAD's .NET API (AutoCAD is a CAD host program that can't be had here):
// symbol tables and their records (Autodesk.AutoCAD.DatabaseServices). Names are compared without
// regard to case; erased records count as absent (Has, the indexer and iteration skip them).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.GraphicsInterface;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>Walks the ids of a table's (or block's) live records.</summary>
    public class SymbolTableEnumerator : IEnumerator
    {
        private readonly List<ObjectId> _ids;
        private int _index = -1;

        internal SymbolTableEnumerator(IEnumerable<ObjectId> ids) { _ids = ids.ToList(); }

        public ObjectId Current => _ids[_index];
        object IEnumerator.Current => Current;
        public bool MoveNext() => ++_index < _ids.Count;
        public void Reset() => _index = -1;
    }

    public abstract class SymbolTable : DBObject, IEnumerable
    {
        internal List<ObjectId> _ids = new List<ObjectId>();

        private IEnumerable<SymbolTableRecord> Live
            => _ids.Select(id => _db?.Lookup(id) as SymbolTableRecord).Where(r => r != null && !r._erased);

        internal SymbolTableRecord Find(string name)
            => name == null ? null : Live.FirstOrDefault(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));

        public bool Has(string key) => Find(key) != null;

        public bool Has(ObjectId id) => _ids.Contains(id) && !id.IsErased;

        /// <summary>The id of the record with this name (any case); throws when there is none.</summary>
        public ObjectId this[string key] => Find(key)?.ObjectId ?? throw new KeyNotFoundException("eKeyNotFound: " + key);

        /// <summary>Adds a new record (its Name set and unique) and returns its id.</summary>
        public ObjectId Add(SymbolTableRecord value)
        {
            if (_db == null) throw new InvalidOperationException("eNoDatabase");
            if (!Accepts(value)) throw new ArgumentException("eWrongObjectType: " + value?.GetType().Name);
            if (string.IsNullOrEmpty(value.Name)) throw new ArgumentException("eInvalidInput: a record needs a name");
            if (Has(value.Name)) throw new ArgumentException("eDuplicateRecordName: " + value.Name);
            _db.Touch(this);
            var id = _db.AddObject(value, ObjectId);
            _ids.Add(id);
            value.OnAdded();
            return id;
        }

        internal abstract bool Accepts(SymbolTableRecord rec);

        public SymbolTableEnumerator GetEnumerator() => new SymbolTableEnumerator(Live.Select(r => r.ObjectId));
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract class SymbolTableRecord : DBObject
    {
        private string _name;

        /// <summary>The record's name; unique in its table without regard to case.</summary>
        public string Name
        {
            get => _name;
            set
            {
                if (_db?.Lookup(_owner) is SymbolTable table && table.Find(value) is SymbolTableRecord other && other != this)
                    throw new ArgumentException("eDuplicateRecordName: " + value);
                _name = value;
            }
        }

        /// <summary>True for a record that comes from an xref ("XREF|NAME").</summary>
        public bool IsDependent => _name != null && _name.Contains('|');

        /// <summary>True for an xref-dependent record whose xref is resolved.</summary>
        public virtual bool IsResolved
            => IsDependent && _db?.Blocks?.Find(_name.Substring(0, _name.IndexOf('|'))) is BlockTableRecord x && x.IsResolved;

        /// <summary>Called once the record has its id; records fill in ids they need from the database.</summary>
        internal virtual void OnAdded() { }
    }

    // ---- layers ------------------------------------------------------------------

    public class LayerTable : SymbolTable
    {
        internal override bool Accepts(SymbolTableRecord rec) => rec is LayerTableRecord;
    }

    public class LayerTableRecord : SymbolTableRecord
    {
        private bool _frozen;

        public Color Color { get; set; } = Color.FromColorIndex(ColorMethod.ByAci, 7);

        /// <summary>The layer's linetype; Continuous when added without one.</summary>
        public ObjectId LinetypeObjectId { get; set; }

        public LineWeight LineWeight { get; set; } = LineWeight.ByLineWeightDefault;
        public Transparency Transparency { get; set; }
        public string PlotStyleName { get; set; } = "";
        public bool IsPlottable { get; set; } = true;
        public bool IsOff { get; set; }
        public bool IsLocked { get; set; }
        public string Description { get; set; } = "";

        /// <summary>The current layer can't be frozen (throws).</summary>
        public bool IsFrozen
        {
            get => _frozen;
            set
            {
                if (value && _db != null && ObjectId == _db.Clayer) throw new InvalidOperationException("eInvalidLayer: the current layer can't be frozen");
                _frozen = value;
            }
        }

        /// <summary>Layer "0", "Defpoints" and the current layer can't be erased (throws).</summary>
        public override void Erase(bool erasing)
        {
            if (erasing && (Name == "0" || string.Equals(Name, "Defpoints", StringComparison.OrdinalIgnoreCase)
                            || (_db != null && ObjectId == _db.Clayer)))
                throw new InvalidOperationException("eCannotBeErasedByCaller: " + Name);
            base.Erase(erasing);
        }

        internal override void OnAdded()
        {
            if (LinetypeObjectId.IsNull && _db.Linetypes?.Find("Continuous") is SymbolTableRecord c) LinetypeObjectId = c.ObjectId;
        }

        internal override IEnumerable<ObjectId> References() { yield return LinetypeObjectId; }
    }

    // ---- linetypes ---------------------------------------------------------------

    public class LinetypeTable : SymbolTable
    {
        internal override bool Accepts(SymbolTableRecord rec) => rec is LinetypeTableRecord;
    }

    public class LinetypeTableRecord : SymbolTableRecord
    {
        /// <summary>The description shown beside the name (e.g. "Dashed __ __ __").</summary>
        public string AsciiDescription { get; set; } = "";
    }

    // ---- text styles -------------------------------------------------------------

    public class TextStyleTable : SymbolTable
    {
        internal override bool Accepts(SymbolTableRecord rec) => rec is TextStyleTableRecord;
    }

    public class TextStyleTableRecord : SymbolTableRecord
    {
        /// <summary>Font file (e.g. "txt" or "arial.ttf").</summary>
        public string FileName { get; set; } = "";
        public string BigFontFileName { get; set; } = "";

        /// <summary>The TrueType font; TypeFace empty for a shape font.</summary>
        public FontDescriptor Font { get; set; }

        /// <summary>Fixed text height; 0 means the height is asked for each text.</summary>
        public double TextSize { get; set; }

        /// <summary>Width factor.</summary>
        public double XScale { get; set; } = 1.0;

        /// <summary>Oblique angle in radians.</summary>
        public double ObliquingAngle { get; set; }

        public bool IsVertical { get; set; }

        /// <summary>Text generation flags: 2 backwards, 4 upside down.</summary>
        public byte FlagBits { get; set; }
    }

    // ---- dimension styles --------------------------------------------------------

    public class DimStyleTable : SymbolTable
    {
        internal override bool Accepts(SymbolTableRecord rec) => rec is DimStyleTableRecord;
    }

    /// <summary>A dimension style; the Dim* members carry the DIM* variables of the same names.</summary>
    public class DimStyleTableRecord : SymbolTableRecord
    {
        /// <summary>Dimension line colour (DIMCLRD).</summary>
        public Color Dimclrd { get; set; } = Color.FromColorIndex(ColorMethod.ByBlock, 0);
        /// <summary>Text colour (DIMCLRT).</summary>
        public Color Dimclrt { get; set; } = Color.FromColorIndex(ColorMethod.ByBlock, 0);
        /// <summary>Gap between dimension line and text (DIMGAP).</summary>
        public double Dimgap { get; set; } = 0.09;
        /// <summary>Dimension line extension past the extension lines (DIMDLE).</summary>
        public double Dimdle { get; set; }
        /// <summary>Extension line offset from the origin (DIMEXO).</summary>
        public double Dimexo { get; set; } = 0.0625;
        /// <summary>Extension line extension past the dimension line (DIMEXE).</summary>
        public double Dimexe { get; set; } = 0.18;
        /// <summary>Suppress the first / second extension line (DIMSE1/DIMSE2).</summary>
        public bool Dimse1 { get; set; }
        public bool Dimse2 { get; set; }
        /// <summary>Arrow block for both ends (DIMBLK); Null is the default closed filled arrow.</summary>
        public ObjectId Dimblk { get; set; }
        /// <summary>Arrow blocks of the first / second end, used when Dimsah is set (DIMBLK1/DIMBLK2).</summary>
        public ObjectId Dimblk1 { get; set; }
        public ObjectId Dimblk2 { get; set; }
        /// <summary>Separate arrow blocks (DIMSAH).</summary>
        public bool Dimsah { get; set; }
        /// <summary>Arrow size (DIMASZ).</summary>
        public double Dimasz { get; set; } = 0.18;
        /// <summary>Text style (DIMTXSTY).</summary>
        public ObjectId Dimtxsty { get; set; }
        /// <summary>Text height (DIMTXT).</summary>
        public double Dimtxt { get; set; } = 0.18;
        /// <summary>Linear unit format (DIMLUNIT, 1..6).</summary>
        public int Dimlunit { get; set; } = 2;
        /// <summary>Decimal places (DIMDEC) and tolerance decimal places (DIMTDEC).</summary>
        public int Dimdec { get; set; } = 4;
        public int Dimtdec { get; set; } = 4;
        /// <summary>Linear measurement scale factor (DIMLFAC).</summary>
        public double Dimlfac { get; set; } = 1.0;
        /// <summary>Overall scale (DIMSCALE).</summary>
        public double Dimscale { get; set; } = 1.0;

        internal override void OnAdded()
        {
            if (Dimtxsty.IsNull && _db.TextStyles?.Find("Standard") is SymbolTableRecord s) Dimtxsty = s.ObjectId;
        }

        internal override IEnumerable<ObjectId> References() => new[] { Dimtxsty, Dimblk, Dimblk1, Dimblk2 };
    }

    // ---- blocks ------------------------------------------------------------------

    /// <summary>Yields the id of every block record, layouts and xrefs included.</summary>
    public class BlockTable : SymbolTable
    {
        internal override bool Accepts(SymbolTableRecord rec) => rec is BlockTableRecord;
    }

    /// <summary>
    /// A block definition, a layout's block (*Model_Space, *Paper_Space...) or an xref
    /// (<see cref="IsFromExternalReference"/> with <see cref="PathName"/>); yields its entities' ids.
    /// </summary>
    public class BlockTableRecord : SymbolTableRecord, IEnumerable
    {
        public const string ModelSpace = "*Model_Space";
        public const string PaperSpace = "*Paper_Space";

        internal List<ObjectId> _entities = new List<ObjectId>();
        internal bool _isXref;
        internal XrefStatus _xrefStatus = XrefStatus.NotAnXref;
        internal ObjectId _xrefParent;
        internal string _resolvedPath;

        /// <summary>The xref's file as it was attached (absolute or relative to the drawing's folder).</summary>
        public string PathName { get; set; } = "";

        public bool IsFromExternalReference => _isXref;

        /// <summary>True for the blocks of model space and paper space layouts.</summary>
        public bool IsLayout
            => Name != null && (Name.StartsWith(ModelSpace, StringComparison.OrdinalIgnoreCase)
                                || Name.StartsWith(PaperSpace, StringComparison.OrdinalIgnoreCase));

        public XrefStatus XrefStatus => _isXref ? _xrefStatus : XrefStatus.NotAnXref;

        public override bool IsResolved => _isXref ? _xrefStatus == XrefStatus.Resolved : base.IsResolved;

        /// <summary>Adds an entity to this block and returns its id; unset layer/linetype/styles take the database's current ones.</summary>
        public ObjectId AppendEntity(Entity entity)
        {
            if (_db == null) throw new InvalidOperationException("eNoDatabase");
            _db.Touch(this);
            var id = _db.AddObject(entity, ObjectId);
            _entities.Add(id);
            entity.OnAppended();
            return id;
        }

        public SymbolTableEnumerator GetEnumerator()
            => new SymbolTableEnumerator(_entities.Where(id => _db?.Lookup(id) is DBObject o && !o._erased));

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
