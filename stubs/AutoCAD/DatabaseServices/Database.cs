// Plain stand-in for AutoCAD's .NET API (AutoCAD is a CAD host program that can't be had here):
// the drawing database, its object ids and transactions (Autodesk.AutoCAD.DatabaseServices).
// Every object of a database lives in one table keyed by handle; an ObjectId is (database, handle).
// A transaction keeps a copy of each object it opens (and of the header) and puts them back when
// it is disposed without Commit; objects created inside it are then dropped.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode
    {
        ForRead = 0,
        ForWrite = 1,
        ForNotify = 2,
    }

    public enum FileOpenMode
    {
        OpenForReadAndReadShare = 1,
        OpenForReadAndWriteNoShare = 2,
        OpenForReadAndAllShare = 3,
        OpenTryForReadShare = 4,
    }

    public enum DwgVersion
    {
        AC1015 = 23,
        AC1018 = 25,
        AC1021 = 27,
        AC1024 = 29,
        AC1027 = 31,
        AC1032 = 33,
        Current = AC1032,
        Newest = AC1032,
    }

    /// <summary>Drawing units (INSUNITS).</summary>
    public enum UnitsValue
    {
        Undefined = 0,
        Inches = 1,
        Feet = 2,
        Miles = 3,
        Millimeters = 4,
        Centimeters = 5,
        Meters = 6,
        Kilometers = 7,
        MicroInches = 8,
        Mils = 9,
        Yards = 10,
        Angstroms = 11,
        Nanometers = 12,
        Microns = 13,
        Decimeters = 14,
        Dekameters = 15,
        Hectometers = 16,
        Gigameters = 17,
        Astronomical = 18,
        LightYears = 19,
        Parsecs = 20,
        USSurveyFeet = 21,
        USSurveyInch = 22,
        USSurveyYard = 23,
        USSurveyMile = 24,
    }

    /// <summary>MEASUREMENT: English or metric.</summary>
    public enum MeasurementValue
    {
        English = 0,
        Metric = 1,
    }

    /// <summary>Line weights in hundredths of a millimetre; ByLayer -1, ByBlock -2, ByLineWeightDefault -3.</summary>
    public enum LineWeight
    {
        ByLineWeightDefault = -3,
        ByBlock = -2,
        ByLayer = -1,
        LineWeight000 = 0,
        LineWeight005 = 5,
        LineWeight009 = 9,
        LineWeight013 = 13,
        LineWeight015 = 15,
        LineWeight018 = 18,
        LineWeight020 = 20,
        LineWeight025 = 25,
        LineWeight030 = 30,
        LineWeight035 = 35,
        LineWeight040 = 40,
        LineWeight050 = 50,
        LineWeight053 = 53,
        LineWeight060 = 60,
        LineWeight070 = 70,
        LineWeight080 = 80,
        LineWeight090 = 90,
        LineWeight100 = 100,
        LineWeight106 = 106,
        LineWeight120 = 120,
        LineWeight140 = 140,
        LineWeight158 = 158,
        LineWeight200 = 200,
        LineWeight211 = 211,
    }

    public enum AnnotativeStates
    {
        NotApplicable = 0,
        False = 1,
        True = 2,
    }

    /// <summary>Identifies one object of one database; a value with value equality.</summary>
    public readonly struct ObjectId : IEquatable<ObjectId>
    {
        private readonly Database _db;
        private readonly long _handle;

        internal ObjectId(Database db, long handle) { _db = db; _handle = handle; }

        public static ObjectId Null => default;

        public bool IsNull => _db == null;

        /// <summary>The database that holds the object, null for <see cref="Null"/>.</summary>
        public Database Database => _db;

        public bool IsErased => _db != null && (_db.Lookup(this)?.IsErased ?? true);

        /// <summary>The run-time class of the object (e.g. DxfName "LINE"); null when the id is not valid.</summary>
        public RXClass ObjectClass
        {
            get
            {
                var obj = _db?.Lookup(this);
                return obj == null ? null : RXClass.GetClass(obj.GetType());
            }
        }

        internal long Handle => _handle;

        /// <summary>Opens the object through the database's top transaction (or directly when none is open).</summary>
        public DBObject GetObject(OpenMode mode)
        {
            if (_db == null) throw new InvalidOperationException("eNullObjectId");
            var top = _db.TransactionManager.TopTransaction;
            return top != null ? top.GetObject(this, mode) : _db.Open(this, false);
        }

        public bool Equals(ObjectId other) => ReferenceEquals(_db, other._db) && _handle == other._handle;
        public override bool Equals(object obj) => obj is ObjectId o && Equals(o);
        public override int GetHashCode() => _handle.GetHashCode();
        public static bool operator ==(ObjectId a, ObjectId b) => a.Equals(b);
        public static bool operator !=(ObjectId a, ObjectId b) => !a.Equals(b);
        public override string ToString() => "(" + _handle + ")";
    }

    /// <summary>A list of object ids.</summary>
    public class ObjectIdCollection : IEnumerable<ObjectId>
    {
        private readonly List<ObjectId> _ids = new List<ObjectId>();

        public ObjectIdCollection() { }
        public ObjectIdCollection(ObjectId[] ids) { _ids.AddRange(ids); }

        public int Count => _ids.Count;
        public ObjectId this[int index] { get => _ids[index]; set => _ids[index] = value; }
        public int Add(ObjectId id) { _ids.Add(id); return _ids.Count - 1; }
        public void Remove(ObjectId id) => _ids.Remove(id);
        public void RemoveAt(int index) => _ids.RemoveAt(index);
        public bool Contains(ObjectId id) => _ids.Contains(id);
        public int IndexOf(ObjectId id) => _ids.IndexOf(id);
        public void Clear() => _ids.Clear();
        public void CopyTo(ObjectId[] array, int index) => _ids.CopyTo(array, index);
        public IEnumerator<ObjectId> GetEnumerator() => _ids.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _ids.GetEnumerator();
    }

    /// <summary>Base of every object held by a database.</summary>
    public abstract class DBObject : IDisposable
    {
        internal Database _db;
        internal ObjectId _id;
        internal ObjectId _owner;
        internal bool _erased;

        public ObjectId ObjectId => _id;
        public Database Database => _db;
        public bool IsErased => _erased;

        /// <summary>Whether the object is annotative.</summary>
        public AnnotativeStates Annotative { get; set; } = AnnotativeStates.False;

        /// <summary>Open modes are not enforced in this stand-in.</summary>
        public void UpgradeOpen() { }

        public void Erase() => Erase(true);

        /// <summary>Erases (true) or un-erases (false) the object; erased objects count as absent.</summary>
        public virtual void Erase(bool erasing) => _erased = erasing;

        public void Dispose() { }

        /// <summary>Ids of the records this object uses (layer, linetype, style, block...).</summary>
        internal virtual IEnumerable<ObjectId> References() => Enumerable.Empty<ObjectId>();

        /// <summary>A copy of this object's state, for rolling a transaction back.</summary>
        internal DBObject CloneState() => CopyLists((DBObject)MemberwiseClone());

        /// <summary>Puts back the state that <see cref="CloneState"/> took.</summary>
        internal void RestoreState(DBObject copy)
        {
            for (Type t = GetType(); t != null && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public
                                              | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly))
                    f.SetValue(this, f.GetValue(copy));
            CopyLists(this);
        }

        private static DBObject CopyLists(DBObject o)
        {
            if (o is SymbolTable st) st._ids = new List<ObjectId>(st._ids);
            if (o is BlockTableRecord btr) btr._entities = new List<ObjectId>(btr._entities);
            if (o is BlockReference br) br._attributes = new List<ObjectId>(br._attributes);
            return o;
        }
    }

    /// <summary>Header variables of a database that a transaction rolls back with the objects.</summary>
    internal sealed class DatabaseHeader
    {
        public ObjectId Clayer, Celtype, Textstyle, Dimstyle;
        public UnitsValue Insunits = UnitsValue.Inches;
        public MeasurementValue Measurement = MeasurementValue.English;
        public int Lunits = 2, Luprec = 4;
        public double Ltscale = 1.0, Dimscale = 1.0;

        public DatabaseHeader Copy() => (DatabaseHeader)MemberwiseClone();
    }

    /// <summary>
    /// A drawing. <c>new Database(true, ...)</c> holds the default records (layer "0", linetypes
    /// ByLayer/ByBlock/Continuous, text style and dim style "Standard", *Model_Space and *Paper_Space);
    /// <c>new Database(false, true)</c> is empty, to be filled by <see cref="ReadDwgFile(string, FileOpenMode, bool, string)"/>.
    /// </summary>
    public partial class Database : IDisposable
    {
        private Dictionary<long, DBObject> _objects = new Dictionary<long, DBObject>();
        private long _nextHandle = 1;
        internal DatabaseHeader _header = new DatabaseHeader();

        public Database(bool buildDefaultDrawing, bool noDocument)
        {
            TransactionManager = new TransactionManager(this);
            CreateTables();
            if (buildDefaultDrawing) AddDefaultRecords();
        }

        public TransactionManager TransactionManager { get; }

        public ObjectId BlockTableId { get; private set; }
        public ObjectId LayerTableId { get; private set; }
        public ObjectId LinetypeTableId { get; private set; }
        public ObjectId TextStyleTableId { get; private set; }
        public ObjectId DimStyleTableId { get; private set; }

        /// <summary>The file this database was read from or last saved to; empty for a new drawing.</summary>
        public string Filename { get; private set; } = "";

        /// <summary>The version of the file that was read (Current for a new drawing).</summary>
        public DwgVersion OriginalFileVersion { get; private set; } = DwgVersion.Current;

        /// <summary>Current layer (CLAYER).</summary>
        public ObjectId Clayer { get => _header.Clayer; set => _header.Clayer = value; }

        /// <summary>Current linetype (CELTYPE).</summary>
        public ObjectId Celtype { get => _header.Celtype; set => _header.Celtype = value; }

        /// <summary>Current text style (TEXTSTYLE).</summary>
        public ObjectId Textstyle { get => _header.Textstyle; set => _header.Textstyle = value; }

        /// <summary>Current dimension style (DIMSTYLE).</summary>
        public ObjectId Dimstyle { get => _header.Dimstyle; set => _header.Dimstyle = value; }

        public UnitsValue Insunits { get => _header.Insunits; set => _header.Insunits = value; }
        public MeasurementValue Measurement { get => _header.Measurement; set => _header.Measurement = value; }
        public int Lunits { get => _header.Lunits; set => _header.Lunits = value; }
        public int Luprec { get => _header.Luprec; set => _header.Luprec = value; }
        public double Ltscale { get => _header.Ltscale; set => _header.Ltscale = value; }
        public double Dimscale { get => _header.Dimscale; set => _header.Dimscale = value; }

        public void Dispose() => CloseInput(true);

        /// <summary>
        /// Takes out of <paramref name="ids"/> every id that is still referenced (by an entity as
        /// layer, linetype, text style, dim style or block; by a layer as linetype; by a dim style as
        /// text style or arrow block; by the header as current layer/linetype/style) and every id
        /// that can never be purged (layer "0" and "Defpoints", linetypes ByLayer/ByBlock/Continuous,
        /// the "Standard" styles, layout blocks, xref-dependent records). What is left can be erased.
        /// </summary>
        public void Purge(ObjectIdCollection ids)
        {
            var used = new HashSet<ObjectId> { Clayer, Celtype, Textstyle, Dimstyle };
            foreach (var obj in _objects.Values)
            {
                if (obj._erased || IsInErasedBlock(obj)) continue;
                foreach (var id in obj.References()) used.Add(id);
            }
            for (int i = ids.Count - 1; i >= 0; i--)
            {
                var obj = Lookup(ids[i]);
                if (obj == null || obj._erased || used.Contains(ids[i]) || !IsPurgeable(obj))
                    ids.RemoveAt(i);
            }
        }

        /// <summary>
        /// Loads linetype <paramref name="ltName"/> ("*" for all) from a .lin file: the path as given, or
        /// that file in the drawing's folder. A line "*NAME,description" starts a definition; a
        /// linetype already in the drawing is kept. Throws when the file or the linetype is not found.
        /// </summary>
        public void LoadLineTypeFile(string ltName, string filename)
        {
            string path = new[] { filename, string.IsNullOrEmpty(Filename) ? null : Path.Combine(Path.GetDirectoryName(Filename), filename) }
                .FirstOrDefault(p => p != null && File.Exists(p)) ?? throw new FileNotFoundException("eFileNotFound: " + filename, filename);
            bool found = false;
            foreach (var line in File.ReadLines(path).Where(l => l.StartsWith("*")))
            {
                int comma = line.IndexOf(',');
                string name = (comma < 0 ? line.Substring(1) : line.Substring(1, comma - 1)).Trim();
                if (ltName != "*" && !string.Equals(name, ltName, StringComparison.OrdinalIgnoreCase)) continue;
                found = true;
                if (!Linetypes.Has(name))
                    Linetypes.Add(new LinetypeTableRecord { Name = name, AsciiDescription = comma < 0 ? "" : line.Substring(comma + 1).Trim() });
            }
            if (!found) throw new ArgumentException("eUndefinedLineType: " + ltName);
        }

        private bool IsInErasedBlock(DBObject obj)
            => obj is Entity && Lookup(obj._owner) is DBObject owner && owner._erased;

        private static bool IsPurgeable(DBObject obj)
        {
            if (!(obj is SymbolTableRecord rec)) return false;
            string n = rec.Name ?? "";
            bool Is(string s) => string.Equals(n, s, StringComparison.OrdinalIgnoreCase);
            if (rec.IsDependent) return false;
            switch (rec)
            {
                case LayerTableRecord _: return !Is("0") && !Is("Defpoints");
                case LinetypeTableRecord _: return !Is("ByLayer") && !Is("ByBlock") && !Is("Continuous");
                case TextStyleTableRecord _:
                case DimStyleTableRecord _: return !Is("Standard");
                case BlockTableRecord b: return !b.IsLayout;
                default: return true;
            }
        }

        // ---- object table -------------------------------------------------------------

        internal DBObject Lookup(ObjectId id)
            => !id.IsNull && ReferenceEquals(id.Database, this) && _objects.TryGetValue(id.Handle, out var o) ? o : null;

        /// <summary>Opens an object without a transaction; throws for a null, unknown or (unless asked) erased id.</summary>
        internal DBObject Open(ObjectId id, bool openErased)
        {
            if (id.IsNull) throw new ArgumentException("eNullObjectId");
            var obj = Lookup(id) ?? throw new ArgumentException("eUnknownHandle: " + id);
            if (obj._erased && !openErased) throw new InvalidOperationException("eWasErased: " + id);
            return obj;
        }

        /// <summary>Gives the object an id in this database and an owner.</summary>
        internal ObjectId AddObject(DBObject obj, ObjectId owner)
        {
            if (obj._db != null) throw new InvalidOperationException("eAlreadyInDb");
            long h = _nextHandle++;
            obj._db = this;
            obj._id = new ObjectId(this, h);
            obj._owner = owner;
            _objects[h] = obj;
            return obj._id;
        }

        /// <summary>Lets every open transaction keep a copy of the object before it can change.</summary>
        internal void Touch(DBObject obj) => TransactionManager.Touch(obj);

        internal long NextHandle => _nextHandle;

        internal void ClearFilename() => Filename = "";

        internal IEnumerable<DBObject> AllObjects => _objects.Values;

        internal void DropObjectsFrom(long handle)
        {
            foreach (var h in _objects.Keys.Where(k => k >= handle).ToList())
            {
                _objects[h]._db = null;
                _objects[h]._id = ObjectId.Null;
                _objects.Remove(h);
            }
        }

        internal T Get<T>(ObjectId id) where T : DBObject => Lookup(id) as T;

        internal LayerTable Layers => Get<LayerTable>(LayerTableId);
        internal LinetypeTable Linetypes => Get<LinetypeTable>(LinetypeTableId);
        internal TextStyleTable TextStyles => Get<TextStyleTable>(TextStyleTableId);
        internal DimStyleTable DimStyles => Get<DimStyleTable>(DimStyleTableId);
        internal BlockTable Blocks => Get<BlockTable>(BlockTableId);

        private void CreateTables()
        {
            _objects = new Dictionary<long, DBObject>();
            _header = new DatabaseHeader();
            BlockTableId = AddObject(new BlockTable(), ObjectId.Null);
            LayerTableId = AddObject(new LayerTable(), ObjectId.Null);
            LinetypeTableId = AddObject(new LinetypeTable(), ObjectId.Null);
            TextStyleTableId = AddObject(new TextStyleTable(), ObjectId.Null);
            DimStyleTableId = AddObject(new DimStyleTable(), ObjectId.Null);
        }

        /// <summary>Adds the records every drawing has, where missing, and points the header at them.</summary>
        private void AddDefaultRecords()
        {
            ObjectId Ensure(SymbolTable table, string name, Func<SymbolTableRecord> create)
                => table.Has(name) ? table[name] : table.Add(WithName(create(), name));

            Ensure(Linetypes, "ByBlock", () => new LinetypeTableRecord());
            var byLayer = Ensure(Linetypes, "ByLayer", () => new LinetypeTableRecord());
            var continuous = Ensure(Linetypes, "Continuous", () => new LinetypeTableRecord { AsciiDescription = "Solid line" });
            var layer0 = Ensure(Layers, "0", () => new LayerTableRecord { LinetypeObjectId = continuous });
            var standard = Ensure(TextStyles, "Standard", () => new TextStyleTableRecord { FileName = "txt" });
            var dimStandard = Ensure(DimStyles, "Standard", () => new DimStyleTableRecord { Dimtxsty = standard });
            Ensure(Blocks, BlockTableRecord.ModelSpace, () => new BlockTableRecord());
            Ensure(Blocks, BlockTableRecord.PaperSpace, () => new BlockTableRecord());
            if (Lookup(Clayer) == null) Clayer = layer0;
            if (Lookup(Celtype) == null) Celtype = byLayer;
            if (Lookup(Textstyle) == null) Textstyle = standard;
            if (Lookup(Dimstyle) == null) Dimstyle = dimStandard;
        }

        private static SymbolTableRecord WithName(SymbolTableRecord rec, string name)
        {
            rec.Name = name;
            return rec;
        }
    }

    /// <summary>Starts transactions on one database and keeps the stack of open ones.</summary>
    public class TransactionManager
    {
        private readonly Database _db;
        private readonly List<Transaction> _open = new List<Transaction>();

        internal TransactionManager(Database db) { _db = db; }

        public Transaction StartTransaction()
        {
            var tr = new Transaction(_db, this);
            _open.Add(tr);
            return tr;
        }

        public Transaction TopTransaction => _open.Count > 0 ? _open[_open.Count - 1] : null;

        internal void Touch(DBObject obj)
        {
            foreach (var tr in _open) tr.Keep(obj);
        }

        internal void End(Transaction tr) => _open.Remove(tr);
    }

    /// <summary>
    /// Opens objects (the same object for the same id) and, when disposed without <see cref="Commit"/>,
    /// undoes every change made to the objects it (or a transaction inside it) opened, to the
    /// header, and drops the objects created since it started.
    /// </summary>
    public class Transaction : IDisposable
    {
        private readonly Database _db;
        private readonly TransactionManager _manager;
        private readonly Dictionary<long, DBObject> _kept = new Dictionary<long, DBObject>();
        private readonly DatabaseHeader _header;
        private readonly long _firstNewHandle;
        private bool _ended;

        internal Transaction(Database db, TransactionManager manager)
        {
            _db = db;
            _manager = manager;
            _header = db._header.Copy();
            _firstNewHandle = db.NextHandle;
        }

        public TransactionManager TransactionManager => _manager;

        public DBObject GetObject(ObjectId id, OpenMode mode) => GetObject(id, mode, false);

        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased)
        {
            if (_ended) throw new InvalidOperationException("eNoActiveTransactions");
            if (id.IsNull) throw new ArgumentException("eNullObjectId");
            var obj = id.Database.Open(id, openErased);
            id.Database.Touch(obj);
            return obj;
        }

        /// <summary>Registers an object that was just added to the database (by a table's Add or AppendEntity).</summary>
        public void AddNewlyCreatedDBObject(DBObject obj, bool add)
        {
            if (add && obj._db == null) throw new InvalidOperationException("eNotInDatabase");
        }

        public void Commit()
        {
            if (_ended) throw new InvalidOperationException("eNoActiveTransactions");
            End();
        }

        public void Abort()
        {
            if (_ended) return;
            foreach (var pair in _kept)
                if (_db.Lookup(new ObjectId(_db, pair.Key)) is DBObject live) live.RestoreState(pair.Value);
            _db.DropObjectsFrom(_firstNewHandle);
            _db._header = _header;
            End();
        }

        public void Dispose()
        {
            if (!_ended) Abort();
        }

        internal void Keep(DBObject obj)
        {
            long h = obj.ObjectId.Handle;
            if (ReferenceEquals(obj._db, _db) && h < _firstNewHandle && !_kept.ContainsKey(h))
                _kept[h] = obj.CloneState();
        }

        private void End()
        {
            _ended = true;
            _manager.End(this);
        }
    }
}
