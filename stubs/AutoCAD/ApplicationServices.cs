// Plain stand-in for AutoCAD's .NET API (AutoCAD is a CAD host program that can't be had here):
// the application, its documents and system variables (Autodesk.AutoCAD.ApplicationServices and
// .Core). Core.Application holds the state; ApplicationServices.Application forwards to it, so both
// share Idle and DocumentManager. A console host plays AutoCAD: it opens drawings and raises Idle.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        private static readonly Dictionary<string, object> SystemVariables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();

        /// <summary>Raised when the host has nothing else to do; in this stand-in the host raises it with <see cref="RaiseIdle"/>.</summary>
        public static event EventHandler Idle;

        /// <summary>
        /// Stand-in member, for the host only: raises <see cref="Idle"/> once. Handlers that add or
        /// remove themselves while it runs take effect from the next call.
        /// </summary>
        public static void RaiseIdle() => Idle?.Invoke(null, EventArgs.Empty);

        /// <summary>Shows a WPF window modally (no WPF runs on this machine, so this fails there as ShowDialog does).</summary>
        public static bool? ShowModalWindow(System.Windows.Window formToShow) => formToShow.ShowDialog();

        /// <summary>Writes the alert's text to standard output.</summary>
        public static void ShowAlertDialog(string message) => Console.WriteLine(message);

        /// <summary>
        /// A system variable. Those of the active drawing come from its database: INSUNITS, LUNITS,
        /// LUPREC, MEASUREMENT (short), LTSCALE, DIMSCALE (double), CLAYER, CELTYPE, TEXTSTYLE,
        /// DIMSTYLE (name), DWGPREFIX (its folder, with a trailing separator) and DWGNAME; any other
        /// name gives what SetSystemVariable stored, and throws when nothing was. ROAMABLEROOTPREFIX,
        /// AutoCAD's per-user folder of roamable support files (its Plotters\Plot Styles folder holds
        /// the plot style tables), is on this machine the folder Autodesk/AutoCAD 2025/R25.0/enu under
        /// the user's application data, with a trailing separator.
        /// </summary>
        public static object GetSystemVariable(string name)
        {
            var db = DocumentManager.MdiActiveDocument?.Database;
            string key = name.ToUpperInvariant();
            if (db != null)
            {
                string file = string.IsNullOrEmpty(db.Filename) ? DocumentManager.MdiActiveDocument.Name : db.Filename;
                switch (key)
                {
                    case "INSUNITS": return (short)db.Insunits;
                    case "LUNITS": return (short)db.Lunits;
                    case "LUPREC": return (short)db.Luprec;
                    case "MEASUREMENT": return (short)db.Measurement;
                    case "LTSCALE": return db.Ltscale;
                    case "DIMSCALE": return db.Dimscale;
                    case "CLAYER": return RecordName(db, db.Clayer);
                    case "CELTYPE": return RecordName(db, db.Celtype);
                    case "TEXTSTYLE": return RecordName(db, db.Textstyle);
                    case "DIMSTYLE": return RecordName(db, db.Dimstyle);
                    case "DWGPREFIX":
                        string dir = Path.GetDirectoryName(Path.GetFullPath(file)) ?? "";
                        return dir.EndsWith(Path.DirectorySeparatorChar) ? dir : dir + Path.DirectorySeparatorChar;
                    case "DWGNAME": return Path.GetFileName(file);
                }
            }
            if (key == "ROAMABLEROOTPREFIX" && !SystemVariables.ContainsKey(key))
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Autodesk", "AutoCAD 2025", "R25.0", "enu") + Path.DirectorySeparatorChar;
            return SystemVariables.TryGetValue(key, out var value) ? value : throw new ArgumentException("eInvalidInput: unknown system variable " + name);
        }

        /// <summary>Sets a system variable; those of the active drawing (see GetSystemVariable) go to its database.</summary>
        public static void SetSystemVariable(string name, object value)
        {
            var db = DocumentManager.MdiActiveDocument?.Database;
            string key = name.ToUpperInvariant();
            if (db != null)
            {
                switch (key)
                {
                    case "INSUNITS": db.Insunits = (UnitsValue)Convert.ToInt32(value); return;
                    case "LUNITS": db.Lunits = Convert.ToInt32(value); return;
                    case "LUPREC": db.Luprec = Convert.ToInt32(value); return;
                    case "MEASUREMENT": db.Measurement = (MeasurementValue)Convert.ToInt32(value); return;
                    case "LTSCALE": db.Ltscale = Convert.ToDouble(value); return;
                    case "DIMSCALE": db.Dimscale = Convert.ToDouble(value); return;
                    case "CLAYER": db.Clayer = LookupRecord(db, db.LayerTableId, value); return;
                    case "CELTYPE": db.Celtype = LookupRecord(db, db.LinetypeTableId, value); return;
                    case "TEXTSTYLE": db.Textstyle = LookupRecord(db, db.TextStyleTableId, value); return;
                    case "DIMSTYLE": db.Dimstyle = LookupRecord(db, db.DimStyleTableId, value); return;
                    case "DWGPREFIX":
                    case "DWGNAME": throw new ArgumentException("eInvalidInput: read-only system variable " + name);
                }
            }
            SystemVariables[key] = value;
        }

        private static string RecordName(Database db, ObjectId id) => (db.Lookup(id) as SymbolTableRecord)?.Name ?? "";

        private static ObjectId LookupRecord(Database db, ObjectId tableId, object name) => ((SymbolTable)db.Lookup(tableId))[Convert.ToString(name)];
    }
}

namespace Autodesk.AutoCAD.ApplicationServices
{
    /// <summary>Forwards to <see cref="Core.Application"/>: the same documents, Idle event and system variables.</summary>
    public static class Application
    {
        public static DocumentCollection DocumentManager => Core.Application.DocumentManager;

        public static event EventHandler Idle
        {
            add => Core.Application.Idle += value;
            remove => Core.Application.Idle -= value;
        }

        /// <summary>Stand-in member, for the host only: raises Idle once (see <see cref="Core.Application.RaiseIdle"/>).</summary>
        public static void RaiseIdle() => Core.Application.RaiseIdle();

        public static bool? ShowModalWindow(System.Windows.Window formToShow) => Core.Application.ShowModalWindow(formToShow);
        public static void ShowAlertDialog(string message) => Core.Application.ShowAlertDialog(message);
        public static object GetSystemVariable(string name) => Core.Application.GetSystemVariable(name);
        public static void SetSystemVariable(string name, object value) => Core.Application.SetSystemVariable(name, value);
    }

    /// <summary>An open drawing: its database, editor and name.</summary>
    public class Document
    {
        internal Document(Database database, string name, bool isReadOnly)
        {
            Database = database;
            Name = name;
            IsReadOnly = isReadOnly;
            Editor = new Editor(this);
        }

        public Database Database { get; private set; }
        public Editor Editor { get; }

        /// <summary>The drawing's file path (or "DrawingN.dwg" for a new drawing).</summary>
        public string Name { get; }

        public bool IsReadOnly { get; }

        /// <summary>
        /// Stand-in member: every string sent with <see cref="SendStringToExecute"/>, in order (there is
        /// no command line or LISP interpreter to run them).
        /// </summary>
        public List<string> SentStrings { get; } = new List<string>();

        public DocumentLock LockDocument() => new DocumentLock(this);

        /// <summary>Queues a string for the command line: here it is written to standard output and kept in <see cref="SentStrings"/>.</summary>
        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand)
        {
            SentStrings.Add(command);
            Console.Write(command);
        }

        internal void Close() => Database = null;
    }

    /// <summary>Held while a document is locked; disposing it unlocks.</summary>
    public sealed class DocumentLock : IDisposable
    {
        internal DocumentLock(Document document) { Document = document; }
        public Document Document { get; }
        public void Dispose() { }
    }

    /// <summary>The open documents and the active one.</summary>
    public class DocumentCollection : IEnumerable
    {
        private readonly List<Document> _documents = new List<Document>();
        private Document _active;
        private int _untitled;

        internal DocumentCollection() { }

        public Document MdiActiveDocument
        {
            get => _active;
            set => _active = value == null || _documents.Contains(value) ? value : throw new ArgumentException("eInvalidInput: not an open document");
        }

        public int Count => _documents.Count;

        public IEnumerator GetEnumerator() => _documents.ToList().GetEnumerator();

        internal Document Add(Database db, string name, bool readOnly)
        {
            var doc = new Document(db, name, readOnly);
            _documents.Add(doc);
            _active = doc;
            return doc;
        }

        internal string NextUntitledName() => "Drawing" + (++_untitled) + ".dwg";

        internal void Remove(Document doc)
        {
            _documents.Remove(doc);
            if (_active == doc) _active = _documents.Count > 0 ? _documents[_documents.Count - 1] : null;
            doc.Close();
        }
    }

    /// <summary>Opening and creating documents (extension methods, as in AutoCAD).</summary>
    public static class DocumentCollectionExtension
    {
        /// <summary>Reads the drawing file (the stand-in's JSON form) into a new document, resolves its xrefs and makes it active.</summary>
        public static Document Open(this DocumentCollection docCol, string fileName, bool forReadOnly = false)
        {
            var db = new Database(false, false);
            db.ReadDwgFile(fileName, FileOpenMode.OpenForReadAndAllShare, false, null);
            db.CloseInput(true); // the host keeps a document's file to itself
            db.ResolveXrefs(false, false);
            return docCol.Add(db, db.Filename, forReadOnly);
        }

        /// <summary>A new, unsaved drawing from a template drawing file (or the default drawing when there is none), made active.</summary>
        public static Document Add(this DocumentCollection docCol, string templateFileName)
        {
            var db = new Database(true, false);
            if (!string.IsNullOrEmpty(templateFileName) && File.Exists(templateFileName))
            {
                db.ReadDwgFile(templateFileName, FileOpenMode.OpenForReadAndAllShare, false, null);
                db.CloseInput(true);
            }
            db.ClearFilename();
            return docCol.Add(db, docCol.NextUntitledName(), false);
        }
    }

    /// <summary>Closing documents (extension methods, as in AutoCAD).</summary>
    public static class DocumentExtension
    {
        public static void CloseAndDiscard(this Document doc) => Core.Application.DocumentManager.Remove(doc);
    }
}
