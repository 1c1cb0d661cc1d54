// Plain stand-in for AutoCAD's .NET API (AutoCAD is a CAD host program that can't be had here):
// the command line of a document (Autodesk.AutoCAD.EditorInput). Messages go to standard output;
// a prompt writes its message there and reads its answer from standard input, one line each; the
// end of input answers Cancel (as Esc does in AutoCAD).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;

namespace Autodesk.AutoCAD.EditorInput
{
    public enum PromptStatus
    {
        None = 5000,
        Other = 5028,
        OK = 5100,
        Keyword = -5005,
        Cancel = -5002,
        Error = -5001,
    }

    public class PromptResult
    {
        internal PromptResult(PromptStatus status, string stringResult)
        {
            Status = status;
            StringResult = stringResult;
        }

        public PromptStatus Status { get; }

        /// <summary>The string entered, or the global name of the keyword chosen.</summary>
        public string StringResult { get; }

        public override string ToString() => $"({Status},{StringResult})";
    }

    public class PromptIntegerResult : PromptResult
    {
        internal PromptIntegerResult(PromptStatus status, int value, string stringResult = null) : base(status, stringResult)
        {
            Value = value;
        }

        public int Value { get; }
    }

    public class Keyword
    {
        internal Keyword(string globalName, string localName, string displayName)
        {
            GlobalName = globalName;
            LocalName = localName;
            DisplayName = displayName;
        }

        public string GlobalName { get; }
        public string LocalName { get; }
        public string DisplayName { get; }
    }

    public class KeywordCollection : IEnumerable
    {
        private readonly List<Keyword> _keywords = new List<Keyword>();

        public void Add(string globalName) => Add(globalName, globalName, globalName);
        public void Add(string globalName, string localName) => Add(globalName, localName, localName);
        public void Add(string globalName, string localName, string displayName) => _keywords.Add(new Keyword(globalName, localName, displayName));

        /// <summary>Global name of the keyword an empty answer chooses; null for none.</summary>
        public string Default { get; set; }

        public int Count => _keywords.Count;
        public Keyword this[int index] => _keywords[index];
        public IEnumerator GetEnumerator() => _keywords.GetEnumerator();

        /// <summary>The keyword whose global or local name is the answer, else the only one it begins.</summary>
        internal Keyword Match(string input)
        {
            var exact = _keywords.FirstOrDefault(k => string.Equals(k.GlobalName, input, StringComparison.OrdinalIgnoreCase)
                                                      || string.Equals(k.LocalName, input, StringComparison.OrdinalIgnoreCase));
            if (exact != null) return exact;
            var prefixed = _keywords.Where(k => k.LocalName.StartsWith(input, StringComparison.OrdinalIgnoreCase)).ToList();
            return prefixed.Count == 1 ? prefixed[0] : null;
        }
    }

    public abstract class PromptOptions
    {
        protected PromptOptions(string message) { Message = message; }

        public string Message { get; set; }
        public KeywordCollection Keywords { get; } = new KeywordCollection();

        /// <summary>Shows the keywords (and the default one) after the message: "msg [A/B] &lt;A&gt;: ".</summary>
        public bool AppendKeywordsToMessage { get; set; }

        internal string FullMessage()
        {
            if (!AppendKeywordsToMessage || Keywords.Count == 0) return Message;
            string list = string.Join("/", Keywords.Cast<Keyword>().Select(k => k.DisplayName));
            string def = Keywords.Default != null ? " <" + Keywords.Default + ">" : "";
            return Message + " [" + list + "]" + def + ": ";
        }
    }

    public class PromptStringOptions : PromptOptions
    {
        public PromptStringOptions(string message) : base(message) { }

        /// <summary>When false a space ends the answer (only the first word counts).</summary>
        public bool AllowSpaces { get; set; }
        public string DefaultValue { get; set; } = "";
        public bool UseDefaultValue { get; set; }
    }

    public class PromptIntegerOptions : PromptOptions
    {
        public PromptIntegerOptions(string message) : base(message) { }

        /// <summary>An empty answer gives PromptStatus.None.</summary>
        public bool AllowNone { get; set; }
        public bool AllowZero { get; set; } = true;
        public bool AllowNegative { get; set; } = true;
        public int LowerLimit { get; set; } = int.MinValue;
        public int UpperLimit { get; set; } = int.MaxValue;
        public int DefaultValue { get; set; }
        public bool UseDefaultValue { get; set; }
    }

    public class PromptKeywordOptions : PromptOptions
    {
        public PromptKeywordOptions(string message) : base(message) { AppendKeywordsToMessage = true; }

        /// <summary>An empty answer gives PromptStatus.None when there is no default keyword.</summary>
        public bool AllowNone { get; set; }
    }

    /// <summary>A document's command line.</summary>
    public class Editor
    {
        internal Editor(Document document) { Document = document; }

        public Document Document { get; }

        /// <summary>Writes to standard output; with parameters the message is a composite format string.</summary>
        public void WriteMessage(string message, params object[] parameter)
            => Console.Write(parameter != null && parameter.Length > 0 ? string.Format(message, parameter) : message);

        public PromptResult GetString(string message) => GetString(new PromptStringOptions(message));

        public PromptResult GetString(PromptStringOptions options)
        {
            string line = Ask(options);
            if (line == null) return new PromptResult(PromptStatus.Cancel, "");
            if (!options.AllowSpaces) line = line.Trim().Split(' ', '\t')[0];
            if (line.Length == 0 && options.UseDefaultValue) line = options.DefaultValue;
            return new PromptResult(PromptStatus.OK, line);
        }

        public PromptIntegerResult GetInteger(string message) => GetInteger(new PromptIntegerOptions(message));

        /// <summary>Asks again, with a message, until the answer is a valid integer, a keyword or (when allowed) empty.</summary>
        public PromptIntegerResult GetInteger(PromptIntegerOptions options)
        {
            while (true)
            {
                string line = Ask(options)?.Trim();
                if (line == null) return new PromptIntegerResult(PromptStatus.Cancel, 0);
                if (line.Length == 0)
                {
                    if (options.UseDefaultValue) return new PromptIntegerResult(PromptStatus.OK, options.DefaultValue);
                    if (options.AllowNone) return new PromptIntegerResult(PromptStatus.None, 0);
                    WriteMessage("\nRequires an integer value.");
                    continue;
                }
                if (options.Keywords.Match(line) is Keyword kw) return new PromptIntegerResult(PromptStatus.Keyword, 0, kw.GlobalName);
                if (!int.TryParse(line, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value))
                    WriteMessage("\nRequires an integer value.");
                else if (value == 0 && !options.AllowZero)
                    WriteMessage("\nValue must not be zero.");
                else if (value < 0 && !options.AllowNegative)
                    WriteMessage("\nValue must be positive.");
                else if (value < options.LowerLimit || value > options.UpperLimit)
                    WriteMessage($"\nValue must be between {options.LowerLimit} and {options.UpperLimit}.");
                else
                    return new PromptIntegerResult(PromptStatus.OK, value);
            }
        }

        public PromptResult GetKeywords(string message, params string[] globalKeywords)
        {
            var options = new PromptKeywordOptions(message);
            foreach (var k in globalKeywords) options.Keywords.Add(k);
            return GetKeywords(options);
        }

        /// <summary>Asks again until the answer names a keyword (or is empty with a default keyword or AllowNone).</summary>
        public PromptResult GetKeywords(PromptKeywordOptions options)
        {
            while (true)
            {
                string line = Ask(options)?.Trim();
                if (line == null) return new PromptResult(PromptStatus.Cancel, "");
                if (line.Length == 0)
                {
                    if (options.Keywords.Default != null) return new PromptResult(PromptStatus.OK, options.Keywords.Default);
                    if (options.AllowNone) return new PromptResult(PromptStatus.None, "");
                }
                else if (options.Keywords.Match(line) is Keyword kw)
                {
                    return new PromptResult(PromptStatus.OK, kw.GlobalName);
                }
                WriteMessage("\nInvalid option keyword.");
            }
        }

        private static string Ask(PromptOptions options)
        {
            Console.Write(options.FullMessage());
            return Console.In.ReadLine();
        }
    }
}
