/*
 * Tests two upload checks in a temporary folder that each test gets and Dispose deletes. The first
 * sends one chunk whose FileGuid climbs out of the upload folder through
 * MediaUploadService.ProcessChunkAsync and expects a failed result with no file written outside.
 * The second writes content to .tmp files and expects FileUtils to accept the type it detects from
 * the content only for a matching file extension.
 */
using Microsoft.AspNetCore.Http;
using NorraRia.Datas.Common.Middleware.Medias.Implementations;
using NorraRia.Datas.Common.Utilities;
using NorraRia.Models.Upload;
using Xunit;

namespace BackEnd.Tests
{
    public class MediaTests : IDisposable
    {
        private readonly string _dir = Directory.CreateTempSubdirectory("media-tests").FullName;

        public void Dispose() => Directory.Delete(_dir, true);

        /// <summary>
        /// Every dependency except the logger is null, so ProcessChunkAsync must reach its result
        /// in this test without touching them.
        /// </summary>
        private static MediaUploadService NewUploadService() =>
            new MediaUploadService(null!, null!, null!, null!, null!, Microsoft.Extensions.Logging.Abstractions.NullLogger<MediaUploadService>.Instance);

        private static IFormFile Chunk(string text)
        {
            var bytes = System.Text.Encoding.ASCII.GetBytes(text);
            // A one-chunk form file with form field "file" and file name "blob".
            return new FormFile(new MemoryStream(bytes), 0, bytes.Length, "file", "blob");
        }

        [Fact]
        public async Task AChunkWhoseIdLeavesTheUploadFolderIsRefused()
        {
            var uploads = Directory.CreateDirectory(Path.Combine(_dir, "uploads")).FullName;
            var result = await NewUploadService().ProcessChunkAsync(Chunk("x"), new ChunkMetadata { FileGuid = "../escaped", FileName = "a.jpg", Index = 0, TotalCount = 1 }, uploads);

            Assert.False(result.Success);
            // Joined onto the uploads folder, "../escaped" would land in _dir, so no escaped.tmp
            // there shows nothing was written.
            Assert.False(File.Exists(Path.Combine(_dir, "escaped.tmp")));
        }

        [Fact]
        public void AnUploadIsAcceptedOnlyWhenItsContentMatchesItsExtension()
        {
            var png = Path.Combine(_dir, "upload1.tmp");
            // The .tmp name gives no hint, so only the bytes can decide the detected type.
            File.WriteAllBytes(png, new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 13, 0x49, 0x48, 0x44, 0x52 });
            var text = Path.Combine(_dir, "upload2.tmp");
            File.WriteAllText(text, "just some words");

            Assert.True(FileUtils.CheckMimeTypeValid(FileUtils.GetMimeFromFile(png), "logo.png"));
            Assert.False(FileUtils.CheckMimeTypeValid(FileUtils.GetMimeFromFile(png), "report.pdf"));
            Assert.True(FileUtils.CheckMimeTypeValid(FileUtils.GetMimeFromFile(text), "notes.txt"));
            Assert.False(FileUtils.CheckMimeTypeValid(FileUtils.GetMimeFromFile(text), "photo.jpg"));
        }
    }
}
