// The console that does AutoCAD's part: it loads TALVOTO, registers its [LispFunction] methods, makes the active
// document (a new drawing, or the DXF file named) and evaluates one AutoLISP call a line from standard input.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using app_ = Autodesk.AutoCAD.ApplicationServices.Core;

namespace Example
{
    public class Lisp
    {
        /// <summary>
        /// Names are matched without regard to case, so (ALXA-CDP-SET ...) and (alxa-cdp-set ...)
        /// reach the same method; a later method with the same GlobalName replaces an earlier one
        /// in the table.
        /// </summary>
        readonly Dictionary<string, Func<ResultBuffer, object>> functions = new Dictionary<string, Func<ResultBuffer, object>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// A bare token that is neither a number nor a string, stored upper-cased; Eval takes the
        /// first one of a call as the function name, and Marshal tells only T apart from the rest.
        /// </summary>
        class Symbol
        {
            public Symbol(string name) { Name = name; }
            public string Name { get; }
        }

        public Lisp(string drawing = null)
        {
            var db = new Database();
            if (drawing != null) db.DxfIn(drawing, null);
            // Every new Lisp replaces the active document, so TALVOTO's functions work on the
            // drawing this constructor last loaded.
            app_.Application.DocumentManager.MdiActiveDocument = new Document(db);

            foreach (Type type in Assembly.Load("TALVOTO").GetTypes())
            {
                // Declared inside the type loop, so each type has its own variable; every lambda
                // made for that type's methods captures this same variable and so shares one
                // instance.
                object instance = null; // made on the first call of an instance method, as AutoCAD does
                foreach (MethodInfo method in type.GetMethods())
                {
                    var attribute = method.GetCustomAttribute<LispFunctionAttribute>();
                    // The method receives the whole argument buffer as its one parameter; whatever
                    // it throws arrives wrapped in a TargetInvocationException, which Eval unwraps
                    // one level.
                    if (attribute != null)
                        functions[attribute.GlobalName] = args =>
                            method.Invoke(method.IsStatic ? null : instance ?? (instance = Activator.CreateInstance(type)), new object[] { args });
                }
            }
        }

        /// <summary>
        /// The first command-line argument, if there is one, is the DXF file to open; the
        /// application quits only after standard input ends, with whatever the last call left open.
        /// </summary>
        public static void Main(string[] args)
        {
            var lisp = new Lisp(args.Length > 0 ? args[0] : null);
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                if (line.Trim() != "") Console.WriteLine(lisp.Eval(line));
            }
            app_.Application.Quit();
        }

        // Evaluates one call such as (alxa-cdp-set "Author" "Ann") and returns the result as AutoLISP prints it.
        public string Eval(string line)
        {
            try
            {
                // Three kinds of token: a double-quoted string whose backslash escapes may include
                // quotes, a single parenthesis or quote mark, or a run of other non-space
                // characters. (f "a b" '(1 2)) gives (, f, "a b", ', (, 1, 2, ), ).
                List<string> tokens = Regex.Matches(line, @"""(?:[^""\\]|\\.)*""|[()']|[^\s()'""]+").Cast<Match>().Select(m => m.Value).ToList();
                int position = 0;
                // Only the first expression is read and later tokens are ignored; a line that
                // isn't a list, such as 42, fails this cast, and () fails at call[0], both ending
                // in the catch below.
                var call = (List<object>)Read(tokens, ref position);
                string name = ((Symbol)call[0]).Name;
                if (!functions.TryGetValue(name, out Func<ResultBuffer, object> function))
                    return "; error: no function definition: " + name;
                ResultBuffer args = null;
                if (call.Count > 1)
                {
                    args = new ResultBuffer();
                    foreach (object arg in call.Skip(1)) Marshal(arg, args);
                }
                return Print(function(args));
            }
            catch (System.Exception e)
            {
                return "; error: " + (e.InnerException ?? e).Message;
            }
        }

        /// <summary>
        /// Reads one expression from position and leaves position just past it. A quote mark is
        /// dropped, so '(1 2) reads as the list (1 2); an unclosed parenthesis runs off the end of
        /// tokens and throws.
        /// </summary>
        static object Read(List<string> tokens, ref int position)
        {
            string token = tokens[position++];
            if (token == "'") return Read(tokens, ref position);
            if (token == "(")
            {
                var list = new List<object>();
                while (tokens[position] != ")") list.Add(Read(tokens, ref position));
                position++;
                return list;
            }
            // Strips the outer quotes and undoes escapes: \n and \t become newline and tab, and
            // any other escaped character stands for itself, so \" gives a quote.
            if (token.StartsWith("\""))
                return Regex.Replace(token.Substring(1, token.Length - 2), @"\\(.)", m => m.Value == "\\n" ? "\n" : m.Value == "\\t" ? "\t" : m.Groups[1].Value);
            // Integers are tried first, so 2 reads as a long while 2.5 and 1e3 fall through to
            // double; the invariant culture makes the dot the decimal separator.
            if (long.TryParse(token, NumberStyles.Integer, CultureInfo.InvariantCulture, out long integer)) return integer;
            if (double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out double real)) return real;
            return new Symbol(token.ToUpperInvariant());
        }

        // Marshals an argument as AutoCAD does; a symbol other than T has no value here, so it is nil.
        static void Marshal(object arg, ResultBuffer args)
        {
            // The checks run in order and the first match wins. 40000 lies outside Int16 and goes
            // out as Int32, and a long beyond Int32 makes Convert.ToInt32 throw. A list of two or
            // three numbers becomes a point, so '((1 2 3) (4 5.5 6)) goes out as ListBegin,
            // Point3d, Point3d, ListEnd, and two numbers can't be sent as a plain list.
            var list = arg as List<object>;
            if (arg is string text) args.Add(new TypedValue((int)LispDataType.Text, text));
            else if (arg is long integer && integer >= short.MinValue && integer <= short.MaxValue) args.Add(new TypedValue((int)LispDataType.Int16, (short)integer));
            else if (arg is long) args.Add(new TypedValue((int)LispDataType.Int32, Convert.ToInt32(arg)));
            else if (arg is double) args.Add(new TypedValue((int)LispDataType.Double, arg));
            else if (arg is Symbol symbol && symbol.Name == "T") args.Add(new TypedValue((int)LispDataType.T_atom));
            else if (list == null || list.Count == 0) args.Add(new TypedValue((int)LispDataType.Nil));
            else if (list.Count == 2 && list.All(x => x is long || x is double))
                args.Add(new TypedValue((int)LispDataType.Point2d, new Point2d(Convert.ToDouble(list[0]), Convert.ToDouble(list[1]))));
            else if (list.Count == 3 && list.All(x => x is long || x is double))
                args.Add(new TypedValue((int)LispDataType.Point3d, new Point3d(Convert.ToDouble(list[0]), Convert.ToDouble(list[1]), Convert.ToDouble(list[2]))));
            else
            {
                args.Add(new TypedValue((int)LispDataType.ListBegin));
                foreach (object item in list) Marshal(item, args);
                args.Add(new TypedValue((int)LispDataType.ListEnd));
            }
        }

        public static string Print(object value)
        {
            switch (value)
            {
                case null: return "nil";
                case bool b: return b ? "T" : "nil";
                case string s: return "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n") + "\"";
                case double _:
                    // G6 keeps six significant digits: 5 prints as 5 and gets .0 added, 0.5 stays
                    // 0.5, and 1234567 becomes 1.23457E+06, which is kept as it is.
                    string real = Convert.ToDouble(value).ToString("G6", CultureInfo.InvariantCulture);
                    return real.Contains(".") || real.Contains("E") ? real : real + ".0";
                case ObjectId id: return $"<Entity name: {id.OldIdPtr.ToInt64():x}>";
                case Point2d p: return $"({Print(p.X)} {Print(p.Y)})";
                case Point3d p: return $"({Print(p.X)} {Print(p.Y)} {Print(p.Z)})";
                // AutoCAD hands a real to AutoLISP only as a double: any other value fails the call.
                case TypedValue tv: return tv.TypeCode == (int)LispDataType.T_atom ? "T" : Print(tv.TypeCode == (int)LispDataType.Double ? (double)tv.Value : tv.Value);
                // Rebuilds the nesting from the flat buffer: ListBegin saves the current items on
                // the stack and starts a new list, and ListEnd or DottedPair closes it into the
                // saved list. ListBegin, Text Author, Text Ann, DottedPair prints ("Author" .
                // "Ann"), the last item becoming the cdr.
                case ResultBuffer rb:
                    var open = new Stack<List<string>>();
                    var items = new List<string>();
                    foreach (TypedValue tv in rb)
                    {
                        if (tv.TypeCode == (int)LispDataType.ListBegin)
                        {
                            open.Push(items);
                            items = new List<string>();
                            continue;
                        }
                        string list = tv.TypeCode == (int)LispDataType.ListEnd ? (items.Count == 0 ? "nil" : "(" + string.Join(" ", items) + ")")
                            : tv.TypeCode == (int)LispDataType.DottedPair ? "(" + string.Join(" ", items.Take(items.Count - 1)) + " . " + items.Last() + ")"
                            : null;
                        if (list == null) items.Add(Print(tv));
                        else
                        {
                            items = open.Pop();
                            items.Add(list);
                        }
                    }
                    // A single top-level item prints on its own, so a buffer that holds one list
                    // isn't wrapped twice; Text a, Nil and T print as ("a" nil T).
                    return items.Count == 1 ? items[0] : items.Count == 0 ? "nil" : "(" + string.Join(" ", items) + ")";
                default: return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }
    }
}
