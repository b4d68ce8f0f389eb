/*
 * Turns row lists, where each row is a dictionary from column name to value, into CSV text, JSON
 * text, EPPlus workbooks and PDF bytes. The text and PDF paths take their columns from GetColumns
 * and render values through FormatValue. The Excel paths take (letter, name, CIROption) triples
 * from GetExcelColumns and write cells through WriteRow and SetCell, so values keep their types
 * and dates get a number format. Both Excel paths start from OpenPackage, which loads a template
 * when one is named. Every export except CSV checks the cancellation token once per row, and the
 * nested SimplePdf builds the PDF bytes by hand.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using OfficeOpenXml;
using WelveRio.Models.DataControllerModels;

namespace WelveRio.Helpers
{
    /// <summary>
    /// Turns query results (one dictionary per row, keyed by column name) into export files: CSV,
    /// JSON, Excel (plain or into a template, and two-level by collection) and a printable PDF.
    /// </summary>
    public static class ReportHelper
    {
        /// <summary>
        /// CSV with a header line of column names; fields with a comma, quote or line break are
        /// quoted, and dates are written in dateFormat.
        /// </summary>
        public static string ConvertListDataToCSV(List<Dictionary<string, dynamic>> data, string dateFormat)
        {
            var builder = new StringBuilder();
            // A row lacking one of the columns gets an empty field there. With no rows or no keys
            // the result is empty text, not even a header.
            var columns = GetColumns(data);
            if (columns.Count == 0)
            {
                return string.Empty;
            }
            // Header names go through the same quoting as values.
            builder.AppendLine(string.Join(",", columns.Select(EscapeCsv)));
            foreach (var row in data)
            {
                builder.AppendLine(string.Join(",", columns.Select(c => EscapeCsv(FormatValue(GetValue(row, c), dateFormat)))));
            }
            return builder.ToString();
        }

        /// <summary>
        /// JSON object with TotalItems and Data (the rows); dates are written in dateFormat.
        /// </summary>
        public static string ConvertListDataToJSON(List<Dictionary<string, dynamic>> data, int totalItems, CancellationToken cancellationToken, string dateFormat)
        {
            var rows = new List<Dictionary<string, object>>(data.Count);
            foreach (var row in data)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Only DateTime values are turned into text here; everything else, including nulls
                // and numbers, is left to Json.NET to serialize.
                rows.Add(row.ToDictionary(p => p.Key, p => p.Value is DateTime ? (object)FormatValue(p.Value, dateFormat) : (object)p.Value));
            }
            // TotalItems is written as given and need not equal the number of rows in Data.
            return JsonConvert.SerializeObject(new { TotalItems = totalItems, Data = rows });
        }

        /// <summary>
        /// An Excel workbook of the rows. With an existing template the rows go into its
        /// WorksheetToPopulate from row FirstDataColumn on (the template holds the headings);
        /// without one a new sheet gets a heading row and the rows below it. The columns are
        /// ColumnList's (OutputColumnName into ExcelColumn), or every column in order. Past
        /// maxRowPerSheet rows the rows go on in a further sheet. Dates use the Excel number
        /// format dateFormat.
        /// </summary>
        public static ExcelPackage ConvertListDataToXLSXEPPlus(List<Dictionary<string, dynamic>> data, ExcelExportInfo exportInfo, int maxRowPerSheet, CancellationToken cancellationToken, string dateFormat)
        {
            var package = OpenPackage(exportInfo);
            var columns = GetExcelColumns(data, exportInfo);
            string sheetName = SheetName(exportInfo.WorksheetToPopulate);
            // FirstDataColumn is used as the first data row number: 2 when unset and never below
            // 1.
            int firstRow = Math.Max(exportInfo.FirstDataColumn ?? 2, 1);
            bool writeHeadings = !exportInfo.ExcelTemplateToUseExist;
            // Without a template the headings go in the row above the data, so the data must start
            // at row 2 or later; a FirstDataColumn of 1 becomes 2.
            if (writeHeadings && firstRow < 2)
            {
                firstRow = 2;
            }
            // A limit of zero or less means the rows are never split across sheets.
            int rowsPerSheet = maxRowPerSheet > 0 ? maxRowPerSheet : int.MaxValue;

            int sheetNumber = 1;
            var sheet = GetOrAddSheet(package, sheetName);
            // With a template, the first sheet's headings are left to the template.
            if (writeHeadings) WriteHeadings(sheet, columns, firstRow - 1);
            int rowInSheet = 0;
            foreach (var row in data)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Example with maxRowPerSheet 1000 and 2500 rows: the first sheet gets 1000 rows,
                // a sheet suffixed " (2)" the next 1000 and one suffixed " (3)" the last 500.
                if (rowInSheet == rowsPerSheet)
                {
                    sheetNumber++;
                    // The suffixed name goes through SheetName again, so the 31-character limit
                    // applies to the whole name.
                    sheet = GetOrAddSheet(package, SheetName(string.Format("{0} ({1})", sheetName, sheetNumber)));
                    // Continuation sheets are blank even when a template was used, so they get
                    // headings unless the data starts at row 1.
                    WriteHeadings(sheet, columns, firstRow - 1);
                    rowInSheet = 0;
                }
                WriteRow(sheet, columns, row, firstRow + rowInSheet, dateFormat);
                rowInSheet++;
            }
            return package;
        }

        /// <summary>
        /// A two-level Excel workbook: the rows are grouped by the CollectionId column, one sheet
        /// per collection. Columns with CIROption 3 (single input result) are written once, from
        /// the collection's first row, in the row above the detail rows; the other columns are
        /// written as detail rows from row FirstDataColumn on.
        /// </summary>
        public static ExcelPackage ConvertListDataToXLSX2Level(List<Dictionary<string, dynamic>> data, TwoLevelExportInfo exportInfo, CancellationToken cancellationToken, string dateFormat)
        {
            var package = OpenPackage(exportInfo);
            var columns = GetExcelColumns(data, exportInfo);
            // CIROption "3" marks single-input columns. Every other value, including the null of
            // columns derived from the data, makes a detail column.
            var singleColumns = columns.Where(c => c.Item3 == "3").ToList();
            var detailColumns = columns.Where(c => c.Item3 != "3").ToList();
            // The first detail row is at least 2 because the row above it carries the headings and
            // the single-input values.
            int firstRow = Math.Max(exportInfo.FirstDataColumn ?? 2, 2);
            string baseName = SheetName(exportInfo.WorksheetToPopulate);

            // Without CollectionId all rows form one group keyed by the base sheet name. Otherwise
            // rows are grouped by the invariant text of that column; rows where it is missing or
            // null fall into the "" group, which SheetName turns into "Sheet1".
            var groups = string.IsNullOrEmpty(exportInfo.CollectionId)
                ? new List<IGrouping<string, Dictionary<string, dynamic>>>(data.GroupBy(r => baseName))
                : data.GroupBy(r => Convert.ToString(GetValue(r, exportInfo.CollectionId), CultureInfo.InvariantCulture) ?? string.Empty).ToList();

            // A template sheet exists only when the workbook has a sheet whose name equals the
            // cleaned WorksheetToPopulate.
            var template = package.Workbook.Worksheets.FirstOrDefault(w => w.Name == baseName);
            bool first = true;
            foreach (var group in groups)
            {
                cancellationToken.ThrowIfCancellationRequested();
                string name = SheetName(string.IsNullOrEmpty(exportInfo.CollectionId) ? baseName : group.Key);
                ExcelWorksheet sheet;
                // The first group writes into the template sheet itself and renames it to its
                // group key unless that name is already taken.
                if (first && template != null)
                {
                    sheet = template;
                    if (!string.IsNullOrEmpty(exportInfo.CollectionId) && package.Workbook.Worksheets[name] == null)
                    {
                        sheet.Name = name;
                    }
                }
                else if (template != null && package.Workbook.Worksheets[name] == null)
                {
                    // Later groups with a free name get a sheet added from the template worksheet;
                    // otherwise GetOrAddSheet returns the sheet of that name or adds a blank one.
                    sheet = package.Workbook.Worksheets.Add(name, template);
                }
                else
                {
                    sheet = GetOrAddSheet(package, name);
                }
                first = false;

                // Headings cover only the detail columns, in the row above the first detail row.
                if (!exportInfo.ExcelTemplateToUseExist)
                {
                    WriteHeadings(sheet, detailColumns, firstRow - 1);
                }
                // Single-input values come from the group's first row only. They are written after
                // the headings, into the same row.
                var firstItem = group.First();
                foreach (var column in singleColumns)
                {
                    SetCell(sheet.Cells[column.Item1 + (firstRow - 1).ToString(CultureInfo.InvariantCulture)], GetValue(firstItem, column.Item2), dateFormat);
                }
                // Each group's rows restart at firstRow on its own sheet, with no per-sheet row
                // limit.
                int rowNumber = firstRow;
                foreach (var row in group)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    WriteRow(sheet, detailColumns, row, rowNumber++, dateFormat);
                }
            }
            // With no rows and no template no sheet exists yet, so one empty sheet named after the
            // base name is added.
            if (package.Workbook.Worksheets.Count == 0)
            {
                package.Workbook.Worksheets.Add(baseName);
            }
            return package;
        }

        /// <summary>
        /// A printable PDF (A4 landscape, Helvetica) with the title, a heading line and one line per
        /// row, the columns separated by " | ", on as many pages as needed.
        /// </summary>
        public static byte[] ConvertListDataToPdf(List<Dictionary<string, dynamic>> data, string title, CancellationToken cancellationToken, string dateFormat)
        {
            var columns = GetColumns(data);
            // The heading line is the first line, so it appears only on the first page.
            var lines = new List<string> { string.Join(" | ", columns) };
            foreach (var row in data)
            {
                cancellationToken.ThrowIfCancellationRequested();
                lines.Add(string.Join(" | ", columns.Select(c => FormatValue(GetValue(row, c), dateFormat))));
            }
            return SimplePdf.Write(title ?? string.Empty, lines);
        }

        private static ExcelPackage OpenPackage(ExcelExportInfo exportInfo)
        {
            // A template is used only when the flag is set and a path is given; otherwise a new
            // empty workbook is returned.
            if (exportInfo.ExcelTemplateToUseExist && !string.IsNullOrEmpty(exportInfo.ExcelTemplateToUse))
            {
                // The template is read into memory; the file itself is never written.
                var stream = new MemoryStream(File.ReadAllBytes(exportInfo.ExcelTemplateToUse));
                return new ExcelPackage(stream);
            }
            return new ExcelPackage();
        }

        private static ExcelWorksheet GetOrAddSheet(ExcelPackage package, string name)
        {
            return package.Workbook.Worksheets[name] ?? package.Workbook.Worksheets.Add(name);
        }

        /// <summary>
        /// Excel sheet names: at most 31 characters, none of : \ / ? * [ ].
        /// </summary>
        private static string SheetName(string name)
        {
            // Example: "Q1/Q2 [draft]" becomes "Q1_Q2 _draft_", and a null or blank name becomes
            // "Sheet1".
            string cleaned = new string((name ?? string.Empty).Select(ch => ":\\/?*[]".IndexOf(ch) >= 0 ? '_' : ch).ToArray()).Trim();
            if (cleaned.Length == 0) cleaned = "Sheet1";
            return cleaned.Length > 31 ? cleaned.Substring(0, 31) : cleaned;
        }

        /// <summary>
        /// (Excel column letters, data column name, CIROption) for each exported column.
        /// </summary>
        private static List<Tuple<string, string, string>> GetExcelColumns(List<Dictionary<string, dynamic>> data, ExcelExportInfo exportInfo)
        {
            // An explicit ColumnList wins. Entries lacking an Excel column or an output name are
            // skipped, and letters are trimmed and upper-cased, so " b " targets column B.
            if (exportInfo.ColumnList != null && exportInfo.ColumnList.Count > 0)
            {
                return exportInfo.ColumnList
                    .Where(c => !string.IsNullOrEmpty(c.ExcelColumn) && !string.IsNullOrEmpty(c.OutputColumnName))
                    .Select(c => Tuple.Create(c.ExcelColumn.Trim().ToUpperInvariant(), c.OutputColumnName, c.CIROption))
                    .ToList();
            }
            // Otherwise columns get letters by position: the first key gets A and the 27th AA,
            // with no CIROption.
            return GetColumns(data).Select((name, index) => Tuple.Create(ExcelCellBase.GetAddressCol(index + 1), name, (string)null)).ToList();
        }

        private static void WriteHeadings(ExcelWorksheet sheet, List<Tuple<string, string, string>> columns, int row)
        {
            // A heading row below 1 is skipped, which happens when data starts at row 1.
            if (row < 1) return;
            foreach (var column in columns)
            {
                var cell = sheet.Cells[column.Item1 + row.ToString(CultureInfo.InvariantCulture)];
                cell.Value = column.Item2;
                cell.Style.Font.Bold = true;
            }
        }

        private static void WriteRow(ExcelWorksheet sheet, List<Tuple<string, string, string>> columns, Dictionary<string, dynamic> row, int rowNumber, string dateFormat)
        {
            foreach (var column in columns)
            {
                // The address is the column letters followed by the row number, for example "B"
                // and 7 give "B7".
                SetCell(sheet.Cells[column.Item1 + rowNumber.ToString(CultureInfo.InvariantCulture)], GetValue(row, column.Item2), dateFormat);
            }
        }

        private static void SetCell(ExcelRange cell, object value, string dateFormat)
        {
            // Values keep their type, so numbers and dates stay numeric in Excel; a missing column
            // writes null.
            cell.Value = value;
            // The number format is applied only to DateTime values, and only when a format is
            // given.
            if (value is DateTime && !string.IsNullOrEmpty(dateFormat))
            {
                cell.Style.Numberformat.Format = dateFormat;
            }
        }

        private static List<string> GetColumns(List<Dictionary<string, dynamic>> data)
        {
            var columns = new List<string>();
            foreach (var row in data)
            {
                foreach (var key in row.Keys)
                {
                    // Keeps first-seen order across rows: rows with keys a, b and then b, c give
                    // a, b, c.
                    if (!columns.Contains(key)) columns.Add(key);
                }
            }
            return columns;
        }

        private static object GetValue(Dictionary<string, dynamic> row, string column)
        {
            dynamic value;
            // A missing key gives null, which the callers treat as an empty field or cell.
            return row.TryGetValue(column, out value) ? (object)value : null;
        }

        private static string FormatValue(object value, string dateFormat)
        {
            // Null becomes empty text.
            if (value == null) return string.Empty;
            if (value is DateTime dateTime)
            {
                return string.IsNullOrEmpty(dateFormat)
                    ? dateTime.ToString(CultureInfo.InvariantCulture)
                    : dateTime.ToString(dateFormat, CultureInfo.InvariantCulture);
            }
            // Invariant culture keeps number text the same on every server, so 1.5 stays "1.5".
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        private static string EscapeCsv(string value)
        {
            if (value == null) return string.Empty;
            // Fields with a comma, quote or line break are wrapped in quotes, with inner quotes
            // doubled: say "hi" becomes "say ""hi""".
            if (value.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0)
            {
                return "\"" + value.Replace("\"", "\"\"") + "\"";
            }
            return value;
        }

        /// <summary>
        /// Writes a text-only PDF: Helvetica 9 pt lines on A4 landscape pages, the title in bold on
        /// each page. Text outside Latin-1 is shown as "?".
        /// </summary>
        private static class SimplePdf
        {
            /// <summary>
            /// A4 landscape in PDF points, 1/72 inch each, so the 36-point margin is half an inch.
            /// </summary>
            private const int PageWidth = 842;
            private const int PageHeight = 595;
            private const int Margin = 36;
            private const int LineHeight = 12;
            private const int MaxChars = 150;

            public static byte[] Write(string title, List<string> lines)
            {
                // (595 − 72 − 24) / 12 = 41 lines fit on a page after the margins and the title
                // gap; for example, 100 rows plus the heading line make 101 lines on pages of 41,
                // 41 and 19.
                int linesPerPage = (PageHeight - 2 * Margin - 2 * LineHeight) / LineHeight;
                var pages = new List<List<string>>();
                for (int i = 0; i < lines.Count; i += linesPerPage)
                {
                    pages.Add(lines.Skip(i).Take(linesPerPage).ToList());
                }
                // Ensures at least one page.
                if (pages.Count == 0) pages.Add(new List<string>());

                // Objects: 1 catalog, 2 pages, 3 font, 4 bold font, then a page and its content
                // stream for each page.
                var objects = new List<string>();
                // Page i is object 5 + 2i and its content stream is 6 + 2i, matching the order in
                // which objects are added below; inserting an object earlier in the list shifts
                // every number.
                var kids = string.Join(" ", pages.Select((p, i) => (5 + 2 * i) + " 0 R"));
                objects.Add("<< /Type /Catalog /Pages 2 0 R >>");
                objects.Add(string.Format(CultureInfo.InvariantCulture, "<< /Type /Pages /Kids [{0}] /Count {1} >>", kids, pages.Count));
                objects.Add("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>");
                objects.Add("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold /Encoding /WinAnsiEncoding >>");
                for (int i = 0; i < pages.Count; i++)
                {
                    var content = new StringBuilder();
                    int y = PageHeight - Margin;
                    // PDF y coordinates count up from the bottom. The title sits at 559, the first
                    // line at 535, and the 41st line at 55, still above the bottom margin.
                    content.AppendFormat(CultureInfo.InvariantCulture, "BT /F2 11 Tf {0} {1} Td ({2}) Tj ET\n", Margin, y, Escape(title));
                    y -= 2 * LineHeight;
                    foreach (var line in pages[i])
                    {
                        // Lines over 150 characters are cut to 147 plus "...", since the page does
                        // not wrap text.
                        string text = line.Length > MaxChars ? line.Substring(0, MaxChars - 3) + "..." : line;
                        content.AppendFormat(CultureInfo.InvariantCulture, "BT /F1 9 Tf {0} {1} Td ({2}) Tj ET\n", Margin, y, Escape(text));
                        y -= LineHeight;
                    }
                    string stream = content.ToString();
                    objects.Add(string.Format(CultureInfo.InvariantCulture,
                        "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {0} {1}] /Resources << /Font << /F1 3 0 R /F2 4 0 R >> >> /Contents {2} 0 R >>",
                        PageWidth, PageHeight, 6 + 2 * i));
                    // Length is the byte count in Latin-1, the encoding the file is written in;
                    // Escape has already turned every character above 255 into "?", so each
                    // character is one byte.
                    objects.Add(string.Format(CultureInfo.InvariantCulture, "<< /Length {0} >>\nstream\n{1}endstream", Latin1.GetByteCount(stream), stream));
                }

                using (var ms = new MemoryStream())
                {
                    var offsets = new List<long>();
                    WriteText(ms, "%PDF-1.4\n");
                    for (int i = 0; i < objects.Count; i++)
                    {
                        // Each object's byte offset is recorded before it is written, for the
                        // cross-reference table.
                        offsets.Add(ms.Position);
                        WriteText(ms, string.Format(CultureInfo.InvariantCulture, "{0} 0 obj\n{1}\nendobj\n", i + 1, objects[i]));
                    }
                    long xref = ms.Position;
                    var trailer = new StringBuilder();
                    // The table starts with the free entry for object 0, so its size is the object
                    // count plus one.
                    trailer.AppendFormat(CultureInfo.InvariantCulture, "xref\n0 {0}\n0000000000 65535 f \n", objects.Count + 1);
                    foreach (var offset in offsets)
                    {
                        // Offsets are padded to ten digits, giving the fixed 20-byte width of each
                        // entry.
                        trailer.AppendFormat(CultureInfo.InvariantCulture, "{0:D10} 00000 n \n", offset);
                    }
                    // startxref holds the byte position where the xref table begins.
                    trailer.AppendFormat(CultureInfo.InvariantCulture, "trailer\n<< /Size {0} /Root 1 0 R >>\nstartxref\n{1}\n%%EOF\n", objects.Count + 1, xref);
                    WriteText(ms, trailer.ToString());
                    return ms.ToArray();
                }
            }

            private static readonly Encoding Latin1 = Encoding.GetEncoding("ISO-8859-1");

            private static void WriteText(Stream stream, string text)
            {
                byte[] bytes = Latin1.GetBytes(text);
                stream.Write(bytes, 0, bytes.Length);
            }

            private static string Escape(string text)
            {
                var builder = new StringBuilder(text.Length);
                foreach (char c in text)
                {
                    // Backslashes and parentheses are escaped because they delimit PDF literal
                    // strings, and line breaks and tabs become spaces.
                    if (c == '\\' || c == '(' || c == ')') builder.Append('\\').Append(c);
                    else if (c == '\r' || c == '\n' || c == '\t') builder.Append(' ');
                    else if (c > 255) builder.Append('?');
                    else builder.Append(c);
                }
                return builder.ToString();
            }
        }
    }
}
