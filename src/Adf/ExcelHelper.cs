using System;
using System.IO;
using System.Windows.Forms;
using CYQ.Data.Table;
using NPOI.SS.Util;
using NPOI.XSSF.UserModel;

namespace Adf.Core.Util
{
    /// <summary>Writes tables into .xlsx files in the upload folder beside the program.</summary>
    public static class ExcelHelper
    {
        /// <summary>One sheet: the caption row when given, the header, the rows. filepath gets the file's name within upload/.</summary>
        public static void ToSaveExcel(MDataTable table, string fileName, string sheetName, string caption, ref string filepath)
        {
            var workbook = new XSSFWorkbook();
            WriteSheet(workbook, table, sheetName, caption);
            filepath = Save(workbook, fileName);
        }

        /// <summary>
        /// Gives the same output as ToSaveExcel.
        /// </summary>
        public static void ToSaveExcel2(MDataTable table, string fileName, string sheetName, string caption, ref string filepath)
        {
            ToSaveExcel(table, fileName, sheetName, caption, ref filepath);
        }

        /// <summary>Sheet 0 the summary (with the caption), sheet 1 the detail.</summary>
        public static void ToExcelmian(MDataTable summary, MDataTable detail, string fileName, string sheetName, ref string filepath, string caption)
        {
            var workbook = new XSSFWorkbook();
            WriteSheet(workbook, summary, sheetName, caption);
            // The detail sheet is named after the summary sheet plus a fixed suffix, so the two
            // names never clash. It has no caption row.
            WriteSheet(workbook, detail, sheetName + "明细", "");
            filepath = Save(workbook, fileName);
        }

        private static void WriteSheet(XSSFWorkbook workbook, MDataTable table, string sheetName, string caption)
        {
            var sheet = workbook.CreateSheet(sheetName);
            int rowIndex = 0;
            // columns is at least 1, so the merge range below never ends before column 0, and a
            // table with no columns still gets its caption cell.
            int columns = Math.Max(table.Columns.Count, 1);
            if (!string.IsNullOrEmpty(caption))
            {
                sheet.CreateRow(rowIndex++).CreateCell(0).SetCellValue(caption);
                if (columns > 1)
                {
                    // The caption is always row 0, because rowIndex started at 0. The merge spans
                    // the table's full width.
                    sheet.AddMergedRegion(new CellRangeAddress(0, 0, 0, columns - 1));
                }
            }
            var header = sheet.CreateRow(rowIndex++);
            for (int c = 0; c < table.Columns.Count; c++)
            {
                header.CreateCell(c).SetCellValue(table.Columns[c]);
            }
            foreach (MDataRow row in table.Rows)
            {
                var line = sheet.CreateRow(rowIndex++);
                for (int c = 0; c < table.Columns.Count; c++)
                {
                    // Every cell is written as text, and a null or missing value becomes "".
                    // Numbers therefore land in the sheet as text cells, not numeric ones.
                    line.CreateCell(c).SetCellValue(row.Get<string>(table.Columns[c], ""));
                }
            }
        }

        private static string Save(XSSFWorkbook workbook, string fileName)
        {
            string folder = Application.StartupPath + "/upload/";
            Directory.CreateDirectory(folder);
            // A millisecond timestamp goes between the name and the extension, so repeated exports
            // of one fileName do not overwrite each other. For example, report.xlsx becomes
            // report, then 17 digits, then .xlsx.
            string name = Path.GetFileNameWithoutExtension(fileName) + DateTime.Now.ToString("yyyyMMddHHmmssfff") + Path.GetExtension(fileName);
            using (var stream = File.Create(folder + name))
            {
                workbook.Write(stream);
            }
            return name;
        }
    }
}
