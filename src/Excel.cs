/*
 * Lets AutoLISP code in AutoCAD drive a hidden Excel instance: open or create one workbook, manage
 * its worksheets, and read or write rectangular cell ranges. The static fields hold the session:
 * one Excel application, one current workbook, and a cached list of sheet names that every
 * sheet-changing command rebuilds. talvoto-excel-wb-set must succeed first, because most other
 * commands report "no active workbook" or return nil while XLwb is null. Range commands check the
 * range string, reject whole rows or columns, find the sheet that holds the range, then move
 * values between Excel cells and Lisp lists. When AutoCAD begins to quit, the workbook is closed
 * without saving, Excel is quit and the COM references are released.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

using XL = Microsoft.Office.Interop.Excel;

namespace TALVOTO
{
    public class Excel
    {
        /// <summary>
        /// The one Excel instance for the session. It is created on the first wb-set, reused by
        /// later calls, and set back to null by wb-close, by a failed wb-set and by the quit
        /// handler.
        /// </summary>
        static XL.Application XLapp;
        /// <summary>
        /// The current workbook. Null means no workbook is open, and most commands check it before
        /// touching Excel.
        /// </summary>
        static XL.Workbook XLwb;
        /// <summary>
        /// Sheet names in workbook order, so entry i matches Worksheets[i + 1] in Excel's 1-based
        /// collection. XL_WS_Remove depends on that match, so any command that adds or deletes a
        /// sheet must call CreateWSList afterwards.
        /// </summary>
        static List<string> WSList;
        /// <summary>
        /// The same sheet names held as a ready-built Lisp list, which talvoto-excel-ws-list
        /// returns.
        /// </summary>
        static ResultBuffer RBWorksheetList;

        [LispFunction("talvoto-excel-wb-set")]
        public static object XL_WB_Set(ResultBuffer resbuf)
        {
            // Removing the handler before adding it keeps exactly one subscription, however many
            // times wb-set is called.
            Autodesk.AutoCAD.ApplicationServices.Core.Application.BeginQuit -= AppBeginClose;
            Autodesk.AutoCAD.ApplicationServices.Core.Application.BeginQuit += AppBeginClose;

            string func = "(talvoto-excel-wb-set wbPath)";

            // A null buffer means the function was called with no arguments at all.
            if (resbuf == null)
                return Acad.PromptError($"{func}: too few arguments ");

            TypedValue[] AcadArg = resbuf.AsArray();
            if (AcadArg.Length != 1)
                return Acad.PromptError($"{func}: too many arguments ");

            if (AcadArg[0].TypeCode != (int)LispDataType.Text)
            {
                // For a nil argument Value is null, so the type name is written as "nil" instead
                // of calling GetType on it.
                string strType = AcadArg[0].TypeCode == (int)LispDataType.Nil
                    ? "nil"
                    : AcadArg[0].Value.GetType().ToString();
                return Acad.PromptError($"{func}: bad argument type: stringp {strType} ");
            }

            string wbPath = (string)AcadArg[0].Value;

            if (!Util.ValidFullPath(wbPath))
                return Acad.PromptError($"{func}: not a full path ");

            if (!Util.ValidDestination(wbPath))
                return Acad.PromptError($"{func}: invalid destination ");

            // Only these two extensions are accepted, compared without regard to case, so
            // "Book.XLSX" passes.
            var validExt = new List<string>() { @".xls", @".xlsx" };
            if (!validExt.Contains(Path.GetExtension(wbPath), StringComparer.OrdinalIgnoreCase))
            {
                return Acad.PromptError($"{func}: invalid file extension ");
            }

            // Excel is started lazily and kept for later calls, so switching workbooks does not
            // start a new Excel process.
            if (XLapp == null)
            {
                XLapp = new XL.ApplicationClass();
                if (XLapp == null)
                    return Acad.PromptError($"{func}: unable to access Excel ");
            }
            XLapp.Visible = false;
            // With alerts off, Excel does not stop on prompts such as the confirmation that
            // worksheet deletion would otherwise show.
            XLapp.DisplayAlerts = false;
            // Any workbook already open is closed without saving before the new one replaces it.
            Reset_WB();

            try
            {
                // An existing file is opened. Otherwise a blank workbook is created and saved
                // straight away under the requested path, so FullName returns that path.
                if (File.Exists(wbPath))
                {
                    XLwb = XLapp.Workbooks.Open(wbPath, true);
                }
                else
                {
                    XLwb = XLapp.Workbooks.Add();
                    // .xlsx is saved in the Open XML format. Every other accepted extension, which
                    // can only be .xls, uses the older binary format.
                    if (Path.GetExtension(wbPath).Equals(".xlsx", StringComparison.OrdinalIgnoreCase))
                        XLwb.SaveAs(wbPath, XL.XlFileFormat.xlOpenXMLWorkbook, AccessMode: XL.XlSaveAsAccessMode.xlNoChange);
                    else
                        XLwb.SaveAs(wbPath, XL.XlFileFormat.xlWorkbookNormal, AccessMode: XL.XlSaveAsAccessMode.xlNoChange);
                }
                // The sheet-name cache must be built here, because ws-add, ws-set and ws-remove
                // read WSList without checking it for null.
                CreateWSList();
                return XLwb.FullName;
            }
            catch
            {
                // On any failure Excel is quit and the field is cleared, so the next wb-set starts
                // a fresh instance.
                Reset_WB();
                XLapp.Quit();
                XLapp = null;
                return Acad.PromptError($"{func}: could not retrieve or set workbook ");
            }

        }

        [LispFunction("talvoto-excel-wb-get")]
        public static object XL_WB_Get(ResultBuffer resbuf)
        {
            string func = "(talvoto-excel-wb-get)";

            if (resbuf != null)
                return Acad.PromptError($"{func}: too many arguments ");

            // With no workbook open this returns nil instead of an error.
            if (XLwb == null)
                return null; 
            return XLwb.FullName;
        }

        [LispFunction("talvoto-excel-wb-name")]
        public static object XL_WB_Name(ResultBuffer resbuf)
        {
            string func = "(talvoto-excel-wb-name)";

            if (resbuf != null)
                return Acad.PromptError($"{func}: too many arguments ");

            if (XLwb == null)
                return null;
            // Name is the file name only, while wb-get returns FullName, which includes the
            // directory.
            return XLwb.Name;
        }

        [LispFunction("talvoto-excel-wb-save")]
        public static object XL_WB_Save(ResultBuffer resbuf)
        {
            string func = "(talvoto-excel-wb-save)";

            if (resbuf != null)
                return Acad.PromptError($"{func}: too many arguments ");

            try
            {
                // Returns T after a save, and nil when no workbook is open or Save throws. The
                // caller cannot tell those two nil cases apart.
                if (XLwb != null)
                {
                    XLwb.Save();
                    return new TypedValue((int)LispDataType.T_atom);
                }
                return null;
            }
            catch
            {
                return null;
            }
        }

        [LispFunction("talvoto-excel-wb-close")]
        public static object XL_WB_Close(ResultBuffer resbuf)
        {
            string func = "(talvoto-excel-wb-close)";

            if (resbuf != null)
                return Acad.PromptError($"{func}: too many arguments ");

            try
            {
                if (XLwb != null)
                {
                    // 0 is passed as SaveChanges, so edits made since the last save are discarded.
                    XLwb.Close(0);
                    XLwb = null;
                }
                if (XLapp != null)
                    XLapp.Quit();
                XLapp = null;
            }
            finally
            {
                // Runs even if Close or Quit throws. After a normal close XLwb is already null, so
                // this does nothing.
                Reset_WB();
            }
            // T is returned whenever no exception escapes, including when nothing was open.
            return new TypedValue((int)LispDataType.T_atom);
        }

        [LispFunction("talvoto-excel-ws-add")]
        public static object XL_WS_Add(ResultBuffer resbuf)
        {
            string func = "(talvoto-excel-ws-add wsName)";

            if (resbuf == null)
                return Acad.PromptError($"{func}: too few arguments ");

            TypedValue[] AcadArg = resbuf.AsArray();
            if (AcadArg.Length != 1)
                return Acad.PromptError($"{func}: too many arguments ");

            if (AcadArg[0].TypeCode != (int)LispDataType.Text)
            {
                string strType = AcadArg[0].TypeCode == (int)LispDataType.Nil
                    ? "nil"
                    : AcadArg[0].Value.GetType().ToString();
                return Acad.PromptError($"{func}: bad argument type: stringp {strType} ");
            }

            if (XLwb == null)
                return Acad.PromptError($"{func}: no active workbook ");

            string wsName = (string)AcadArg[0].Value;

            // A name that already exists, compared without regard to case, creates nothing. The
            // stored spelling is returned, so "sheet1" gives back "Sheet1".
            if (WSList.Contains(wsName, StringComparer.OrdinalIgnoreCase))
            {
                foreach (string ws in WSList)
                {
                    if (ws.ToUpper() == wsName.ToUpper())
                    {
                        wsName = ws;
                        break;
                    }
                }
            }
            else
            {
                // Adding a sheet makes the new sheet active, so the sheet that was active before
                // is kept here and activated again after the add.
                XL.Worksheet wsFirst = (XL.Worksheet)XLwb.ActiveSheet;
                // Application.Worksheets refers to the active workbook's sheets, which is the one
                // in XLwb.
                XL.Sheets wsAll = XLapp.Worksheets;
                XL.Worksheet wsNew;

                // Sheets counts every sheet type. Passing its last item as the After argument
                // places the new worksheet at the end.
                object lastSheet = XLwb.Sheets[XLwb.Sheets.Count];

                wsNew = (XL.Worksheet)wsAll.Add(Type.Missing, lastSheet, Type.Missing, Type.Missing);
                // Setting Name throws if Excel rejects the name, for example because it is too
                // long or contains characters Excel does not allow.
                wsNew.Name = wsName;

                wsFirst.Activate();
                CreateWSList();
            }
            return wsName;
        }

        [LispFunction("talvoto-excel-ws-get")]
        public static object XL_WS_Get(ResultBuffer resbuf)
        {
            string func = "(talvoto-excel-ws-get)";

            if (resbuf != null)
                return Acad.PromptError($"{func}: too many arguments ");

            if (XLwb == null)
                return Acad.PromptError($"{func}: no active workbook ");

            // Reports whichever sheet Excel currently has active. ws-add leaves that sheet
            // unchanged, while ws-set and ws-remove may change it.
            XL.Worksheet ws = (XL.Worksheet)XLwb.ActiveSheet;

            return ws.Name;
        }

        [LispFunction("talvoto-excel-ws-list")]
        public static ResultBuffer XL_WS_List(ResultBuffer resbuf)
        {
            string func = "(talvoto-excel-ws-list)";

            if (resbuf != null)
                return (ResultBuffer)Acad.PromptError($"{func}: too many arguments ");

            if (XLwb == null)
                return (ResultBuffer)Acad.PromptError($"{func}: no active workbook ");

            // The cache is rebuilt before returning, so sheets changed directly in Excel still
            // show up here.
            CreateWSList();
            return RBWorksheetList;
        }

        [LispFunction("talvoto-excel-ws-remove")]
        public static object XL_WS_Remove(ResultBuffer resbuf)
        {
            string func = "(talvoto-excel-ws-remove wsName)";

            if (resbuf == null)
                return Acad.PromptError($"{func}: too few arguments ");

            TypedValue[] AcadArg = resbuf.AsArray();
            if (AcadArg.Length != 1)
                return Acad.PromptError($"{func}: too many arguments ");

            if (AcadArg[0].TypeCode != (int)LispDataType.Text)
            {
                string strType = AcadArg[0].TypeCode == (int)LispDataType.Nil
                    ? "nil"
                    : AcadArg[0].Value.GetType().ToString();
                return Acad.PromptError($"{func}: bad argument type: stringp {strType} ");
            }
            
            if (XLwb == null)
                return Acad.PromptError($"{func}: no active workbook ");

            // Excel requires at least one sheet, so the last remaining sheet cannot be removed.
            if (WSList.Count == 1)
                return Acad.PromptError($"{func}: only 1 worksheet in workbook ");

            string wsName = (string)AcadArg[0].Value;
            // The search ignores case, and idx is the 0-based position that matches Excel's
            // 1-based worksheet index idx + 1.
            int idx = WSList.FindIndex(x => x.Equals(wsName, StringComparison.OrdinalIgnoreCase));

            if (idx > -1)
            {
                wsName = WSList[idx];
                bool reactivateFirstAfterDelete = false;
                // The name is compared before the delete, because the active sheet changes once it
                // is gone.
                if (((XL.Worksheet)XLwb.ActiveSheet).Name == wsName)
                    reactivateFirstAfterDelete = true;

                ((XL.Worksheet)(XLapp.ActiveWorkbook).Worksheets[idx + 1]).Delete();

                // After the active sheet is deleted, the first worksheet is activated explicitly
                // so the active sheet is a known one.
                if (reactivateFirstAfterDelete)
                    ((XL.Worksheet)(XLapp.ActiveWorkbook).Worksheets[1]).Activate();

                CreateWSList();
                return wsName;
            }
            // Returns nil when no sheet has that name. This is not reported as an error.
            return null;
        }

        [LispFunction("talvoto-excel-ws-set")]
        public static object XL_WS_Set(ResultBuffer resbuf)
        {
            string func = "(talvoto-excel-ws-set wsName)";

            if (resbuf == null)
                return Acad.PromptError($"{func}: too few arguments ");

            TypedValue[] AcadArg = resbuf.AsArray();
            if (AcadArg.Length != 1)
                return Acad.PromptError($"{func}: too many arguments ");

            if (AcadArg[0].TypeCode != (int)LispDataType.Text)
            {
                string strType = AcadArg[0].TypeCode == (int)LispDataType.Nil
                    ? "nil"
                    : AcadArg[0].Value.GetType().ToString();
                return Acad.PromptError($"{func}: bad argument type: stringp {strType} ");
            }

            if (XLwb == null)
                return Acad.PromptError($"{func}: no active workbook ");

            string wsName = (string)AcadArg[0].Value;

            // An existing sheet, matched without regard to case, is activated under its stored
            // name. Otherwise a new sheet is appended and, unlike ws-add, is left active.
            if (WSList.Contains(wsName, StringComparer.OrdinalIgnoreCase))
            {
                foreach (string ws in WSList)
                {
                    if (ws.ToUpper() == wsName.ToUpper())
                    {
                        wsName = ws;
                        break;
                    }
                }
                ((XL.Worksheet)(XLapp.ActiveWorkbook).Sheets[wsName]).Activate();
            }
            else
            {
                XL.Sheets wsAll = XLapp.Worksheets;
                XL.Worksheet wsNew;

                object lastSheet = XLwb.Sheets[XLwb.Sheets.Count];

                wsNew = (XL.Worksheet)wsAll.Add(Type.Missing, lastSheet, Type.Missing, Type.Missing);
                wsNew.Name = wsName;
                CreateWSList();
            }
            return wsName;
        }

        [LispFunction("talvoto-excel-range-get")]
        public static ResultBuffer XL_Range_Get(ResultBuffer resbuf)
        {
            string func = "(talvoto-excel-range-get strRange)";

            if (resbuf == null)
                return (ResultBuffer)Acad.PromptError($"{func}: too few arguments ");

            TypedValue[] AcadArg = resbuf.AsArray();

            if (AcadArg.Length != 1)
                return (ResultBuffer)Acad.PromptError($"{func}: too many arguments ");

            if (AcadArg[0].TypeCode != (int)LispDataType.Text)
            {
                string strType = AcadArg[0].TypeCode == (int)LispDataType.Nil
                    ? "nil"
                    : AcadArg[0].Value.GetType().ToString();
                return (ResultBuffer)Acad.PromptError($"{func}: bad argument type: stringp {strType} ");
            }

            if (XLwb == null)
                return (ResultBuffer)Acad.PromptError($"{func}: no active workbook ");

            ////////////////////////////
            /// TEST & GET RANGE

            string strFullRange = ((string)AcadArg[0].Value).ToUpper();

            // IsRangeValid asks Excel to resolve the string, so an unparseable reference or an
            // unknown name is rejected before any regex runs.
            if (!IsRangeValid(strFullRange))
                return (ResultBuffer)Acad.PromptError($"{func}: invalid range string ");

            // Matches a bare column reference such as "A:C", "$B" or "AB:$AD" standing alone or
            // after a non-word character. A name made of one to three letters alone, such as
            // "ABC", also matches and is rejected.
            string regex = @"(?:\W|^)(\$?[A-Z]{1,3}(:\$?[A-Z]{1,3})?)(?![\w$])";
            Regex r = new Regex(regex);

            XL.Worksheet ws;
            if (r.IsMatch(strFullRange))
                return (ResultBuffer)Acad.PromptError($"{func}: entire columns not allowed ");

            // Matches a bare row reference such as "5" or "$1:$3" with up to seven digits. The
            // [^\w$] prefix keeps "A1" from matching, because "1" follows a letter.
            regex = @"(?:[^\w$]|^)(\$?[0-9]{1,7}(:\$?[0-9]{1,7})?)(?!\w)";
            r = new Regex(regex);
            if (r.IsMatch(strFullRange))
                return (ResultBuffer)Acad.PromptError($"{func}: entire rows not allowed ");

            ws = (XL.Worksheet)XLwb.ActiveSheet;

            // Workbook-level names, and references that do not resolve on the active sheet, are
            // tried against each worksheet in order. The first sheet that resolves the string is
            // used.
            if (IsNamedRange(strFullRange) || !RangeExists(strFullRange, ws))
            {
                bool foundRange = false;

                foreach (XL.Worksheet ws2 in XLwb.Worksheets)
                {
                    if (RangeExists(strFullRange, ws2))
                    {
                        ws = ws2;
                        foundRange = true;
                        break;
                    }
                }

                if (!foundRange)
                    return (ResultBuffer)Acad.PromptError($"{func}: invalid range ");
            }

            XL.Range rng = ws.Range[strFullRange];

            ////////////////////////////
            /// GET RANGE VALUES

            ResultBuffer rb = new ResultBuffer();

            // The result is a list of rows, each row a list of cell values. For example, "A1:B2"
            // holding 1, "x", empty, TRUE gives ((1 "x") (nil T)).
            rb.Add(new TypedValue((int)LispDataType.ListBegin));

            // Rows come top to bottom, and each row's cells come left to right.
            foreach (XL.Range row in rng.Rows)
            {
                rb.Add(new TypedValue((int)LispDataType.ListBegin));
                foreach (XL.Range cell in row.Cells)
                {
                    // Value2 returns numbers and dates as double, text as string, logicals as bool
                    // and error cells as Int32 codes.
                    object cellValue = cell.Value2;
                    switch (cellValue)
                    {
                        case null:
                            rb.Add(new TypedValue((int)LispDataType.Nil));
                            break;
                        case string strCell:
                            rb.Add(new TypedValue((int)LispDataType.Text, strCell));
                            break;
                        case double numCell:
                            // Whole numbers become Lisp integers through their string form. For
                            // example, 42.0 prints as "42" and parses to 42. 2.5 prints as "2.5",
                            // and 3000000000.0 overflows int, so both stay doubles.
                            if (int.TryParse(numCell.ToString(), out int i))
                            {
                                rb.Add(new TypedValue((int)LispDataType.Int32, i));
                            }
                            else
                            {
                                rb.Add(new TypedValue((int)LispDataType.Double, numCell));
                            }
                            break;
                        case bool boolCell:
                            // FALSE maps to nil, so it reads back the same as an empty cell.
                            if (boolCell)
                                rb.Add(new TypedValue((int)LispDataType.T_atom));
                            else
                                rb.Add(new TypedValue((int)LispDataType.Nil));
                            break;
                        // Every error cell (#N/A, #DIV/0! and so on) becomes this one marker
                        // string, and the specific error code is not kept.
                        case int errCell:
                            rb.Add(new TypedValue((int)LispDataType.Text, "!TALVOTO!CELL!ERROR!"));
                            break;
                        default:
                            // Any other value type shows a message box naming its .NET type, which
                            // waits for the user, and then yields nil.
                            System.Windows.Forms.MessageBox.Show(cellValue.GetType().ToString());
                            rb.Add(new TypedValue((int)LispDataType.Nil));
                            break;

                    }
                }
                rb.Add(new TypedValue((int)LispDataType.ListEnd));
            }
            rb.Add(new TypedValue((int)LispDataType.ListEnd));
            return rb;
        }

        [LispFunction("talvoto-excel-range-set")]
        public static ResultBuffer XL_Range_Set(ResultBuffer resbuf)
        {
            string func = "(talvoto-excel-range-set strRange lstVals)";

            if (resbuf == null)
                return (ResultBuffer)Acad.PromptError($"{func}: too few arguments ");

            TypedValue[] AcadArg = resbuf.AsArray();

            // Everything after the range string is taken as the values. A quoted list arrives
            // flattened, with ListBegin and ListEnd markers around it.
            if (AcadArg.Length < 2)
                return (ResultBuffer)Acad.PromptError($"{func}: too few arguments ");

            if (AcadArg[0].TypeCode != (int)LispDataType.Text)
            {
                string strType = AcadArg[0].TypeCode == (int)LispDataType.Nil
                    ? "nil"
                    : AcadArg[0].Value.GetType().ToString();
                return (ResultBuffer)Acad.PromptError($"{func}: bad argument type: stringp {strType} ");
            }

            if (XLwb == null)
                return (ResultBuffer)Acad.PromptError($"{func}: no active workbook ");

            ////////////////////////////
            /// TEST & GET RANGE

            string strFullRange = ((string)AcadArg[0].Value).ToUpper();

            if (!IsRangeValid(strFullRange))
                return (ResultBuffer)Acad.PromptError($"{func}: invalid range string ");

            string regex = @"(?:\W|^)(\$?[A-Z]{1,3}(:\$?[A-Z]{1,3})?)(?![\w$])";
            Regex r = new Regex(regex);

            XL.Worksheet ws;
            if (r.IsMatch(strFullRange))
                return (ResultBuffer)Acad.PromptError($"{func}: entire columns not allowed ");

            regex = @"(?:[^\w$]|^)(\$?[0-9]{1,7}(:\$?[0-9]{1,7})?)(?!\w)";
            r = new Regex(regex);
            if (r.IsMatch(strFullRange))
                return (ResultBuffer)Acad.PromptError($"{func}: entire rows not allowed ");

            ws = (XL.Worksheet)XLwb.ActiveSheet;

            // Finds the target sheet the same way talvoto-excel-range-get does.
            if (IsNamedRange(strFullRange) || !RangeExists(strFullRange, ws))
            {
                bool foundRange = false;

                foreach (XL.Worksheet ws2 in XLwb.Worksheets)
                {
                    if (RangeExists(strFullRange, ws2))
                    {
                        ws = ws2;
                        foundRange = true;
                        break;
                    }
                }

                if (!foundRange)
                    return (ResultBuffer)Acad.PromptError($"{func}: invalid range ");
            }

            XL.Range rng = ws.Range[strFullRange];

            ////////////////////////////
            /// SET

            int rows = rng.Rows.Count;
            int cols = rng.Columns.Count;

            // The range's row and column counts decide the array shape, and the value count must
            // match their product exactly.
            object[,] rngValues = TryValidArray(rows, cols, AcadArg.Skip(1).ToArray());

            if (rngValues == null)
                return (ResultBuffer)Acad.PromptError($"{func}: argument lstVals invalid for provided range ");

            // All cells are written in one assignment of a 2-D array whose shape matches the
            // range.
            rng.Value = rngValues;

            // The values are returned as they were passed in, not in the converted or flattened
            // form.
            ResultBuffer rbReturn = new ResultBuffer(AcadArg.Skip(1).ToArray());

            return rbReturn;
        }

        /// <summary>
        /// Flattens the Lisp value stream into a rows-by-cols array filled row by row. It returns
        /// null when the count of usable values differs from rows * cols.
        /// </summary>
        private static object[,] TryValidArray(int rows, int cols, TypedValue[] inArray)
        {
            object[,] result = new object[rows, cols];

            // These codes are structure markers or values with no cell form, and they are dropped.
            // Points are expanded before this filter runs, so their coordinates survive.
            int[] badVals = new int[] { (int)LispDataType.None, (int)LispDataType.Point2d, (int)LispDataType.Angle,
                (int)LispDataType.ObjectId, (int)LispDataType.SelectionSet, (int)LispDataType.Orientation, (int)LispDataType.Point3d,
                (int)LispDataType.Void, (int)LispDataType.ListBegin, (int)LispDataType.ListEnd, (int)LispDataType.DottedPair };

            List<TypedValue> lst = new List<TypedValue>();
            foreach (TypedValue tv in inArray)
            {
                switch (tv.TypeCode)
                {
                    // A 3D point spreads over three cells (X, Y, Z) and a 2D point over two. For
                    // example, '((0 0 0)) fits a 1x3 range.
                    case (int)LispDataType.Point3d:
                        var p3d = (Point3d)tv.Value;
                        lst.Add(new TypedValue((int)LispDataType.Double, p3d.X));
                        lst.Add(new TypedValue((int)LispDataType.Double, p3d.Y));
                        lst.Add(new TypedValue((int)LispDataType.Double, p3d.Z));
                        break;
                    case (int)LispDataType.Point2d:
                        var p2d = (Point2d)tv.Value;
                        lst.Add(new TypedValue((int)LispDataType.Double, p2d.X));
                        lst.Add(new TypedValue((int)LispDataType.Double, p2d.Y));
                        break;
                    default:
                        lst.Add(tv);
                        break;
                }
            }
            // Removing the list markers flattens nesting. For example, '((1 2) (3 4)) for "A1:B2"
            // leaves 1 2 3 4, which fill [0,0]=1, [0,1]=2, [1,0]=3 and [1,1]=4.
            lst.RemoveAll(x => badVals.Contains(x.TypeCode));


            if (lst.Count() == (cols * rows))
            {
                int r = 0;
                int c = 0;
                foreach (TypedValue tv in lst)
                {
                    switch (tv.TypeCode)
                    {
                        case (int)LispDataType.Double:
                        case (int)LispDataType.Int16:
                        case (int)LispDataType.Text:
                        case (int)LispDataType.Int32:
                            result[r, c] = tv.Value;
                            break;
                        // nil clears the cell.
                        case (int)LispDataType.Nil:
                            result[r, c] = null;
                            break;
                        case (int)LispDataType.T_atom:
                            // T is written as the formula "=TRUE", so Excel shows a logical TRUE.
                            result[r, c] = "=TRUE";
                            break;
                        // Any other kept type leaves its slot null, which clears that cell, but it
                        // still moves the position on.
                        default:
                            break;
                    }

                    // The column wraps at cols and the row moves on. For example, with cols 2,
                    // positions run [0,0], [0,1], [1,0], [1,1].
                    c++;
                    if (c >= cols)
                    {
                        c = 0;
                        r++;
                    }
                }

                return result;
            }

            return null;
        }

        /// <summary>
        /// Names.Item throws for a name the workbook does not define, so any exception means the
        /// string is not a workbook name.
        /// </summary>
        private static bool IsNamedRange(string rangeName)
        {
            try
            {
                XLwb.Names.Item(rangeName);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Uses the same pattern: a reference this sheet cannot resolve makes get_Range throw, and
        /// that is reported as false.
        /// </summary>
        private static bool RangeExists(string name, XL.Worksheet ws)
        {
            try
            {
                ws.get_Range(name);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Resolves the string through the application, which works against whatever sheet Excel
        /// has active. Any exception counts as invalid.
        /// </summary>
        private static bool IsRangeValid(string strRange)
        {
            try
            {
                XLapp.get_Range(strRange);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Closes the current workbook without saving and drops the sheet caches. With no workbook
        /// open, it does nothing, and the caches are left as they are.
        /// </summary>
        private static void Reset_WB()
        {
            if (XLwb != null)
            {
                WSList = null;
                RBWorksheetList = null;
                XLwb.Close(0);
                XLwb = null;
            }
        }

        private static void CreateWSList()
        {
            // Rebuilt from scratch so that the order and the count match Excel's Worksheets
            // collection exactly.
            WSList = new List<string>();
            foreach (XL.Worksheet ws in XLwb.Worksheets)
            {
                WSList.Add(ws.Name);
            }
            Worksheets2ResultBuffer();
        }

        private static void Worksheets2ResultBuffer()
        {
            // Produces a single Lisp list of names, such as ("Sheet1" "Data"). It always rebuilds
            // from WSList, which CreateWSList fills first.
            RBWorksheetList = new ResultBuffer();
            RBWorksheetList.Add(new TypedValue((int)LispDataType.ListBegin));
            foreach (string ws in WSList)
            {
                RBWorksheetList.Add(new TypedValue((int)LispDataType.Text, ws));
            }
            RBWorksheetList.Add(new TypedValue((int)LispDataType.ListEnd));
        }

        /// <summary>
        /// Runs when AutoCAD begins to quit. Unsaved workbook changes are discarded, and the COM
        /// references are released so the hidden Excel process can end.
        /// </summary>
        private static void AppBeginClose(object oSender, BeginQuitEventArgs appBeginQuitEventArgs)
        {
            try
            {
                if (XLwb != null)
                    XLwb.Close(0);
                if (XLapp != null)
                    XLapp.Quit();
            }
            finally
            {
                // Releasing in finally runs even if Close or Quit throws, and the fields are
                // cleared afterwards so nothing uses the released objects.
                if (XLwb != null)
                    Marshal.ReleaseComObject(XLwb);
                if (XLapp != null)
                    Marshal.ReleaseComObject(XLapp);
                XLwb = null;
                XLapp = null;
            }
        }
    }
}
