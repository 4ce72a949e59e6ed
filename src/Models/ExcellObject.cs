/*
 * Bundles an open spreadsheet with its workbook, worksheet, sheet list, selected sheet and styles
 * part, and reads a sheet's cell data through its relationship id.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using System.Collections.Generic;
using System.Linq;

namespace Elvavex.OpenXml.Models
{
    public class ExcellObject
    {
        internal Dictionary<string, UInt32Value> _styles = new Dictionary<string, UInt32Value>();
        public ExcellObject(SpreadsheetDocument document)
        {
            Document = document;
        }

        public SpreadsheetDocument Document { get; internal set; }
        public WorkbookPart WorkbookPart { get; internal set; }
        public WorksheetPart WorksheetPart { get; internal set; }
        public Sheets? Sheets { get; internal set; }
        public Sheet SelectedSheet { get; internal set; }
        public SheetData GetSheetData(Sheet sheet = null)
        {
            // Falls back to SelectedSheet when no sheet is passed, so one of the two must be set.
            sheet ??= SelectedSheet;
            string relationshipId = sheet.Id.Value;
            // Resolves the sheet's relationship id to the worksheet part holding its rows;
            // WorkbookPart must be set first.
            var worksheetPart = (WorksheetPart)WorkbookPart.GetPartById(relationshipId);
            // First() throws if the worksheet has no SheetData element.
            return worksheetPart.Worksheet.Elements<SheetData>().First();
        }
        public WorkbookStylesPart StyleSheet { get; internal set; }
    }
}
