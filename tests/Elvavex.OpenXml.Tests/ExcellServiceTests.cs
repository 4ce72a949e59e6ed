/*
 * These xUnit tests check ExcellService by round-tripping through a real file. Values are written,
 * saved, reopened, and read back with GetValue or the QuickAction indexer. Each test gets its own
 * temporary folder, created when the class is constructed and deleted recursively in Dispose.
 * WriteForeignWorkbook builds a file directly with the OpenXml SDK, so reading is also tested on
 * input the service did not write. CellAt and FormatOf are shared lookups: one fetches a cell
 * through the indexer, the other resolves the CellFormat that cell's StyleIndex points to.
 */
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Elvavex.OpenXml.Models;
using Elvavex.OpenXml.Services;
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Elvavex.OpenXml.Tests
{
    public class ExcellServiceTests : IDisposable
    {
        readonly ExcellService service = new ExcellService();
        /// <summary>
        /// A new Guid folder per instance keeps parallel or repeated tests from sharing book.xlsx.
        /// </summary>
        readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        string Path1 => Path.Combine(folder, "book.xlsx");

        public void Dispose() => Directory.Delete(folder, true);

        /// <summary>
        /// Writes a workbook as another spreadsheet program saves it: shared strings, one of them
        /// in runs, a formula with its stored value, a date as a serial number, no styles part, and
        /// a first worksheet part that belongs to the second sheet.
        /// </summary>
        void WriteForeignWorkbook()
        {
            using (SpreadsheetDocument document = SpreadsheetDocument.Create(Path1, DocumentFormat.OpenXml.SpreadsheetDocumentType.Workbook))
            {
                WorkbookPart workbookPart = document.AddWorkbookPart();
                workbookPart.Workbook = new Workbook();
                // Item 1 is split over two runs, so reading it must join their text into "Pear".
                workbookPart.AddNewPart<SharedStringTablePart>().SharedStringTable = new SharedStringTable(
                    new SharedStringItem(new Text("Name")),
                    new SharedStringItem(new Run(new Text("Pe")), new Run(new Text("ar"))));
                // The notes part is added before the prices part, so sheet lookup has to follow
                // each Sheet's Id rather than part order.
                WorksheetPart notesPart = workbookPart.AddNewPart<WorksheetPart>();
                notesPart.Worksheet = new Worksheet(new SheetData());
                WorksheetPart worksheetPart = workbookPart.AddNewPart<WorksheetPart>();
                // F1 stores both the formula B1*2 and its cached result 84, which is 42 times 2.
                // GetValueReadsForeignWorkbook expects B3's serial 45000 to read back as 15 March
                // 2023.
                worksheetPart.Worksheet = new Worksheet(new SheetData(
                    new Row(SharedString("A1", 0), new Cell(new CellValue("42")) { CellReference = "B1" }, new Cell(new CellFormula("B1*2"), new CellValue("84")) { CellReference = "F1" }) { RowIndex = 1 },
                    new Row(SharedString("A2", 1), new Cell(new CellValue("3.5")) { CellReference = "B2" }) { RowIndex = 2 },
                    new Row(new Cell(new CellValue("1")) { CellReference = "A3", DataType = CellValues.Boolean }, new Cell(new CellValue("45000")) { CellReference = "B3" }) { RowIndex = 3 }));
                // "prices" is listed first with SheetId 1, yet its relationship Id points to the
                // second worksheet part added.
                workbookPart.Workbook.AppendChild(new Sheets(
                    new Sheet() { Id = workbookPart.GetIdOfPart(worksheetPart), SheetId = 1, Name = "prices" },
                    new Sheet() { Id = workbookPart.GetIdOfPart(notesPart), SheetId = 2, Name = "notes" }));
            }
        }

        /// <summary>
        /// The cell value is a zero-based index into the shared string table, not the text itself.
        /// </summary>
        static Cell SharedString(string reference, int id) => new Cell(new CellValue(id.ToString())) { CellReference = reference, DataType = CellValues.SharedString };

        Cell CellAt(ExcellObject obj, string index)
        {
            Cell cell = null;
            // The lambda assigns the captured local, which is why the result can be returned after
            // QuickAction finishes.
            service.QuickAction(obj, p => cell = p[index].Cell);
            return cell;
        }

        /// <summary>
        /// StyleIndex is used as a position in CellFormats, so the cell must carry a StyleIndex or
        /// reading Value fails.
        /// </summary>
        static CellFormat FormatOf(ExcellObject obj, Cell cell) => obj.StyleSheet.Stylesheet.CellFormats.Elements<CellFormat>().ElementAt((int)cell.StyleIndex.Value);

        [Fact]
        public void CreateSavesNamedSheetWithValues()
        {
            ExcellObject obj = service.Create(Path1, "Data");
            service.SetValue(obj, "A", 1, "hello");
            service.Save(obj);

            obj = service.Open(Path1);
            // Opening without a sheet name selects the first sheet, which here is the one Create
            // named.
            Assert.Equal("Data", obj.SelectedSheet.Name.Value);
            Assert.Equal("hello", service.GetValue<string>(obj, "A", 1));
            service.Close(obj);
        }

        [Fact]
        public void OpenWithOrWithoutSheetNameTakesStyledWrites()
        {
            WriteForeignWorkbook();
            ExcellObject obj = service.Open(Path1);
            service.SetValue(obj, "B", 4, 13);
            uint font = service.FontStyle(obj, "Arial", 12, true);
            // A4 holds no value, yet the indexer still yields a cell that can take a style.
            service.SetCellStyle(obj, CellAt(obj, "A4"), fontId: font);
            service.Save(obj, false);
            service.Close(obj);

            // The name matches the Sheet element's Name, which leads to the second-added worksheet
            // part.
            obj = service.Open(Path1, "prices");
            Assert.Equal(13, service.GetValue<int>(obj, "B", 4));
            service.SetValue(obj, "C", 4, 1.5m);
            service.Save(obj);

            obj = service.Open(Path1);
            Assert.Equal(1.5m, service.GetValue<decimal>(obj, "C", 4));
            // The font id stays valid for the reopened file's A4 across two saves.
            Assert.Equal(font, FormatOf(obj, CellAt(obj, "A4")).FontId.Value);
            service.Close(obj);
        }

        [Fact]
        public void CreateSheetWritesToSelectedSheetOnly()
        {
            ExcellObject obj = service.Create(Path1, "One");
            // With false the selection stays on "One", so the A2 write lands there; the true below
            // switches to "Three".
            Sheet two = service.CreateSheet(obj, "Two", false);
            service.SetValue(obj, "A", 2, "still one");
            Sheet three = service.CreateSheet(obj, "Three", true);
            service.SetValue(obj, "A", 3, "three");
            service.SelectSheet(obj, "Two");
            service.SetValue(obj, "A", 4, "two");
            service.Save(obj);

            obj = service.Open(Path1, "One");
            Assert.Equal("still one", service.GetValue<string>(obj, "A", 2));
            // A3 was written after "Three" was selected, so "One" has no such cell and the string
            // read gives null.
            Assert.Null(service.GetValue<string>(obj, "A", 3));
            service.SelectSheet(obj, "Three");
            Assert.Equal("three", service.GetValue<string>(obj, "A", 3));
            service.SelectSheet(obj, "Two");
            Assert.Equal("two", service.GetValue<string>(obj, "A", 4));
            // SheetIds continue from the first sheet's 1, giving 2 and 3 in creation order.
            Assert.Equal(new uint[] { 2, 3 }, new[] { two.SheetId.Value, three.SheetId.Value });
            service.Close(obj);
        }

        [Fact]
        public void SetValueWritesTypedValuesWithDefaultFormats()
        {
            DateTime date = new DateTime(2023, 3, 15);
            ExcellObject obj = service.Create(Path1, "Data");
            service.SetValue(obj, "A", 1, "text");
            service.SetValue(obj, "B", 1, 42);
            service.SetValue(obj, "C", 1, 2.5m);
            service.SetValue(obj, "D", 1, true);
            service.SetValue(obj, "E", 1, date);
            service.Save(obj);

            obj = service.Open(Path1);
            Assert.Equal("text", service.GetValue<string>(obj, "A", 1));
            Assert.Equal(42, service.GetValue<int>(obj, "B", 1));
            Assert.Equal(2.5m, service.GetValue<decimal>(obj, "C", 1));
            Assert.True(service.GetValue<bool>(obj, "D", 1));
            Assert.Equal(date, service.GetValue<DateTime>(obj, "E", 1));
            // Expected built-in number formats are 1 for the integer, 4 for the decimal and 14 for
            // the date.
            Assert.Equal(new uint[] { 1, 4, 14 }, new[] { "B1", "C1", "E1" }.Select(it => FormatOf(obj, CellAt(obj, it)).NumberFormatId.Value));
            service.Close(obj);
        }

        [Fact]
        public void GetValueReadsForeignWorkbook()
        {
            WriteForeignWorkbook();
            ExcellObject obj = service.Open(Path1);
            Assert.Equal("Name", service.GetValue<string>(obj, "A", 1));
            Assert.Equal("Pear", service.GetValue<string>(obj, "A", 2));
            Assert.Equal("Pear", ExcellService.GetSharedStringItemById(obj, 1).InnerText);
            // The same stored "42" converts to long and the stored "3.5" to double.
            Assert.Equal(42L, service.GetValue<long>(obj, "B", 1));
            Assert.Equal(3.5, service.GetValue<double>(obj, "B", 2));
            Assert.True(service.GetValue<bool>(obj, "A", 3));
            Assert.Equal(new DateTime(2023, 3, 15), service.GetValue<DateTime>(obj, "B", 3));
            // The formula cell reads as its cached value "84", never as the formula text.
            Assert.Equal("84", service.GetValue<string>(obj, "F", 1));
            Assert.Equal(84, service.GetValue<int>(obj, "F", 1));
            service.Close(obj);
        }

        [Fact]
        public void SetFormatGivesEachCellACustomFormatFrom164()
        {
            ExcellObject obj = service.Create(Path1, "Data");
            service.SetValue(obj, "A", 1, 2.5m);
            service.SetValue(obj, "B", 1, 7);
            uint styled = service.CellStyle(obj, formatId: 1);
            Cell a1 = CellAt(obj, "A1"), b1 = CellAt(obj, "B1"), d1 = CellAt(obj, "D1");
            // Custom number formats start at id 164. "0.000" gets 164, and both "0.0%" calls share
            // 165, so a repeated format code adds no new entry.
            service.SetFormat(obj, a1, "0.000");
            service.SetFormat(obj, b1, "0.0%");
            service.SetFormat(obj, d1, "0.0%");

            Assert.Equal(new uint[] { 164, 165 }, obj.StyleSheet.Stylesheet.NumberingFormats.Elements<NumberingFormat>().Select(it => it.NumberFormatId.Value));
            Assert.Equal(new uint[] { 164, 165, 165 }, new[] { a1, b1, d1 }.Select(it => FormatOf(obj, it).NumberFormatId.Value));
            // Index 0 and the CellStyle result must stay free of a number format after SetFormat
            // restyles A1, B1 and D1.
            Assert.All(new[] { 0, (int)styled }, it => Assert.Null(obj.StyleSheet.Stylesheet.CellFormats.Elements<CellFormat>().ElementAt(it).NumberFormatId));
            service.Close(obj);
        }

        [Fact]
        public void CellStyleBuildsFormatFromEveryArgumentOnce()
        {
            ExcellObject obj = service.Create(Path1, "Data");
            uint font = service.FontStyle(obj, "Arial", 11, true);
            // The same font arguments return the same id, while changing only bold returns a
            // different one.
            Assert.Equal(font, service.FontStyle(obj, "Arial", 11, true));
            Assert.NotEqual(font, service.FontStyle(obj, "Arial", 11, false));

            Cell a1 = CellAt(obj, "A1");
            service.SetCellStyle(obj, a1, fontId: font, numberFormatId: 14);
            CellFormat format = FormatOf(obj, a1);
            Assert.Equal(font, format.FontId.Value);
            Assert.Equal(14u, format.NumberFormatId.Value);
            // Asking for the same font and number format again returns the index A1 already uses
            // instead of a new entry.
            Assert.Equal(a1.StyleIndex.Value, service.CellStyle(obj, fontId: font, numberFormatId: 14));
            service.Close(obj);
        }

        [Fact]
        public void QuickActionWorksOnAddressedCells()
        {
            ExcellObject obj = service.Create(Path1, "Data");
            // Name and size may be null, so only boldness is set.
            uint bold = service.FontStyle(obj, null, null, true);
            service.QuickAction(obj, p =>
            {
                p["B7"].Value = "seven";
                // The indexer accepts a reference such as "B7" or a column and row pair; both
                // address the same cell.
                p["C", 7].SetValue(21);
                p["D7"].Formula = "C7*2";
                p["B7"].SetStyle(fontId: bold);
            });
            service.Save(obj);

            obj = service.Open(Path1);
            service.QuickAction(obj, p =>
            {
                Assert.Equal("seven", p["B", 7].Value);
                Assert.Equal(21, p["C7"].GetValue<int>());
                Assert.Equal("C7*2", p["D7"].Formula);
                Assert.Equal(bold, FormatOf(obj, p["B7"].Cell).FontId.Value);
            });
            // ParseIndex splits "AB12" into column "AB" and row 12. An index with no letters
            // throws an exception carrying that message.
            Assert.Equal(System.Tuple.Create("AB", 12u), service.ParseIndex("AB12"));
            Assert.Equal("Index '11' is not valid", Assert.Throws<Exception>(() => service.ParseIndex("11")).Message);
            service.Close(obj);
        }

        [Fact]
        public void GetSheetDataReturnsSelectedOrGivenSheet()
        {
            ExcellObject obj = service.Create(Path1, "One");
            service.SetValue(obj, "A", 1, "one");
            service.CreateSheet(obj, "Two", true);
            service.SetValue(obj, "A", 5, "two");

            // Without an argument GetSheetData gives the selected sheet "Two", whose only row is
            // 5.
            Assert.Equal(5u, obj.GetSheetData().Elements<Row>().Single().RowIndex.Value);
            Assert.Equal(1u, obj.GetSheetData(obj.Sheets.Elements<Sheet>().First()).Elements<Row>().Single().RowIndex.Value);
            service.Close(obj);
        }

        [Fact]
        public void NewRowsAndCellsKeepTheirOrder()
        {
            ExcellObject obj = service.Create(Path1, "Data");
            // The writes go in the order AA, D, B, C. The expected order B, C, D, AA is column
            // order, where AA follows D even though it sorts first as text.
            foreach (string column in new[] { "AA", "D", "B", "C" }) service.SetValue(obj, column, 7, column);
            service.SetValue(obj, "A", 3, "three");

            Assert.Equal(new uint[] { 3, 7 }, obj.GetSheetData().Elements<Row>().Select(it => it.RowIndex.Value));
            Assert.Equal(new[] { "B7", "C7", "D7", "AA7" }, obj.GetSheetData().Elements<Row>().Last().Elements<Cell>().Select(it => it.CellReference.Value));
            service.Close(obj);
        }

        [Fact]
        public void MissingOrClearedCellGivesFallback()
        {
            ExcellObject obj = service.Create(Path1, "Data");
            service.SetValue(obj, "A", 1, "gone");
            // Writing null clears A1, so the read below falls back to "none" as it does for the
            // never-written B2.
            service.SetValue(obj, "A", 1, null);

            Assert.Equal("none", service.GetValue(obj, "A", 1, "none"));
            Assert.Equal("none", service.GetValue(obj, "B", 2, "none"));
            // Exactly one row remains after clearing A1 and reading B2.
            Assert.Single(obj.GetSheetData().Elements<Row>());
            service.Close(obj);
        }
    }
}
