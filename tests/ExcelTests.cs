/*
 * Checks TALVOTO's Excel functions through the example console, comparing printed results, the
 * first bytes of saved files and error messages. Calls within one test share the console's state:
 * the workbook set by talvoto-excel-wb-set stays the active one for sheet and range calls until it
 * is closed. The round-trip tests write, save, close and reopen a workbook and read it back, and
 * the last test runs the console as its own process to see what quitting does to a workbook left
 * open.
 */
using System;
using System.IO;
using NPOI.XSSF.UserModel;
using Xunit;

namespace Tests
{
    public class ExcelTests : Session
    {
        [Fact]
        public void XlsxRoundTrip()
        {
            // The extension matches without regard to case, and setting a new path creates the
            // file at once, as the next line checks.
            string book = Path.Combine(NewFolder(), "book.XLSX");
            Assert.Equal($"\"{book}\"", Run($"(talvoto-excel-wb-set \"{book}\")"));
            Assert.Equal("PK", File.ReadAllText(book).Substring(0, 2)); // a zip, as .xlsx is
            Assert.Equal("\"book.XLSX\"", Run("(talvoto-excel-wb-name)"));
            Assert.Equal("\"Sheet2\"", Run("(talvoto-excel-ws-add \"Sheet2\")"));
            Assert.Equal("\"Data\"", Run("(talvoto-excel-ws-add \"Data\")"));
            // Adding a name that already exists, in any case, returns that sheet's name and adds
            // nothing.
            Assert.Equal("\"Sheet2\"", Run("(talvoto-excel-ws-add \"SHEET2\")"));
            Assert.Equal("\"Sheet1\"", Run("(talvoto-excel-ws-get)"));
            Assert.Equal("\"Data\"", Run("(talvoto-excel-ws-remove \"data\")"));
            Assert.Equal("nil", Run("(talvoto-excel-ws-remove \"Data\")"));
            // Setting a sheet that doesn't exist creates it and makes it active.
            Assert.Equal("\"Extra\"", Run("(talvoto-excel-ws-set \"Extra\")"));
            Assert.Equal("\"Extra\"", Run("(talvoto-excel-ws-get)"));
            Assert.Equal("\"Sheet1\"", Run("(talvoto-excel-ws-set \"sheet1\")"));
            Assert.Equal("(\"Sheet1\" \"Sheet2\" \"Extra\")", Run("(talvoto-excel-ws-list)"));

            // A list of lists fills the range row by row, here two rows of three.
            Run("(talvoto-excel-range-set \"A1:C2\" '((1 2 3) (4 5.5 6)))");
            // Loose values fill one row, and a string starting with = is a formula: D1 divides by
            // zero and E1 adds A1 and C2, giving 7.
            Run("(talvoto-excel-range-set \"D1:E1\" \"=1/0\" \"=A1+C2\")");
            // The written values come back, with nil leaving its cell empty.
            Assert.Equal("(\"a\" nil T)", Run("(talvoto-excel-range-set \"Sheet2!A1:C1\" \"a\" nil T)"));
            Assert.Equal("T", Run("(talvoto-excel-wb-save)"));
            // Written after the save; the close doesn't keep it, since A1 still reads 1 after
            // reopening below.
            Run("(talvoto-excel-range-set \"A1\" 99)");
            Assert.Equal("T", Run("(talvoto-excel-wb-close)"));
            Assert.Equal("nil", Run("(talvoto-excel-wb-get)"));

            Run($"(talvoto-excel-wb-set \"{book}\")");
            Assert.Equal("(\"Sheet1\" \"Sheet2\" \"Extra\")", Run("(talvoto-excel-ws-list)"));
            // D1's error reads as the marker string, E1 as 7, and D2 and E2, never written, as
            // nil.
            Assert.Equal("((1 2 3 \"!TALVOTO!CELL!ERROR!\" 7) (4 5.5 6 nil nil))", Run("(talvoto-excel-range-get \"A1:E2\")"));
            // Sheet names match without regard to case, and $ marks are accepted.
            Assert.Equal("((\"a\" nil T))", Run("(talvoto-excel-range-get \"sheet2!$A$1:$C$1\")"));
        }

        [Fact]
        public void XlsFormat()
        {
            string book = Path.Combine(NewFolder(), "book.xls");
            Run($"(talvoto-excel-wb-set \"{book}\")");
            Run("(talvoto-excel-ws-add \"Sheet2\")");
            Run("(talvoto-excel-range-set \"Sheet2!B2:C2\" \"x\" \"=B2&B2\")");
            Run("(talvoto-excel-wb-save)");
            Run("(talvoto-excel-wb-close)");
            Assert.Equal(0xE011CFD0, BitConverter.ToUInt32(File.ReadAllBytes(book), 0)); // a compound file, as .xls is
            Run($"(talvoto-excel-wb-set \"{book}\")");
            // The formula survives the .xls round trip and is evaluated when read.
            Assert.Equal("((\"x\" \"xx\"))", Run("(talvoto-excel-range-get \"Sheet2!B2:C2\")"));
        }

        [Fact]
        public void DefinedNamesAreRanges()
        {
            string book = Path.Combine(NewFolder(), "named.xlsx");
            var workbook = new XSSFWorkbook();
            workbook.CreateSheet("Main");
            var row = workbook.CreateSheet("Prices").CreateRow(0);
            row.CreateCell(0).SetCellValue(1.25);
            row.CreateCell(1).SetCellValue("two");
            var name = workbook.CreateName();
            name.NameName = "PriceList";
            name.RefersToFormula = "Prices!$A$1:$B$1";
            using (var file = File.Create(book)) workbook.Write(file);

            Run($"(talvoto-excel-wb-set \"{book}\")");
            // A defined name matches without regard to case and stands for its whole range.
            Assert.Equal("((1.25 \"two\"))", Run("(talvoto-excel-range-get \"pricelist\")"));
            Run("(talvoto-excel-range-set \"PriceList\" 3 \"four\")");
            Assert.Equal("((3 \"four\"))", Run("(talvoto-excel-range-get \"Prices!A1:B1\")"));
            Assert.Equal("\nTALVOTO error: (talvoto-excel-range-get strRange): invalid range string nil", Run("(talvoto-excel-range-get \"NoSuchName\")"));
        }

        [Fact]
        public void RangeErrors()
        {
            // Closes any workbook left open, so none is active for the next call.
            Run("(talvoto-excel-wb-close)");
            Assert.Equal("\nTALVOTO error: (talvoto-excel-range-get strRange): no active workbook nil", Run("(talvoto-excel-range-get \"A1\")"));
            Run($"(talvoto-excel-wb-set \"{Path.Combine(NewFolder(), "book.xlsx")}\")");
            Assert.Equal("\nTALVOTO error: (talvoto-excel-range-get strRange): entire columns not allowed nil", Run("(talvoto-excel-range-get \"A:C\")"));
            Assert.Equal("\nTALVOTO error: (talvoto-excel-range-set strRange lstVals): entire rows not allowed nil", Run("(talvoto-excel-range-set \"1:2\" 1)"));
            Assert.Equal("\nTALVOTO error: (talvoto-excel-range-get strRange): invalid range string nil", Run("(talvoto-excel-range-get \"A1:B2:C3\")"));
            Assert.Equal("\nTALVOTO error: (talvoto-excel-range-get strRange): invalid range string nil", Run("(talvoto-excel-range-get \"Nope!A1\")"));
            Assert.Equal("\nTALVOTO error: (talvoto-excel-range-set strRange lstVals): argument lstVals invalid for provided range nil",
                Run("(talvoto-excel-range-set \"A1:B2\" '(1 2 3))"));
            Assert.Equal("\nTALVOTO error: (talvoto-excel-wb-set wbPath): invalid file extension nil", Run("(talvoto-excel-wb-set \"/tmp/book.csv\")"));
            Assert.Equal("\nTALVOTO error: (talvoto-excel-wb-set wbPath): not a full path nil", Run("(talvoto-excel-wb-set \"book.xlsx\")"));
            string folder = NewFolder(), book = Path.Combine(folder, "book.xlsx");
            // A folder with the workbook's name makes creating the file fail; the last set shows
            // that a normal path still works after that failure.
            Directory.CreateDirectory(Path.Combine(folder, "taken.xlsx")); // saving there fails
            Assert.Equal("\nTALVOTO error: (talvoto-excel-wb-set wbPath): could not retrieve or set workbook nil", Run($"(talvoto-excel-wb-set \"{folder}/taken.xlsx\")"));
            Assert.Equal($"\"{book}\"", Run($"(talvoto-excel-wb-set \"{book}\")"));
        }

        [Fact]
        public void QuittingClosesTheWorkbookWithoutSaving()
        {
            string book = Path.Combine(NewFolder(), "book.xlsx");
            // Starts the example console as its own process under mono, located through the
            // assembly that holds Example.Lisp, with input and output redirected.
            var example = new System.Diagnostics.ProcessStartInfo("mono", $"\"{new Uri(typeof(Example.Lisp).Assembly.CodeBase).LocalPath}\"")
                { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
            using (var process = System.Diagnostics.Process.Start(example)) // AutoCAD, which ends when it quits
            {
                process.StandardInput.Write($"(talvoto-excel-wb-set \"{book}\")\n(talvoto-excel-range-set \"A1\" 5)\n");
                // Closing input ends Main's loop, so the application quits with the workbook still
                // open and the 5 unsaved.
                process.StandardInput.Close();
                Assert.Contains("; error: System.ArgumentException", process.StandardOutput.ReadToEnd());
            }
            Run($"(talvoto-excel-wb-set \"{book}\")");
            // A1 reads empty, so quitting dropped the unsaved value.
            Assert.Equal("((nil))", Run("(talvoto-excel-range-get \"A1\")"));
        }
    }
}
