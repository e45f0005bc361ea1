/*
 * Turns JSON or XML text passed from AutoLISP into nested AutoLISP lists built in a ResultBuffer.
 * Both entry points check for exactly one string argument and reduce their input to JSON text.
 * They try that text first as an array of objects and otherwise as a single object. AddDictionary
 * and AddValue then call each other recursively to emit ListBegin/ListEnd markers: object members
 * become (key . value) pairs and arrays become plain lists. Validation and parse failures are
 * returned through Acad.PromptError.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using System.Xml;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Newtonsoft.Json;

namespace TALVOTO
{
    public class Parse
    {
        [LispFunction("talvoto-parse-json2lisp")]
        public static object Json2Lisp(ResultBuffer resbuf) // JSON to AutoLISP list
        {
            string errfmt = "(talvoto-parse-json2lisp json)";
            // A null buffer is treated as a call with no arguments at all.
            if (resbuf == null) return Acad.PromptError(errfmt + ": too few arguments ");
            TypedValue[] vals = resbuf.AsArray();
            if (vals.Length != 1) return Acad.PromptError(errfmt + ": too many arguments ");
            if (vals[0].TypeCode != (int)LispDataType.Text)
            {
                // A nil argument carries no value, so the text nil is shown in its place in the
                // message.
                object argValue = (vals[0].TypeCode == (short)LispDataType.Nil) ? "nil" : vals[0].Value;
                return Acad.PromptError(errfmt + $": bad argument type: stringp {argValue} ");
            }
            string json = (string)vals[0].Value;
            try
            {
                Dictionary<string, object> jsDictionary = new Dictionary<string, object>();
                // A top-level JSON array parses straight into a list of objects; when that yields
                // no items, the same text is parsed again as one object.
                var jsObjects = new JavaScriptSerializer().Deserialize<List<Dictionary<string, object>>>(json);
                if (jsObjects.Count == 0) { jsDictionary = new JavaScriptSerializer().DeserializeObject(json) as Dictionary<string, object>; }
                ResultBuffer result = new ResultBuffer();
                // Array input gives a list of lists, one per object, e.g. [{"a":1},{"a":2}]
                // becomes ((("a" . 1)) (("a" . 2))).
                if (jsObjects.Count != 0)
                {
                    result.Add(new TypedValue((int)LispDataType.ListBegin));
                    foreach (var jsObject in jsObjects)
                    {
                        result.Add(new TypedValue((int)LispDataType.ListBegin));
                        AddDictionary(result, jsObject);
                        result.Add(new TypedValue((int)LispDataType.ListEnd));
                    }
                    result.Add(new TypedValue((int)LispDataType.ListEnd));
                }
                else if (jsDictionary.Count != 0)
                {
                    result.Add(new TypedValue((int)LispDataType.ListBegin));
                    AddDictionary(result, jsDictionary);
                    result.Add(new TypedValue((int)LispDataType.ListEnd));
                }
                else { return Acad.PromptError(errfmt + ": no JSON objects found "); }
                return result;
            }
            catch (System.Exception ex) { return Acad.PromptError(errfmt + ": " + ex.Message + " "); }
        }

        [LispFunction("talvoto-parse-xml2lisp")]
        public static object Xml2Lisp(ResultBuffer resbuf) // XML to AutoLISP list
        {
            string errfmt = "(talvoto-parse-xml2lisp xml)";
            if (resbuf == null)
            {
                return Acad.PromptError(errfmt + ": too few arguments ");
            }
            TypedValue[] vals = resbuf.AsArray();
            if (vals.Length != 1)
            {
                return Acad.PromptError(errfmt + ": too many arguments ");
            }
            if (vals[0].TypeCode != (int)LispDataType.Text)
            {
                object argValue = (vals[0].TypeCode == (short)LispDataType.Nil) ? "nil" : vals[0].Value;
                return Acad.PromptError(errfmt + $": bad argument type: stringp {argValue} ");
            }
            string strXml = (string)vals[0].Value;
            try
            {
                var doc = new XmlDocument();
                // A null resolver keeps LoadXml from fetching external DTDs or entities that the
                // text refers to.
                doc.XmlResolver = null;
                doc.LoadXml(strXml);
                // Newtonsoft's XML-to-JSON mapping makes the root element the single top-level
                // key, puts attributes under names starting with @ and mixed text under #text; the
                // result then takes the same JSON path as Json2Lisp.
                strXml = JsonConvert.SerializeXmlNode(doc);
                Dictionary<string, object> jsDictionary = new Dictionary<string, object>();
                var jsObjects = new JavaScriptSerializer().Deserialize<List<Dictionary<string, object>>>(strXml);
                if (jsObjects.Count == 0) { jsDictionary = new JavaScriptSerializer().DeserializeObject(strXml) as Dictionary<string, object>; }
                ResultBuffer result = new ResultBuffer();
                if (jsObjects.Count != 0)
                {
                    result.Add(new TypedValue((int)LispDataType.ListBegin));
                    foreach (var jsObject in jsObjects)
                    {
                        result.Add(new TypedValue((int)LispDataType.ListBegin));
                        AddDictionary(result, jsObject);
                        result.Add(new TypedValue((int)LispDataType.ListEnd));
                    }
                    result.Add(new TypedValue((int)LispDataType.ListEnd));
                }
                else if (jsDictionary.Count != 0)
                {
                    result.Add(new TypedValue((int)LispDataType.ListBegin));
                    AddDictionary(result, jsDictionary);
                    result.Add(new TypedValue((int)LispDataType.ListEnd));
                }
                else { return Acad.PromptError(errfmt + ": no JSON objects found "); }
                return result;
            }
            catch (System.Exception ex) { return Acad.PromptError(errfmt + ": " + ex.Message + " "); }
        }

        /// <summary>
        /// Writes one sublist per member, each opened with ListBegin and the key. Atoms are closed
        /// with a DottedPair marker, giving (key . value). Null, false, nested objects, arrays and
        /// unknown types are closed with ListEnd, so any items follow the key inside a normal list.
        /// Example: {"p":{"q":2},"r":[1,null]} yields ("p" ("q" . 2)) and ("r" 1 nil) inside the
        /// caller's outer list.
        /// </summary>
        static void AddDictionary(ResultBuffer result, Dictionary<string, object> dict)
        {
            foreach (var kvp in dict)
            {
                result.Add(new TypedValue((int)LispDataType.ListBegin));
                result.Add(new TypedValue((int)LispDataType.Text, kvp.Key));
                switch (kvp.Value)
                {
                    // Null gives (key) alone, which in LISP reads as a key whose value is nil;
                    // false and unknown types below do the same.
                    case null:
                        result.Add(new TypedValue((int)LispDataType.ListEnd));
                        break;
                    case string str:
                        result.Add(new TypedValue((int)LispDataType.Text, str));
                        result.Add(new TypedValue((int)LispDataType.DottedPair));
                        break;
                    case int num:
                        result.Add(new TypedValue((int)LispDataType.Int32, num));
                        result.Add(new TypedValue((int)LispDataType.DottedPair));
                        break;
                    // A long cannot go into the Int32 TypedValue, so its decimal digits are passed
                    // as a string, e.g. 5000000000 becomes "5000000000".
                    case long num:
                        result.Add(new TypedValue((int)LispDataType.Text, num.ToString()));
                        result.Add(new TypedValue((int)LispDataType.DottedPair));
                        break;
                    // Non-integer numbers are converted to double and can lose digits beyond
                    // double precision.
                    case decimal num:
                        result.Add(new TypedValue((int)LispDataType.Double, (double)num));
                        result.Add(new TypedValue((int)LispDataType.DottedPair));
                        break;
                    case bool b:
                        if (b == false) { result.Add(new TypedValue((int)LispDataType.ListEnd)); break; } // false
                        // True becomes (key . T).
                        if (b == true) { result.Add(new TypedValue((int)LispDataType.T_atom)); result.Add(new TypedValue((int)LispDataType.DottedPair)); break; } // true
                        break;
                    case Dictionary<string, object> dict0:
                        AddDictionary(result, dict0);
                        result.Add(new TypedValue((int)LispDataType.ListEnd));
                        break;
                    // Array items are written straight after the key, so "k":[1,2] gives ("k" 1
                    // 2); an empty array gives ("k"), the same as null.
                    case System.Collections.IList objs: // object[], or ArrayList under Mono
                        foreach (var obj in objs) AddValue(result, obj);
                        result.Add(new TypedValue((int)LispDataType.ListEnd));
                        break;
                    default:
                        result.Add(new TypedValue((int)LispDataType.ListEnd));
                        break;
                }
            }
        }

        /// <summary>
        /// Writes one array item as a bare element with no key: scalars as single atoms, null and
        /// false as nil, true as T, and objects and nested arrays wrapped in their own
        /// ListBegin/ListEnd. A type matched by no case adds nothing, so such an item does not
        /// appear in the list.
        /// </summary>
        static void AddValue(ResultBuffer result, object obj)
        {

            switch (obj)
            {
                case null:
                    result.Add(new TypedValue((int)LispDataType.Nil)); // []
                    break;
                case string str:
                    result.Add(new TypedValue((int)LispDataType.Text, str)); // ""
                    break;
                case int num:
                    result.Add(new TypedValue((int)LispDataType.Int32, num)); // 0
                    break;
                case long num:
                    result.Add(new TypedValue((int)LispDataType.Text, num.ToString())); // 0L
                    break;
                case decimal num:
                    result.Add(new TypedValue((int)LispDataType.Double, (double)num)); // 0.0
                    break;
                case bool b:
                    if (b == false) { result.Add(new TypedValue((int)LispDataType.Nil)); break; } // false
                    if (b == true) { result.Add(new TypedValue((int)LispDataType.T_atom)); break; } // true
                    break;
                // An object inside an array becomes a list of its pairs, e.g. "k":[{"a":1}] gives
                // ("k" (("a" . 1))).
                case Dictionary<string, object> dict:
                    result.Add(new TypedValue((int)LispDataType.ListBegin));
                    AddDictionary(result, dict);
                    result.Add(new TypedValue((int)LispDataType.ListEnd));
                    break;
                // Nested arrays keep their own brackets, e.g. "k":[[1,2],3] gives ("k" (1 2) 3).
                case System.Collections.IList objs: // object[], or ArrayList under Mono
                    result.Add(new TypedValue((int)LispDataType.ListBegin));
                    foreach (var item in objs) AddValue(result, item);
                    result.Add(new TypedValue((int)LispDataType.ListEnd));
                    break;
                default:
                    break;
            }
        }
    }
}
