// Stand-in for DevExpress's PdfDocumentProcessor (the library is not served here): loads a PDF and
// renders a page to an image, handed on to PDFtoImage (PDFium) and SkiaSharp.
using System.Drawing.Imaging;
using SkiaSharp;

namespace DevExpress.Pdf
{
    public class PdfDocumentProcessor : IDisposable
    {
        private byte[]? _pdf;

        public PdfDocument Document { get; private set; } = new PdfDocument(0);

        /// <summary>
        /// Reads the whole file, so the file is not held open afterwards.
        /// </summary>
        public void LoadDocument(string path, bool detachStreamAfterLoadComplete)
        {
            _pdf = File.ReadAllBytes(path);
            Document = new PdfDocument(PDFtoImage.Conversion.GetPageCount(_pdf));
        }

        /// <summary>
        /// Renders page pageNumber (from 1) with its longest side largestEdgeLength pixels long.
        /// </summary>
        public PdfPageBitmap CreateBitmap(int pageNumber, int largestEdgeLength)
        {
            if (_pdf == null)
                throw new InvalidOperationException("No document is loaded.");
            var size = PDFtoImage.Conversion.GetPageSize(_pdf, pageNumber - 1);
            var options = size.Width >= size.Height
                ? new PDFtoImage.RenderOptions(Width: largestEdgeLength, WithAspectRatio: true)
                : new PDFtoImage.RenderOptions(Height: largestEdgeLength, WithAspectRatio: true);
            return new PdfPageBitmap(PDFtoImage.Conversion.ToImage(_pdf, pageNumber - 1, options: options));
        }

        public void Dispose()
        {
            _pdf = null;
        }
    }

    public class PdfDocument
    {
        public PdfDocument(int pageCount)
        {
            Pages = Enumerable.Range(1, pageCount).Select(n => new PdfPage(n)).ToList();
        }

        public IList<PdfPage> Pages { get; }
    }

    public record PdfPage(int Number);

    /// <summary>
    /// A rendered page, saved in the format asked for.
    /// </summary>
    public sealed class PdfPageBitmap : IDisposable
    {
        private readonly SKBitmap _bitmap;

        internal PdfPageBitmap(SKBitmap bitmap)
        {
            _bitmap = bitmap;
        }

        public int Width => _bitmap.Width;
        public int Height => _bitmap.Height;

        public void Save(string path, ImageFormat format)
        {
            var skFormat = format.Guid == ImageFormat.Png.Guid ? SKEncodedImageFormat.Png : SKEncodedImageFormat.Jpeg;
            using var data = _bitmap.Encode(skFormat, 90);
            using var stream = File.Create(path);
            data.SaveTo(stream);
        }

        public void Dispose() => _bitmap.Dispose();
    }
}
