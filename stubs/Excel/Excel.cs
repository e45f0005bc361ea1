// A replacement for Excel's interop assembly (Microsoft.Office.Interop.Excel) with only the members TALVOTO calls.
// It works on real .xlsx (XSSF) and .xls (HSSF) files through NPOI; formulas are evaluated when a cell is read.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.SS.Util;
using NPOI.XSSF.UserModel;

namespace Microsoft.Office.Interop.Excel
{
    public enum XlFileFormat { xlWorkbookNormal = -4143, xlOpenXMLWorkbook = 51 }

    public enum XlSaveAsAccessMode { xlNoChange = 1, xlShared = 2, xlExclusive = 3 }

    public class Application
    {
        /// <summary>
        /// Visible and DisplayAlerts are only stored in this stub, unlike Excel, where they show
        /// the window and turn prompts on or off.
        /// </summary>
        public bool Visible { get; set; }
        public bool DisplayAlerts { get; set; }
        bool quit;

        // Once quit, Excel is gone: its workbooks can no longer be reached.
        public Workbooks Workbooks => quit ? throw new COMException("The RPC server is unavailable.", unchecked((int)0x800706BA)) : new Workbooks(this);
        public Workbook ActiveWorkbook { get; internal set; }
        public Sheets Worksheets => ActiveWorkbook.Worksheets;

        public Range get_Range(object Cell1) => ActiveWorkbook.Resolve((string)Cell1, null);

        public void Quit() { ActiveWorkbook = null; quit = true; }
    }

    public class ApplicationClass : Application { }

    public class Workbooks
    {
        readonly Application application;

        internal Workbooks(Application application) { this.application = application; }

        /// <summary>
        /// UpdateLinks is ignored in this stub, unlike Excel, which uses it to decide whether
        /// external links are updated.
        /// </summary>
        public Workbook Open(string Filename, object UpdateLinks)
        {
            using (FileStream file = File.OpenRead(Filename)) return Opened(WorkbookFactory.Create(file), Filename);
        }

        /// <summary>
        /// Every new workbook here is named Book1, unlike Excel, which counts Book1, Book2 and
        /// onward through its session.
        /// </summary>
        public Workbook Add()
        {
            var book = new XSSFWorkbook();
            book.CreateSheet("Sheet1");
            return Opened(book, "Book1");
        }

        Workbook Opened(IWorkbook book, string fullName) => application.ActiveWorkbook = new Workbook(application, book, fullName);
    }

    public class Workbook
    {
        readonly Application application;
        bool closed;

        internal Workbook(Application application, IWorkbook book, string fullName)
        {
            this.application = application;
            Book = book;
            FullName = fullName;
        }

        internal IWorkbook Book { get; private set; }
        public string FullName { get; private set; }
        public string Name => Path.GetFileName(FullName);
        public object ActiveSheet => new Worksheet(this, Book.GetSheetAt(Book.ActiveSheetIndex));
        public Sheets Sheets => new Sheets(this);
        public Sheets Worksheets => Sheets;
        public Names Names => new Names(this);

        public void Save()
        {
            using (FileStream file = File.Create(FullName)) Book.Write(file);
        }

        // A new format copies the sheets, with their values and formulas, into a workbook of that format.
        public void SaveAs(string Filename, XlFileFormat FileFormat, XlSaveAsAccessMode AccessMode = XlSaveAsAccessMode.xlNoChange)
        {
            // AccessMode is ignored, and a change of format carries over no defined names or cell
            // formatting, unlike Excel's SaveAs, which keeps them.
            IWorkbook target = FileFormat == XlFileFormat.xlWorkbookNormal ? new HSSFWorkbook() : (IWorkbook)new XSSFWorkbook();
            if (target.GetType() != Book.GetType())
            {
                foreach (ISheet sheet in Book)
                {
                    ISheet copy = target.CreateSheet(sheet.SheetName);
                    foreach (IRow row in sheet)
                    {
                        IRow copyRow = copy.CreateRow(row.RowNum);
                        foreach (ICell cell in row)
                        {
                            ICell to = copyRow.CreateCell(cell.ColumnIndex);
                            switch (cell.CellType)
                            {
                                case CellType.Formula: to.SetCellFormula(cell.CellFormula); break;
                                case CellType.Numeric: to.SetCellValue(cell.NumericCellValue); break;
                                case CellType.String: to.SetCellValue(cell.StringCellValue); break;
                                case CellType.Boolean: to.SetCellValue(cell.BooleanCellValue); break;
                                case CellType.Error: to.SetCellErrorValue(cell.ErrorCellValue); break;
                            }
                        }
                    }
                }
                target.SetActiveSheet(Book.ActiveSheetIndex);
                Book = target;
            }
            FullName = Filename;
            Save();
        }

        // A closed workbook can't be closed again.
        public void Close(object SaveChanges)
        {
            if (closed) throw Error();
            closed = true;
            if (Convert.ToBoolean(SaveChanges)) Save();
            if (application.ActiveWorkbook == this) application.ActiveWorkbook = null;
        }

        internal static COMException Error() => new COMException("Exception from HRESULT: 0x800A03EC", unchecked((int)0x800A03EC));

        // A1, $A$1:$C$3, A:C, 1:3, Sheet2!A1:B2, 'My sheet'!A1 or a defined name. A worksheet's range
        // must lie on that sheet; without one, an address resolves on the sheet it names, else on the active one.
        internal Range Resolve(string address, Worksheet sheet)
        {
            address = Book.GetName(address)?.RefersToFormula ?? address;
            int bang = address.LastIndexOf('!');
            ISheet target = bang < 0 ? (sheet ?? (Worksheet)ActiveSheet).Sheet : Book.GetSheet(address.Substring(0, bang).Trim('\''));
            if (target == null || sheet != null && target != sheet.Sheet) throw Error();

            Match[] ends = address.Substring(bang + 1).Split(':').Select(end => Regex.Match(end, @"^\$?([A-Za-z]{0,3})\$?([0-9]{0,7})$")).ToArray();
            bool wholeRows = ends[0].Groups[1].Value == "", wholeColumns = ends[0].Groups[2].Value == "";
            if (ends.Length > 2 || ends.Length == 1 && (wholeRows || wholeColumns) || wholeRows && wholeColumns
                || ends.Any(end => !end.Success || (end.Groups[1].Value == "") != wholeRows || (end.Groups[2].Value == "") != wholeColumns))
                throw Error();
            int Row(Match end, int whole) => wholeColumns ? whole : int.Parse(end.Groups[2].Value) - 1;
            int Column(Match end, int whole) => wholeRows ? whole : CellReference.ConvertColStringToIndex(end.Groups[1].Value);
            Match last = ends[ends.Length - 1];
            var area = new CellRangeAddress(Row(ends[0], 0), Row(last, Book.SpreadsheetVersion.LastRowIndex),
                Column(ends[0], 0), Column(last, Book.SpreadsheetVersion.LastColumnIndex));
            return new Range(new Worksheet(this, target), area);
        }
    }

    public class Names
    {
        readonly Workbook workbook;

        internal Names(Workbook workbook) { this.workbook = workbook; }

        /// <summary>
        /// Gives NPOI's name object and takes only a name, unlike Excel, whose Names.Item returns
        /// an Excel Name and also accepts a number.
        /// </summary>
        public object Item(object Index) => workbook.Book.GetName((string)Index) ?? throw Workbook.Error();
    }

    public class Sheets : IEnumerable
    {
        readonly Workbook workbook;

        internal Sheets(Workbook workbook) { this.workbook = workbook; }

        public int Count => workbook.Book.NumberOfSheets;

        // A 1-based number or a sheet's name.
        public object this[object Index] => new Worksheet(workbook,
            (Index is string name ? workbook.Book.GetSheet(name) : workbook.Book.GetSheetAt(Convert.ToInt32(Index) - 1)) ?? throw Workbook.Error());

        public IEnumerator GetEnumerator() => Enumerable.Range(1, Count).Select(i => this[i]).GetEnumerator();

        // The new sheet goes after After, else before Before, else before the active sheet; it becomes the active one.
        public object Add(object Before, object After, object Count, object Type)
        {
            // Count and Type are ignored, so exactly one worksheet is added, unlike Excel, which
            // adds Count sheets.
            IWorkbook book = workbook.Book;
            int number = book.NumberOfSheets + 1;
            while (book.GetSheet("Sheet" + number) != null) number++;
            var added = new Worksheet(workbook, book.CreateSheet("Sheet" + number));
            book.SetSheetOrder(added.Name, After is Worksheet after ? after.Index + 1 : Before is Worksheet before ? before.Index : book.ActiveSheetIndex);
            added.Activate();
            return added;
        }
    }

    public class Worksheet
    {
        readonly Workbook workbook;

        internal Worksheet(Workbook workbook, ISheet sheet)
        {
            this.workbook = workbook;
            Sheet = sheet;
        }

        internal ISheet Sheet { get; }
        internal int Index => workbook.Book.GetSheetIndex(Sheet);

        public string Name
        {
            get => Sheet.SheetName;
            set => workbook.Book.SetSheetName(Index, value);
        }

        public void Activate() => workbook.Book.SetActiveSheet(Index);
        public void Delete() => workbook.Book.RemoveSheetAt(Index);

        // Excel's parameterised property Range[Cell1], which C# can't declare.
        public RangeIndexer Range => new RangeIndexer(this);
        public Excel.Range get_Range(object Cell1) => workbook.Resolve((string)Cell1, this);
    }

    public class RangeIndexer
    {
        readonly Worksheet sheet;

        internal RangeIndexer(Worksheet sheet) { this.sheet = sheet; }

        public Range this[string Cell1] => sheet.get_Range(Cell1);
    }

    public class Range : IEnumerable
    {
        readonly Worksheet sheet;
        readonly CellRangeAddress area;
        readonly string parts;

        internal Range(Worksheet sheet, CellRangeAddress area, string parts = "Cells")
        {
            this.sheet = sheet;
            this.area = area;
            this.parts = parts;
        }

        public Range Rows => new Range(sheet, area, "Rows");
        public Range Columns => new Range(sheet, area, "Columns");
        public Range Cells => new Range(sheet, area);
        public int Count => Parts().Count();

        public IEnumerator GetEnumerator() => Parts().GetEnumerator();

        IEnumerable<Range> Parts()
        {
            IEnumerable<int> rows = Enumerable.Range(area.FirstRow, area.LastRow - area.FirstRow + 1);
            IEnumerable<int> columns = Enumerable.Range(area.FirstColumn, area.LastColumn - area.FirstColumn + 1);
            if (parts == "Rows") return rows.Select(r => Part(r, r, area.FirstColumn, area.LastColumn));
            if (parts == "Columns") return columns.Select(c => Part(area.FirstRow, area.LastRow, c, c));
            return rows.SelectMany(r => columns.Select(c => Part(r, r, c, c)));
        }

        Range Part(int firstRow, int lastRow, int firstColumn, int lastColumn) =>
            new Range(sheet, new CellRangeAddress(firstRow, lastRow, firstColumn, lastColumn));

        // The top left cell's value: null, string, double, bool or an Int32 error code (CVErr).
        public object Value2
        {
            // Read-only here, and a range of more than one cell still gives one value, unlike
            // Excel, which returns a two-dimensional array.
            get
            {
                ICell cell = sheet.Sheet.GetRow(area.FirstRow)?.GetCell(area.FirstColumn);
                CellValue value = cell == null ? null : sheet.Sheet.Workbook.GetCreationHelper().CreateFormulaEvaluator().Evaluate(cell);
                switch (value?.CellType)
                {
                    case CellType.Numeric: return value.NumberValue;
                    case CellType.String: return value.StringValue;
                    case CellType.Boolean: return value.BooleanValue;
                    case CellType.Error: return unchecked((int)0x800A07D0) + value.ErrorValue;
                    default: return null;
                }
            }
        }

        // Sets the cells from an array of the range's size; a string starting with '=' is a formula.
        public object Value
        {
            // Only an array is taken and there is no getter: a single value fails the cast, where
            // Excel writes it into every cell, and an array smaller than the range throws, where
            // Excel fills the rest with #N/A.
            set
            {
                var values = (object[,])value;
                for (int r = area.FirstRow; r <= area.LastRow; r++)
                {
                    IRow row = sheet.Sheet.GetRow(r) ?? sheet.Sheet.CreateRow(r);
                    for (int c = area.FirstColumn; c <= area.LastColumn; c++)
                    {
                        object v = values[r - area.FirstRow, c - area.FirstColumn];
                        ICell cell = row.CreateCell(c);
                        if (v is string text && text.StartsWith("=")) cell.SetCellFormula(text.Substring(1));
                        else if (v is string) cell.SetCellValue((string)v);
                        else if (v is bool b) cell.SetCellValue(b);
                        else if (v != null) cell.SetCellValue(Convert.ToDouble(v));
                    }
                }
            }
        }
    }
}
