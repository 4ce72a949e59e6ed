/*
 * Builds a small workbook and reads it back. It creates a "Prices" sheet and fills row 1 with a
 * string, integer, decimal, boolean, date and formula through the QuickAction cell indexer. It
 * adds a second sheet, saves, reopens the file by sheet name and prints each value read as its own
 * type.
 */
using DocumentFormat.OpenXml.Spreadsheet;
using Elvavex.OpenXml.Models;
using Elvavex.OpenXml.Services;
using System;
using System.Linq;

namespace Elvavex.OpenXml.Example
{
    class Program
    {
        static void Main(string[] args)
        {
            // The first command-line argument is the output path; without one the file is written
            // to the working directory.
            string path = args.Length > 0 ? args[0] : "example.xlsx";
            ExcellService service = new ExcellService();

            ExcellObject obj = service.Create(path, "Prices");
            // The returned font id is only useful after it is applied to a cell, as with A1 below.
            uint bold = service.FontStyle(obj, "Arial", 11, true);
            service.QuickAction(obj, p =>
            {
                p["A1"].Value = "Apple";
                p["B1"].SetValue(3);
                p["C1"].SetValue(1.25m);
                p["D1"].SetValue(true);
                p["E1"].SetValue(new DateTime(2023, 3, 15));
                p["F1"].Formula = "B1*C1";
                p["A1"].SetStyle(fontId: bold);
            });
            // Passing false adds "Notes" without selecting it, so "Prices" stays the sheet that
            // later calls address.
            service.CreateSheet(obj, "Notes", false);
            service.Save(obj);

            // Opening by name selects "Prices", so the unqualified column and row reads below
            // target it.
            obj = service.Open(path, "Prices");
            Console.WriteLine($"{path}: sheets {string.Join(", ", obj.Sheets.Elements<Sheet>().Select(it => it.Name.Value))}");
            Console.WriteLine($"A1 text:    {service.GetValue<string>(obj, "A", 1)}");
            Console.WriteLine($"B1 int:     {service.GetValue<int>(obj, "B", 1)}");
            Console.WriteLine($"C1 decimal: {service.GetValue<decimal>(obj, "C", 1)}");
            Console.WriteLine($"D1 bool:    {service.GetValue<bool>(obj, "D", 1)}");
            Console.WriteLine($"E1 date:    {service.GetValue<DateTime>(obj, "E", 1):yyyy-MM-dd}");
            service.QuickAction(obj, p => Console.WriteLine($"F1 formula: {p["F1"].Formula}"));
            service.Close(obj);
        }
    }
}
