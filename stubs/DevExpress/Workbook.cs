// Stand-in for DevExpress's Spreadsheet Workbook (the library is not served here): the workbook is
// read with ClosedXML, and a range is exported as a PNG of its cell texts drawn with SkiaSharp.
using ClosedXML.Excel;
using SkiaSharp;

namespace DevExpress.Spreadsheet
{
    public enum DocumentFormat { Xlsx }

    public enum ImageFileFormat { Png }

    public class Workbook : IDisposable
    {
        private XLWorkbook? _workbook;

        /// <summary>
        /// Before LoadDocument, the collection in this stub is empty and ActiveWorksheet is null,
        /// unlike DevExpress, where a new workbook already holds one worksheet.
        /// </summary>
        public WorksheetCollection Worksheets { get; private set; } = new WorksheetCollection(new List<Worksheet>(), null);

        public void LoadDocument(string path, DocumentFormat format)
        {
            _workbook?.Dispose();
            _workbook = new XLWorkbook(path);
            var sheets = _workbook.Worksheets.Select(w => new Worksheet(w)).ToList();
            Worksheets = new WorksheetCollection(sheets, sheets.FirstOrDefault(s => s.Sheet.TabActive) ?? sheets.FirstOrDefault());
        }

        public void Dispose()
        {
            _workbook?.Dispose();
            _workbook = null;
        }
    }

    public class WorksheetCollection
    {
        private readonly List<Worksheet> _sheets;

        internal WorksheetCollection(List<Worksheet> sheets, Worksheet? active)
        {
            _sheets = sheets;
            ActiveWorksheet = active!;
        }

        public int Count => _sheets.Count;
        public Worksheet this[int index] => _sheets[index];
        public Worksheet ActiveWorksheet { get; }
    }

    public class Worksheet
    {
        internal Worksheet(IXLWorksheet sheet)
        {
            Sheet = sheet;
            Range = new RangeAccessor(a => new CellRange(sheet.Range(a)));
            Cells = new CellAccessor(a => new Cell(sheet.Cell(a)));
        }

        internal IXLWorksheet Sheet { get; }
        public string Name => Sheet.Name;
        public RangeAccessor Range { get; }
        public CellAccessor Cells { get; }
        public CellRange this[string reference] => Range[reference];
    }

    public class RangeAccessor
    {
        private readonly Func<string, CellRange> _get;
        internal RangeAccessor(Func<string, CellRange> get) => _get = get;
        public CellRange this[string reference] => _get(reference);
    }

    public class CellAccessor
    {
        private readonly Func<string, Cell> _get;
        internal CellAccessor(Func<string, Cell> get) => _get = get;
        public Cell this[string address] => _get(address);
    }

    public class CellRange
    {
        private readonly IXLRange _range;

        internal CellRange(IXLRange range) => _range = range;

        public int ColumnCount => _range.ColumnCount();
        public int RowCount => _range.RowCount();

        /// <summary>
        /// Row and column are counted from 0 inside the range.
        /// </summary>
        public Cell this[int row, int column] => new Cell(_range.Cell(row + 1, column + 1));

        /// <summary>
        /// Draws the range as a grid of its displayed cell texts, black on white.
        /// </summary>
        public void ExportToImage(string path, ImageFileFormat format)
        {
            // This stub ignores cell formatting and merged cells and always uses a fixed 14-pixel
            // default font, unlike DevExpress, which renders the range with its fonts, fills,
            // borders and merges.
            const float pad = 6, fontSize = 14;
            using var font = new SKFont(SKTypeface.Default, fontSize);
            var texts = new string[RowCount, ColumnCount];
            var widths = new float[ColumnCount];
            for (int r = 0; r < RowCount; r++)
                for (int c = 0; c < ColumnCount; c++)
                {
                    texts[r, c] = this[r, c].DisplayText;
                    widths[c] = Math.Max(widths[c], font.MeasureText(texts[r, c]) + 2 * pad);
                }
            float rowHeight = fontSize + 2 * pad;
            int width = Math.Max(1, (int)Math.Ceiling(widths.Sum())), height = Math.Max(1, (int)Math.Ceiling(rowHeight * RowCount));
            using var bitmap = new SKBitmap(width + 1, height + 1);
            using (var canvas = new SKCanvas(bitmap))
            using (var ink = new SKPaint { Color = SKColors.Black, IsAntialias = true })
            using (var grid = new SKPaint { Color = SKColors.LightGray, Style = SKPaintStyle.Stroke })
            {
                canvas.Clear(SKColors.White);
                for (int r = 0; r < RowCount; r++)
                {
                    float x = 0, y = r * rowHeight;
                    for (int c = 0; c < ColumnCount; c++)
                    {
                        canvas.DrawRect(x, y, widths[c], rowHeight, grid);
                        canvas.DrawText(texts[r, c], x + pad, y + pad + fontSize * 0.85f, SKTextAlign.Left, font, ink);
                        x += widths[c];
                    }
                }
            }
            using var data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
            using var stream = File.Create(path);
            data.SaveTo(stream);
        }
    }

    public class Cell
    {
        private readonly IXLCell _cell;

        internal Cell(IXLCell cell) => _cell = cell;

        public CellValue Value => new CellValue(_cell.IsEmpty());
        public string DisplayText => _cell.GetFormattedString();
    }

    /// <summary>
    /// Here a cell value carries only IsEmpty, unlike DevExpress's CellValue, which also gives the
    /// cell's typed value.
    /// </summary>
    public readonly record struct CellValue(bool IsEmpty);
}
