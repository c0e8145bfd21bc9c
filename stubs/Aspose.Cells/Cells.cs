// Plain stand-in for the Aspose.Cells renderer (a paid licence, not used): it opens an .xlsx
// through NPOI and draws the cells of a sheet as a grid into an image file. Only the members
// the program calls are here.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Aspose.Cells.Rendering;
using NPOI.SS.UserModel;
using NPOI.SS.Util;
using NPOI.XSSF.UserModel;

namespace Aspose.Cells
{
    public enum PrintingPageType
    {
        Default,
        IgnoreBlank,
        IgnoreStyle
    }

    public class Workbook
    {
        public Workbook(string file)
        {
            using (var stream = File.OpenRead(file))
            {
                // Only .xlsx opens here, through NPOI; Aspose.Cells also reads other workbook
                // formats such as .xls and .csv.
                var workbook = new XSSFWorkbook(stream);
                for (int i = 0; i < workbook.NumberOfSheets; i++)
                {
                    Worksheets.Add(new Worksheet(workbook.GetSheetAt(i)));
                }
            }
        }

        public List<Worksheet> Worksheets { get; } = new List<Worksheet>();
    }

    public class Worksheet
    {
        internal Worksheet(ISheet sheet)
        {
            Sheet = sheet;
        }

        internal ISheet Sheet { get; }

        public PageSetup PageSetup { get; } = new PageSetup();
    }

    /// <summary>Margins in centimetres around the drawn grid.</summary>
    public class PageSetup
    {
        public double LeftMargin { get; set; } = 1.8;
        public double RightMargin { get; set; } = 1.8;
        public double TopMargin { get; set; } = 2.5;
        public double BottomMargin { get; set; } = 2.5;
    }
}

namespace Aspose.Cells.Rendering
{
    public class ImageOrPrintOptions
    {
        public ImageFormat ImageFormat { get; set; }
        public bool OnePagePerSheet { get; set; }
        public PrintingPageType PrintingPage { get; set; }
    }

    public class SheetRender
    {
        private const int Padding = 8;
        private readonly Worksheet worksheet;

        public SheetRender(Worksheet worksheet, ImageOrPrintOptions options)
        {
            this.worksheet = worksheet;
        }

        /// <summary>Draws the whole sheet (one page) as a PNG grid of its cells.</summary>
        public void ToImage(int pageIndex, string fileName)
        {
            ISheet sheet = worksheet.Sheet;
            var formatter = new DataFormatter();
            var rows = new List<string[]>();
            for (int r = 0; r <= sheet.LastRowNum; r++)
            {
                IRow row = sheet.GetRow(r);
                rows.Add(row == null ? new string[0] : Enumerable.Range(0, Math.Max((int)row.LastCellNum, 0)).Select(c => formatter.FormatCellValue(row.GetCell(c))).ToArray());
            }
            int columns = Math.Max(1, rows.Max(r => (int?)r.Length) ?? 1);
            var merged = Enumerable.Range(0, sheet.NumMergedRegions).Select(sheet.GetMergedRegion).ToList();
            using (var font = new Font("WenQuanYi Micro Hei", 11f))
            using (var measure = Graphics.FromImage(new Bitmap(1, 1)))
            {
                var widths = new int[columns];
                for (int r = 0; r < rows.Count; r++)
                {
                    for (int c = 0; c < rows[r].Length; c++)
                    {
                        if (!merged.Any(m => m.IsInRange(r, c) && m.FirstColumn != m.LastColumn))
                        {
                            widths[c] = Math.Max(widths[c], (int)measure.MeasureString(rows[r][c], font).Width + 2 * Padding);
                        }
                    }
                }
                foreach (CellRangeAddress region in merged.Where(m => m.FirstRow < rows.Count && m.FirstColumn < rows[m.FirstRow].Length))
                {
                    int last = Math.Min(region.LastColumn, columns - 1);
                    int missing = (int)measure.MeasureString(rows[region.FirstRow][region.FirstColumn], font).Width + 2 * Padding - widths.Skip(region.FirstColumn).Take(last - region.FirstColumn + 1).Sum();
                    widths[last] += Math.Max(missing, 0);
                }
                int rowHeight = font.Height + 2 * Padding;
                int left = Pixels(worksheet.PageSetup.LeftMargin), top = Pixels(worksheet.PageSetup.TopMargin);
                int width = left + Math.Max(widths.Sum(), 1) + Pixels(worksheet.PageSetup.RightMargin) + 1;
                int height = top + rows.Count * rowHeight + Pixels(worksheet.PageSetup.BottomMargin) + 1;
                using (var bitmap = new Bitmap(width, height))
                using (var graphics = Graphics.FromImage(bitmap))
                {
                    graphics.Clear(Color.White);
                    for (int r = 0; r < rows.Count; r++)
                    {
                        for (int c = 0; c < columns; c++)
                        {
                            CellRangeAddress region = merged.FirstOrDefault(m => m.IsInRange(r, c));
                            if (region != null && (region.FirstRow != r || region.FirstColumn != c))
                            {
                                continue;
                            }
                            int lastColumn = region == null ? c : Math.Min(region.LastColumn, columns - 1);
                            int lastRow = region == null ? r : Math.Min(region.LastRow, rows.Count - 1);
                            var box = new Rectangle(left + widths.Take(c).Sum(), top + r * rowHeight,
                                widths.Skip(c).Take(lastColumn - c + 1).Sum(), (lastRow - r + 1) * rowHeight);
                            graphics.DrawRectangle(Pens.Black, box);
                            string text = c < rows[r].Length ? rows[r][c] : "";
                            graphics.DrawString(text, font, Brushes.Black, box, new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center });
                        }
                    }
                    // This stub always saves one PNG of the whole sheet, ignoring pageIndex and
                    // the options, unlike Aspose.Cells, which renders the requested page in the
                    // format the options name.
                    bitmap.Save(fileName, ImageFormat.Png);
                }
            }
        }

        private static int Pixels(double centimetres) => (int)(centimetres * 96 / 2.54);
    }
}
