using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Elvavex.OpenXml.Models;
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace Elvavex.OpenXml.Services
{
	/// <summary>
	/// Holds no document state of its own; everything is read from or written to the ExcellObject
	/// passed in, so one instance can serve several documents.
	/// </summary>
	public class ExcellService
	{
		/// <summary>
		/// Captures the first run of letters and the digits right after it, so "AB12" splits into
		/// "AB" and "12" for ParseIndex.
		/// </summary>
		Regex splitRegex = new Regex(@"([a-zA-Z]+)(\d+)");

        #region Constructors...
        #endregion
        #region Actions...

		/// <summary>
		/// Builds a new workbook whose only sheet, named selectedSheetName, is selected, with its
		/// stylesheet prepared; the document stays open until Save or Close.
		/// </summary>
		public ExcellObject Create(string path, string selectedSheetName)
		{
            ExcellObject obj = new ExcellObject(SpreadsheetDocument.Create(path, SpreadsheetDocumentType.Workbook));
			obj.WorkbookPart = obj.Document.AddWorkbookPart();
            // The Workbook element must exist before CreateSheet appends the Sheets element to it.
            obj.WorkbookPart.Workbook = new Workbook();
            this.CreateSheet(obj, selectedSheetName, true);

            return obj;
		}

        public ExcellObject Open(string path, string selectedSheetName = null)
        {
            // The package is opened for editing, so later changes can be written back by Save.
            ExcellObject obj = new ExcellObject(SpreadsheetDocument.Open(path, true));
            obj.WorkbookPart = obj.Document.WorkbookPart;

            // When the workbook part or every worksheet part is missing, the result has only
            // Document and WorkbookPart set: no selected sheet, worksheet part or stylesheet,
            // which cell and style methods rely on.
            if (obj.WorkbookPart != null)
            {
                obj.WorksheetPart = obj.WorkbookPart.WorksheetParts?.FirstOrDefault();

                if (obj.WorksheetPart != null)
                {
                    // Keeping the existing Sheets element lets CreateSheet and SelectSheet work on
                    // it instead of appending a second one.
                    obj.Sheets = obj.WorkbookPart.Workbook?.Sheets;

                    if (string.IsNullOrEmpty(selectedSheetName))
                    {
                        obj.SelectedSheet = obj.Sheets?.GetFirstChild<Sheet>();
                        // The first part need not belong to the first sheet, so the part follows the sheet.
                        if (obj.SelectedSheet != null) obj.WorksheetPart = (WorksheetPart)obj.WorkbookPart.GetPartById(obj.SelectedSheet.Id.Value);
                        checkStylesheet(obj);
                    }
                    else
                        // An unknown name throws; the document is disposed first so the file is not left open.
                        try { this.SelectSheet(obj, selectedSheetName); }
                        catch { obj.Document.Dispose(); throw; }
                }
            }

            return obj;
        }
        #endregion
        #region Sheets...

        /// <summary>
        /// Relies on WorkbookPart and its Workbook being set, as Create and Open do.
        /// </summary>
        public Sheet CreateSheet(ExcellObject obj, string sheetName, bool selectSheet)
		{
            // Every call adds a new part; it becomes the current worksheet part only when
            // selectSheet is true.
            WorksheetPart worksheetPart = obj.WorkbookPart.AddNewPart<WorksheetPart>();
            worksheetPart.Worksheet = new Worksheet(new SheetData());

            if (obj.Sheets == null)
            {
                // Only the first sheet of a new workbook gets here; later calls reuse the stored
                // element.
                obj.Sheets = obj.WorkbookPart.Workbook.AppendChild(new Sheets());
            }
            // The count is read before the new sheet is appended, so the first sheet gets SheetId
            // 1, and with two sheets present the new one gets 3. Id is the relationship id that
            // ties the sheet to its part.
            Sheet sheet = new Sheet() 
            {
                Id = obj.Document.WorkbookPart.GetIdOfPart(worksheetPart), 
                SheetId = Convert.ToUInt32(obj.Sheets.Count() + 1),
                Name = sheetName 
            };

            obj.Sheets.Append(sheet);

			if (selectSheet)
			{
                obj.SelectedSheet = sheet;
                obj.WorksheetPart = worksheetPart;
            }

            // Runs on each call so style methods can be used right after a sheet is created.
            checkStylesheet(obj);
			return sheet;
		}


        /// <summary>
        /// Points SelectedSheet and WorksheetPart at the named sheet, so later getCell calls read
        /// and write that sheet.
        /// </summary>
        public Sheet SelectSheet(ExcellObject obj, string sheetName)
        {
            if (obj.Sheets == null)
            {
                obj.Sheets = obj.WorkbookPart.Workbook.AppendChild(new Sheets());
            }

            // Names are compared exactly, case included, and the first match wins.
            Sheet oSheet = obj.Sheets.ChildElements.Where(it => it is Sheet).Cast<Sheet>().Where(it => it.Name == sheetName).FirstOrDefault();
            obj.SelectedSheet = oSheet;


            // The sheet's relationship id leads to its own worksheet part.
            obj.WorksheetPart = (WorksheetPart)obj.WorkbookPart.GetPartById(oSheet.Id.Value);

            checkStylesheet(obj);
			return oSheet;
        }
        #endregion
        #region StyleSheets...

        /// <summary>
        /// Makes sure a styles part exists with its five sections, and puts a default font, fill,
        /// border and cell format at index 0 when a section is empty, so index 0 used by style
        /// methods points at a real entry. It adds only what is missing, so repeated calls change
        /// nothing further.
        /// </summary>
        private void checkStylesheet(ExcellObject obj)
		{
            obj.StyleSheet = obj.WorkbookPart?.WorkbookStylesPart;

            if (obj.StyleSheet == null)
            {
                obj.StyleSheet = obj.WorkbookPart.AddNewPart<WorkbookStylesPart>();
                obj.StyleSheet.Stylesheet = new Stylesheet(); 
            }

            
			if (obj.StyleSheet.Stylesheet.NumberingFormats == null) obj.StyleSheet.Stylesheet.NumberingFormats = new NumberingFormats();
			if (obj.StyleSheet.Stylesheet.CellFormats == null) obj.StyleSheet.Stylesheet.CellFormats = new CellFormats();
			if (obj.StyleSheet.Stylesheet.Fonts == null) obj.StyleSheet.Stylesheet.Fonts = new Fonts();
			if (obj.StyleSheet.Stylesheet.Fills == null) obj.StyleSheet.Stylesheet.Fills = new Fills();
			if (obj.StyleSheet.Stylesheet.Borders == null) obj.StyleSheet.Stylesheet.Borders = new Borders();

			if (!obj.StyleSheet.Stylesheet.Fonts.Any()) obj.StyleSheet.Stylesheet.Fonts.Append(new Font());
			if (!obj.StyleSheet.Stylesheet.Fills.Any()) obj.StyleSheet.Stylesheet.Fills.Append(new Fill());
			if (!obj.StyleSheet.Stylesheet.Borders.Any()) obj.StyleSheet.Stylesheet.Borders.Append(new Border());
			if (!obj.StyleSheet.Stylesheet.CellFormats.Any()) obj.StyleSheet.Stylesheet.CellFormats.Append(
				new CellFormat()
				{
					FontId = 0,
					FillId = 0,
					BorderId = 0
				});
		}

        /// <summary>
        /// Gives the cell the number format with the given code, adding the format to the
        /// stylesheet when no format with that exact code exists.
        /// </summary>
        public void SetFormat(ExcellObject obj, Cell cell, string format)
        {
            checkStylesheet(obj);

            // A format with an equal FormatCode is reused instead of being added again.
            NumberingFormat numFormat = obj.StyleSheet.Stylesheet.NumberingFormats.Where(it => it is NumberingFormat).Cast<NumberingFormat>().Where(it => it.FormatCode == format).FirstOrDefault();
            if (numFormat == null)
                {
                    // Ids 0 to 163 are the built-in formats, so the new id is 164 plus the number of
                    // custom formats already present. For example, with 2 present it gets id 166.
                    numFormat = new NumberingFormat() { NumberFormatId = Convert.ToUInt32(164 + obj.StyleSheet.Stylesheet.NumberingFormats.Count()), FormatCode = format };
                    obj.StyleSheet.Stylesheet.NumberingFormats.Append(numFormat);
                }

            // The cell's own CellFormat, at position StyleIndex, has its number format changed in
            // place, so every cell pointing at it changes too. A cell with no StyleIndex gets a
            // CellFormat of its own.
            CellFormat cellStyle = obj.StyleSheet.Stylesheet.CellFormats.Where(it => it is CellFormat).Cast<CellFormat>().Where((it, index) => cell.StyleIndex != null && index == cell.StyleIndex).FirstOrDefault();
            // A null StyleIndex or one past the end both give no match. For example, with 3 cell
            // formats present and no StyleIndex, the new format gets FormatId 3 and the cell gets
            // StyleIndex 3.
            if (cellStyle == null) 
                {
                    cellStyle = new CellFormat() { FormatId = Convert.ToUInt32(obj.StyleSheet.Stylesheet.CellFormats.Count()), NumberFormatId = numFormat.NumberFormatId } ; 
                    obj.StyleSheet.Stylesheet.CellFormats.Append(cellStyle);
                    cell.StyleIndex = cellStyle.FormatId;
                }
            else 
                {
                    // Other cells sharing this format see the new number format too.
                    cellStyle.NumberFormatId = numFormat.NumberFormatId;
                }
        }

        /// <summary>
        /// Returns the cell format the cell's StyleIndex points to, or appends an empty one and
        /// points the cell at its position.
        /// </summary>
        private CellFormat createCellStyle(ExcellObject obj, Cell cell)
        {
            checkStylesheet(obj);


            CellFormat style = cell.StyleIndex != null ? (CellFormat)obj.StyleSheet.Stylesheet.CellFormats.ChildElements[Convert.ToInt32(cell.StyleIndex.Value)] : null;

            if (style == null)
            {
                style = new CellFormat();
                obj.StyleSheet.Stylesheet.CellFormats.Append(style);
                cell.StyleIndex = Convert.ToUInt32(obj.StyleSheet.Stylesheet.CellFormats.Count() - 1);
            }

			return style;

        }

        /// <summary>
        /// Document is set to null afterwards, so the object cannot be saved or closed again.
        /// </summary>
        public void Close(ExcellObject excell)
		{
			excell.Document.Dispose();
			excell.Document = null;
		}
        #endregion
        #region Cells...

        /// <summary>
        /// getCell runs with create set to false, so reading never adds rows or cells; a missing
        /// row or cell returns nullValue.
        /// </summary>
        public T GetValue<T>(ExcellObject obj, string column, uint row, T nullValue = default(T))
        {
            Cell cell = this.getCell(obj, column, row, false);
            return this.getValue<T>(obj, cell, nullValue);
        }

        /// <summary>
        /// The id is the zero-based position in the shared string table; ElementAt throws when it
        /// is out of range.
        /// </summary>
        public static SharedStringItem GetSharedStringItemById(ExcellObject obj, int id)
        {
            return obj.WorkbookPart.SharedStringTablePart.SharedStringTable.Elements<SharedStringItem>().ElementAt(id);
        }

        /// <summary>
        /// A shared-string cell stores the table index as its text; text that is not an integer
        /// gives null.
        /// </summary>
        internal string getSharedString(ExcellObject obj, Cell cell)
        {
            int ssid = -1;
            if (Int32.TryParse(cell.InnerText, out ssid))
            {
                SharedStringItem oItem = ExcellService.GetSharedStringItemById(obj, ssid);
                // An item with plain text returns that; an item made of formatted runs has no
                // single Text, so its InnerText, joining the run texts, is used.
                if (oItem?.Text != null) return oItem.Text.Text; else if (oItem?.InnerText != null) return oItem.InnerText; else return oItem?.InnerXml;
            }
            else return null;

        }

        /// <summary>
        /// Returns nullValue for a cell that is null or has no CellValue; otherwise chooses the
        /// conversion by the cell's data type and then by the type code of T.
        /// </summary>
        internal T getValue<T>(ExcellObject obj, Cell cell, T nullValue = default(T))
        {
            T oValue;

            if (cell?.CellValue == null) return nullValue;
            else if ((cell.DataType?.Value ?? CellValues.Error) == CellValues.SharedString) 
                {
                    // Reached only for shared-string cells; a missing DataType counts as Error and
                    // goes to the switch instead. The text is converted with Convert.ChangeType,
                    // so text "42" read as int gives 42, while text that does not parse as T
                    // throws.
                    string oS = getSharedString(obj, cell);
                    if (oS == null) return nullValue;
                    else oValue = (T)Convert.ChangeType(oS, typeof(T));
                }
            else
                switch (Type.GetTypeCode(typeof(T))) 
                {
                    // Text that does not parse as the requested type gives nullValue instead of
                    // throwing, in this and the other numeric cases.
                    case TypeCode.Boolean: bool oB; oValue = cell.CellValue.TryGetBoolean(out oB) ? (T)(object)oB : nullValue; break;
                    // A date is ISO text, as SetValue writes it, or a serial number, as spreadsheet programs save it.
                    case TypeCode.DateTime: DateTime oD; double oSerial; oValue = cell.CellValue.TryGetDateTime(out oD) ? (T)(object)oD : cell.CellValue.TryGetDouble(out oSerial) ? (T)(object)DateTime.FromOADate(oSerial) : nullValue; break;
                    case TypeCode.Decimal: Decimal oDe; oValue = cell.CellValue.TryGetDecimal(out oDe) ? (T)(object)oDe : nullValue; break;
                    case TypeCode.Single:
                    // Single is read as a double and then converted, so float and double take one
                    // path.
                    case TypeCode.Double: double oDo; oValue = cell.CellValue.TryGetDouble(out oDo) ? (T)Convert.ChangeType(oDo, typeof(T)) : nullValue; break;
                    case TypeCode.SByte:
                    case TypeCode.Byte:
                    case TypeCode.Int16:
                    case TypeCode.UInt16:
                    case TypeCode.Int32:
                    case TypeCode.UInt32:
                    case TypeCode.Int64:
                    // Every integer type is parsed as Int32 and then converted; for example, text
                    // "45" read as long gives 45.
                    case TypeCode.UInt64: Int32 oI; oValue = cell.CellValue.TryGetInt(out oI) ? (T)Convert.ChangeType(oI, typeof(T)) : nullValue; break;
                    // Returns the raw stored text whatever the cell's data type.
                    case TypeCode.String: oValue = (T)(object)cell.CellValue.Text; break;
                    default:
                        // Types with no case here, such as Guid or char, throw.
                        throw new NotImplementedException("Cell value type " + typeof(T).Name + " is not implemented.");
                }

            return oValue;
        }

        public void SetValue(ExcellObject obj, string column, uint row, object value)
        {
            // Unlike GetValue, a missing row and cell are created before the value is written.
            Cell cell = this.getCell(obj, column, row);
            this.setValue(obj, cell, value);
        }

        /// <summary>
        /// Get the index of the font.
        /// </summary>
        public uint FontStyle(ExcellObject obj, string fontName, int? size, bool bold)
        {
            // Font name, size and bold form the cache key; for example, "Arial", 12 and true give
            // "FONT:Arial_12_true". A null size counts as 0.
            string key = $"FONT:{fontName}_{size ?? 0}_{bold.ToString().ToLower()}";
            if (!obj._styles.ContainsKey(key))
            {
                Font font = new Font()
                {
                    Bold = bold ? new Bold() : null,
                    FontName = !string.IsNullOrEmpty(fontName) ? new FontName() { Val = fontName } : null,
                    FontSize = size.HasValue ? new FontSize() { Val = size.Value } : null,
                };

                // Taken before Append, the count is the position the new font will have, and that
                // position is its index.
                uint index = Convert.ToUInt32(obj.StyleSheet.Stylesheet.Fonts.Count());
                obj.StyleSheet.Stylesheet.Fonts.Append(font);

                obj._styles[key] = index;
                return index;
            }
            else return obj._styles[key];
        }

        /// <summary>
        /// Get the index of the cellFormat.
        /// </summary>
        public uint CellStyle(ExcellObject obj, uint? borderId = null, uint? fillId = null, uint? fontId = null, uint? formatId = null, uint? numberFormatId = null)
        {
            // A null id prints as an empty string, so only borderId 1 gives "CELL:1____"; each
            // different combination adds one new cell format.
            string key = $"CELL:{borderId}_{fillId}_{fontId}_{formatId}_{numberFormatId}";
            if (!obj._styles.ContainsKey(key))
            {
                CellFormat cellFormat = new CellFormat()
                {
                    BorderId = borderId.HasValue ? (UInt32Value)borderId.Value : null,
                    FillId = fillId.HasValue ? (UInt32Value)fillId.Value : null,
                    FontId = fontId.HasValue ? (UInt32Value)fontId.Value : null,
                    FormatId = formatId.HasValue ? (UInt32Value)formatId.Value : null,
                    NumberFormatId = numberFormatId.HasValue ? (UInt32Value)numberFormatId.Value : null,
                    ApplyNumberFormat = true
                };

                uint index = Convert.ToUInt32(obj.StyleSheet.Stylesheet.CellFormats.Count());
                obj.StyleSheet.Stylesheet.CellFormats.Append(cellFormat);

                obj._styles[key] = index;
                return index;
            }
            else return obj._styles[key];
        }
        
        /// <summary>
        /// Set uint? parameters with null to get default UInt32Value (non-null)
        /// </summary>
        public void SetCellStyle(ExcellObject obj, Cell cell, uint? borderId = null, uint? fillId = null, uint? fontId = null, uint? formatId = null, uint? numberFormatId = null)
        {
            // The cell's StyleIndex is replaced, so any format it had before no longer applies to
            // it.
            cell.StyleIndex = CellStyle(obj, borderId, fillId, fontId, formatId, numberFormatId);
        }

        /// <summary>
        /// Gives the cell a shared default cell format chosen by data type and number format id,
        /// created once per key and then reused from obj._styles.
        /// </summary>
        public void SetDefaulCellStyle(ExcellObject obj, Cell cell, CellValues? type = null, uint numberFormatId = 0, string format = null)
        {
            // With no type passed, the cell's current DataType is used, so setValue sets DataType
            // before calling this.
            CellValues dataType = type ?? cell.DataType;
            string key = dataType.ToString() + "_" + numberFormatId.ToString();
            if (!string.IsNullOrEmpty(format)) key = key + "_" + format;

            if (!obj._styles.ContainsKey(key))
            {
                CellFormat cellFormat = new CellFormat();
                cellFormat.BorderId = 0;
                cellFormat.FillId = 0;
                cellFormat.FontId = 0;
                cellFormat.FormatId = 0;
                cellFormat.ApplyNumberFormat = true;

                // set cell format according to data type
                // see https://closedxml.codeplex.com/SourceControl/latest#ClosedXML/Excel/Style/XLStyle.cs
                if (numberFormatId == 0)
                {
                    // With no explicit id, Date and Number each choose an id below 164, so a
                    // built-in format; any other type leaves NumberFormatId unset.
                    if (dataType == CellValues.Date)
                        cellFormat.NumberFormatId = 14;

                    if (dataType == CellValues.Number)
                        cellFormat.NumberFormatId = 4;
                }
                else cellFormat.NumberFormatId = numberFormatId;

                // The count before Append is the position the new format takes, and it is cached
                // as that format's index.
                obj._styles[key] = Convert.ToUInt32(obj.StyleSheet.Stylesheet.CellFormats.Count());
                obj.StyleSheet.Stylesheet.CellFormats.Append(cellFormat);
            }

            cell.StyleIndex = obj._styles[key];
        }

        internal void setValue(ExcellObject obj, Cell cell, object value)
        {
            if (value == null)
            {
                // Only the value is removed; DataType, StyleIndex and any formula stay on the
                // cell.
                cell.CellValue = null;
                return;
            }

            switch (value)
            {
                // Boolean cells get no default style.
                case bool b: cell.CellValue = new CellValue(b); cell.DataType = new EnumValue<CellValues>(CellValues.Boolean); break;
                case decimal d: cell.CellValue = new CellValue(d); cell.DataType = new EnumValue<CellValues>(CellValues.Number); SetDefaulCellStyle(obj, cell); break;
                // The explicit id 1 makes the key differ from the one used for decimal, so int and
                // decimal cells get separate formats.
                case int i: cell.CellValue = new CellValue(i); cell.DataType = new EnumValue<CellValues>(CellValues.Number); SetDefaulCellStyle(obj, cell, numberFormatId: 1); break;
                // The date is stored as text and read back by the DateTime case of getValue.
                case DateTime d: cell.CellValue = new CellValue(d); cell.DataType = new EnumValue<CellValues>(CellValues.Date); SetDefaulCellStyle(obj, cell); break;
                // Any other type, including long and double, is stored as its ToString text with
                // the String data type.
                default: cell.CellValue = new CellValue(value.ToString()); cell.DataType = new EnumValue<CellValues>(CellValues.String); break;
            }
        }

        /// <summary>
        /// Finds the cell at column and row in the selected worksheet; with create true a missing
        /// row or cell is inserted in order, and with create false null is returned and the sheet
        /// is not changed.
        /// </summary>
        internal Cell getCell(ExcellObject obj, string columnName, uint rowIndex, bool create = true)
		{
            var wsPart = obj.WorksheetPart;
            Worksheet oWorksheet = wsPart.Worksheet;
            // The worksheet must already contain SheetData, as CreateSheet builds it.
            SheetData oSheetData = oWorksheet.GetFirstChild<SheetData>();
            string cellReference = columnName + rowIndex.ToString();

            // If the worksheet does not contain a row with the specified row index, insert one.
            Row oRow;
            // A new row goes before the first row with a higher index, so rows stay in order.
            if (oSheetData.Elements<Row>().Where(r => r.RowIndex == rowIndex).Count() != 0)
            {
                oRow = oSheetData.Elements<Row>().Where(r => r.RowIndex == rowIndex).First();
            }
            else
            {
                if (create)
                {
                    oRow = new Row() { RowIndex = rowIndex };
                    oSheetData.InsertBefore(oRow, oSheetData.Elements<Row>().FirstOrDefault(r => r.RowIndex > rowIndex));
                }
                else return null;
            }

            // If there is not a cell with the specified column name, insert one.  
            if (oRow.Elements<Cell>().Where(c => c.CellReference.Value == columnName + rowIndex.ToString()).Count() > 0)
            {
                // Cells are matched by the full reference text, column letters then row number.
                return oRow.Elements<Cell>().Where(c => c.CellReference.Value == cellReference).First();
            }
            else
            {
                // With create false a missing cell returns null and nothing is inserted.
                if (!create) return null;

                // Cells must be in sequential order according to CellReference. Determine where to insert the new cell.
                Cell oNext = null;
                foreach (Cell cell in oRow.Elements<Cell>())
                {
					// In one row a longer reference is a later column, as a plain string comparison
					// would put "AA7" before "B7". With equal lengths, ordering by text
					// matches column order. If no later cell is found, oNext stays null and the
					// new cell goes at the end of the row.
					if (cell.CellReference.Value.Length >= cellReference.Length)
					{
						// For example, in a row holding A7, C7 and AA7, inserting B7 stops at C7
						// and goes before it; inserting AB7 skips A7 and C7 as shorter, passes AA7
						// as smaller, and goes at the end. The comparison ignores case.
						if (cell.CellReference.Value.Length > cellReference.Length || string.Compare(cell.CellReference.Value, cellReference, true) > 0)
						{
							oNext = cell;
							break;
						}
					}
                }

                // The new cell has a reference but no value, data type or style.
                Cell oRetValue = new Cell() { CellReference = cellReference };
                oRow.InsertBefore(oRetValue, oNext);
                return oRetValue;
            }
        }

        private void setFormula(Cell cell, string value)
        {
            // An existing formula element is reused so only its text changes; the cell's stored
            // value is left as it is.
            CellFormula oFormula = cell.CellFormula ?? new CellFormula();
            oFormula.Text = value;
            if (cell.CellFormula == null) cell.CellFormula = oFormula;
        }

        /// <summary>
        /// Gives null when there is no cell or no formula.
        /// </summary>
        private string getFormula(Cell cell) => cell?.CellFormula?.Text;
        /// <summary>
        /// Splits a reference like "B12" into ("B", 12). The match need not cover the whole string,
        /// and digits beyond the uint range make uint.Parse throw.
        /// </summary>
        public Tuple<string, uint> ParseIndex(string index)
        {
            Match oMatch = splitRegex.Match(index);
            if (!oMatch.Success) throw new Exception($"Index '{index}' is not valid");
            return new Tuple<string, uint>(oMatch.Groups[1].Value, uint.Parse(oMatch.Groups[2].Value));
        }
        #endregion

        #region Other...

        /// <summary>
        /// Runs the action with a SheetProcess bound to this service and document; a null action
        /// does nothing.
        /// </summary>
        public void QuickAction(ExcellObject obj, Action<SheetProcess> action)
        {
            SheetProcess p = new SheetProcess() { service = this, doc = obj };
            if (action == null) return;
            action(p);
        }

        public void Save(ExcellObject obj, bool closeDocument = true)
		{
			// Saves every part, worksheets and styles too. By default saving also disposes the document.
			obj.Document.Save();
			if (closeDocument) Close(obj);
        }

        #endregion

        /// <summary>
        /// Wraps one cell so its value, formula and style can be read and set through the service
        /// that produced it.
        /// </summary>
        public class SheetCell
        {
			private SheetProcess sheetProcess;
            public Cell Cell { get; private set; }

			public SheetCell(SheetProcess sheetProcess, Cell cell)
			{
				this.sheetProcess = sheetProcess;
                Cell = cell;
            }

            public object Value
            {
                // Reads as text: shared-string cells give the table text, others the raw stored
                // text, and a cell with no value gives null.
                get => GetValue<string>();
                // Writes through setValue, so the same type rules and default styles apply.
                set => SetValue(value);
            }

			public string Formula
			{
                get => sheetProcess.service.getFormula(Cell); 
				set => sheetProcess.service.setFormula(Cell, value);
            } 

            public T GetValue<T>(T nullValue = default(T)) => sheetProcess.service.getValue<T>(sheetProcess.doc, Cell, nullValue);
            public void SetValue(object value) => sheetProcess.service.setValue(sheetProcess.doc, Cell, value);

            public void SetStyle(uint? borderId = null, uint? fillId = null, uint? fontId = null, uint? formatId = null, uint? numberFormatId = null) => sheetProcess.service.SetCellStyle(sheetProcess.doc, Cell, borderId, fillId, fontId, formatId, numberFormatId);
        }

        /// <summary>
        /// Gives indexer access to cells of the selected sheet of doc; the fields are filled in by
        /// QuickAction.
        /// </summary>
        public class SheetProcess
		{
            internal ExcellService service;
            internal ExcellObject doc;

            /// <summary>
            /// Both indexers call getCell with create true, so even reading a cell this way inserts
            /// an empty row and cell when they are missing.
            /// </summary>
            public SheetCell this[string index] 
			{
				get 
				{
                    Tuple<string, uint> parsed = service.ParseIndex(index);
                    return new SheetCell(this, service.getCell(doc, parsed.Item1, parsed.Item2));
                }
			}

            public SheetCell this[string col, uint row] 
			{
				get => new SheetCell(this, service.getCell(doc, col, row));
			}
        }
    }
}
