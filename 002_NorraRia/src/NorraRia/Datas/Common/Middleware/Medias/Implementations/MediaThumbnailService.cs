/*
 * Generates and records thumbnails for media items. It resolves an item's file under the media
 * "videos" folder, renders a PDF's first page to a JPEG when needed, and asks IThumbnailService
 * for a thumbnail at most 256 pixels on each side. It then writes the duration and original size
 * back through the repository. For PNG and JPEG files it also looks up a size cap from the item's
 * ancestor folders and, when the image exceeds it, rewrites the image file itself smaller, parking
 * the original in a "temp" subfolder until the rewrite succeeds or is undone. Rewritten files keep
 * the source's last-write time, and separate read-only methods locate or base64-encode an existing
 * thumbnail for serving.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using NorraRia.Datas.Common.Middleware.Medias.Interfaces;
using NorraRia.Datas.Configuration.Interfaces;
using NorraRia.Datas.Databases.Medias.Interfaces;
using NorraRia.Datas.Common.Medias.Interfaces;
using NorraRia.Models.Medias;
using System.Drawing.Imaging;
using System.Drawing;
using DevExpress.Pdf;
using System.Linq;
using System.IO;
using NorraRia.Datas.Common.Utilities;
using QuaviZo.sources;

namespace NorraRia.Datas.Common.Middleware.Medias.Implementations
{
	public class forSubdir
	{
		public string listSubDirs = "";
		public List<int> ids = new List<int>();
	}

	/// <summary>
	/// Implementation of IMediaThumbnailService - handles updating thumbnail info in MediaItems
	/// </summary>
	public class MediaThumbnailService : IMediaThumbnailService
	{
		private readonly IMediaItemRepository _mediaItemRepository;
		private readonly ITVToolsConfiguration _configuration;
		private readonly ILogger<MediaThumbnailService> _logger;
		private readonly IThumbnailService _thumbnailService;
		private readonly IMediaInfoService _mediaInfoService;
		private readonly IMediaLibraryService _mediaLibraryService;

		public MediaThumbnailService(
			IMediaItemRepository mediaItemRepository,
			ITVToolsConfiguration configuration,
			IThumbnailService thumbnailService,
			IMediaInfoService mediaInfoService,
			IMediaLibraryService mediaLibraryService,
			ILogger<MediaThumbnailService> logger)
		{
			_mediaItemRepository = mediaItemRepository;
			_configuration = configuration;
			_thumbnailService = thumbnailService;
			_mediaInfoService = mediaInfoService;
			_mediaLibraryService = mediaLibraryService;
			_logger = logger;
		}

		/// <summary>
		/// Updates thumbnail for a media item by its file ID
		/// </summary>
		public async Task<bool> UpdateThumbnailFromIdAsync(int fileId, int idUser)
		{
			try
			{
				AjouteDebug("updateThumbnailFromId fileId="+fileId.ToString());
				var mi = await _mediaItemRepository.GetByIdAsync(fileId);
				if (mi != null)
				{
					mi.putArgument();

					// The library returns a path relative to the videos folder; a trailing
					// backslash is trimmed so that prefixing mediasDir and "\videos\" yields a
					// file path, e.g. "a\clip.mp4\" becomes mediasDir + "\videos\a\clip.mp4".
					var sFileNameFromId = await _mediaLibraryService.GetFullMediaItemNameAsync(fileId,"");
					string folder = sFileNameFromId;
					folder = folder.TrimEnd('\\');

					string filename = AppConfig.Configuration.mediasDir+"\\videos\\" + folder;
					AjouteDebug("updateThumbnailFromId filename="+filename);
					var resultThumb=await UpdateThumbnailAsync(mi,filename, idUser);
					return resultThumb;
				}
				else
				{
					AjouteDebug("updateThumbnailFromId cannot find mi");
				}
			}
			catch (Exception ex)
			{
				AjouteDebug("updateThumbnailFromId Exception error:"+ex.Message);
			}
			// Reached when the item is missing or any step threw; exceptions are logged, not
			// rethrown.
			return false;
		}

		/// <summary>
		/// Runs the full update for one file: builds the thumbnail, stores duration and original
		/// size, caps oversized PNG/JPEG images to the ancestor folder limit, then saves the item
		/// with UpdateAsync.
		/// </summary>
		public async Task<bool> UpdateThumbnailAsync(MediaItems mi, string res, int idUser)
		{
			AjouteDebug("updateThumbnail P1 res="+res);
			string tempfileOrigine = res;
			// For a PDF, the rendered first page becomes the thumbnail source, while res is still
			// used for naming and extension checks; if rendering fails, the PDF path itself is
			// passed on.
			if (System.IO.Path.GetExtension(res) == ".pdf")
			{
				var finalpdf = ThumbnailTempNames.getVignetteVideoTempNameOriginalSize(res);
				if (GeneratePdfThumbnail(res, finalpdf))
				{
					tempfileOrigine = finalpdf;
				}
			}
			AjouteDebug("updateThumbnail P2 res="+res);
			string path1 = ThumbnailTempNames.getVignetteVideoTempName(res, true);

			AjouteDebug("updateThumbnail P3 res="+res);
			customIO.creeTousDirectory(path1);

			AjouteDebug("updateThumbnail P4 res="+res);
			// The same 256 bound is applied to width and height.
			const int longmax = 256;
			var tr = await _thumbnailService.GenerateThumbnailAsync(tempfileOrigine, path1, longmax, longmax);
			// A null result stops the method before any field of mi is changed or saved.
			if (tr == null)
			{
				AjouteDebug("updateThumbnail cannot get ThumbnailResult");
				return false;
			}
			AjouteDebug("updateThumbnail P5 tr.DurationInSeconds="+tr.DurationInSeconds.ToString());
			int duration = 0;
			if (tr.DurationInSeconds != null)
			{
				// The nullable value is cast to int before multiplying, so whole seconds become
				// milliseconds, e.g. 42 becomes 42000.
				duration = (int)tr.DurationInSeconds * 1000;
			}
			else
			{
				duration = 0;
			}
			string ext = System.IO.Path.GetExtension(res);
			AjouteDebug("updateThumbnail duration="+duration.ToString()+" ext="+ext+" tr="+NorraRia.Datas.Common.Utilities.SerializationUtils.SerializeObject(tr));
			// A nonzero duration is also written as text to a side file next to the media, in a
			// "temp" subfolder.
			if (duration != 0)
			{
				try
				{
					var filename = System.IO.Path.GetFileName(res);
					int pos = filename.LastIndexOf('.');
					// For res "...\a\clip.mp4" this gives "...\a\temp\clip_mp4.txt"; a file name
					// with no dot makes Substring throw, which the catch below logs.
					string path2 = System.IO.Path.GetDirectoryName(res) + "\\temp\\" + filename.Substring(0, pos) + "_" + filename.Substring(pos + 1) + ".txt";
					StreamWriter SW;
					SW = File.CreateText(path2);
					SW.Write(duration.ToString());
					SW.Close();

					FileInfo f1 = new System.IO.FileInfo(res);
					FileInfo f2 = new System.IO.FileInfo(path2);
					// The side file takes the media file's last-write time.
					f2.LastWriteTime = f1.LastWriteTime;
				}
				catch (Exception ex)
				{
					AjouteDebug("Error creating duration file: " + ex.Message);
				}
			}
			mi.duration = duration;

			// Stores the source's original dimensions, not the 256-pixel thumbnail's, so the
			// resize checks below compare against the real image size.
			mi.sizex = tr.OriginalWidth;
			mi.sizey = tr.OriginalHeight;

			// Only ".png" and ".jpg" (case-insensitive) are capped; mi.level is passed as the id
			// of the folder whose limit applies.
			if ((ext.ToLower() == ".png") || (ext.ToLower() == ".jpg"))
			{
				int maxW, maxH;
				(maxW, maxH) = await FindMaxWidthAndHeightAsync(mi.level);
				AjouteDebug("findMaxWithAndHeight:"+maxW.ToString()+"x"+maxH.ToString());
				// Backup location while the image is rewritten, e.g.
				// "...\a\temp\photo_original.jpg".
				var final = Path.GetDirectoryName(res)+"\\temp\\"+Path.GetFileNameWithoutExtension(res)+"_original"+Path.GetExtension(res);
				
				 var mimeType = Utilities.MimeTypeHelper.GetMimeFromFile(res);
				 AjouteDebug("ext="+ext+" mimeType="+mimeType);

				// A ".jpg" whose detected type is "image/x-png" is re-encoded first; that step may
				// already shrink mi.sizex/sizey, so the check below can then find nothing to do.
				if ((ext.ToLower() == ".jpg") && (mimeType == "image/x-png"))
				{
					await HandleProgressiveJpeg(mi, res, final, maxW, maxH);
				}
				
				// A (0,0) result means no cap was found, and the image is left as is.
				if ((maxW != 0) && (maxH != 0))
				{
					if ((mi.sizex > maxW)||(mi.sizey > maxH))
					{
						await ResizeImageIfNeeded(mi, res, final, maxW, maxH);
					}
				}
			}

			AjouteDebug("updateThumbnail avant size="+mi.sizex.ToString()+"x"+mi.sizey.ToString());
			var resUpd =await _mediaItemRepository.UpdateAsync(mi, idUser, false);

			return true;
		}

		/// <summary>
		/// Walks up the folder chain through each item's level until a folder with dirType 1 has a
		/// nonzero size. Example: dir 12 (dirType 1, 0x0, level 5) recurses to dir 5 (dirType 1,
		/// 1920x1080), which returns (1920,1080). A non-dirType-1 item, a missing item, or level 0
		/// ends the walk with (0,0).
		/// </summary>
		public async Task<(int maxW, int maxH)> FindMaxWidthAndHeightAsync(int dirID, int depth = 0)
		{
			AjouteDebug($"FindMaxWidthAndHeightAsync START dirID={dirID} depth={depth}");
			// Bounds the recursion to 51 levels, so a level chain that loops back on itself ends
			// with (0,0).
			if (depth > 50)
			{
				AjouteDebug($"FindMaxWidthAndHeightAsync ABORT: max depth reached dirID={dirID}");
				return (0, 0);
			}
			if (dirID == 0)
			{
				AjouteDebug("FindMaxWidthAndHeightAsync dirID=0, returning (0,0)");
				return (0, 0);
			}
			AjouteDebug($"FindMaxWidthAndHeightAsync calling GetByIdAsync dirID={dirID}");
			var mi = await _mediaItemRepository.GetByIdAsync(dirID);
			AjouteDebug($"FindMaxWidthAndHeightAsync GetByIdAsync returned mi={mi?.Compteur} name={mi?.name}");
			if (mi != null)
			{
				if (mi.dirType == 1)
				{
					if ((mi.sizex != 0) || (mi.sizey != 0))
					{
						AjouteDebug($"FindMaxWidthAndHeightAsync FOUND size={mi.sizex}x{mi.sizey} at dirID={dirID}");
						return (mi.sizex, mi.sizey);
					}
					else if (mi.level != 0)
					{
						AjouteDebug($"FindMaxWidthAndHeightAsync recursing to parent level={mi.level}");
						var parentresult = await FindMaxWidthAndHeightAsync(mi.level, depth + 1);
						return parentresult;
					}
				}
			}
			AjouteDebug($"FindMaxWidthAndHeightAsync END dirID={dirID} returning (0,0)");
			return (0, 0);
		}

		/// <summary>
		/// Renders page 1 of the PDF with a size parameter of 1920 and saves it as JPEG at
		/// outputPath, giving it the PDF's last-write time. Returns false and logs on any
		/// exception.
		/// </summary>
		private bool GeneratePdfThumbnail(string pdfPath, string outputPath)
		{
			try
			{
				const int thumbnailWidth = 1920;
				using (var processor = new PdfDocumentProcessor())
				{
					processor.LoadDocument(pdfPath, true);
					var pageCount = processor.Document.Pages.Count();
					var fi1 = new System.IO.FileInfo(pdfPath);
					using (var bitmap = processor.CreateBitmap(1, thumbnailWidth))
					{
						bitmap.Save(outputPath, System.Drawing.Imaging.ImageFormat.Jpeg);
					}

					var fi2 = new FileInfo(outputPath);
					fi2.LastWriteTime = fi1.LastWriteTime;

				}
				return true;
			}
			catch (Exception ex)
			{
				AjouteDebug("cannot create page 1 for " + pdfPath + " error:" + ex.Message);
				return false;
			}
		}

		/// <summary>
		/// Re-encodes the image as a 24-bit JPEG at mi.sizex by mi.sizey, first shrinking those
		/// dimensions if they exceed the cap. Nothing happens when either cap is 0.
		/// </summary>
		private async Task HandleProgressiveJpeg(MediaItems mi, string imagePath, string finalPath, int maxW, int maxH)
		{
			AjouteDebug("Progressive JPEG détecté!");
			bool bChanged = false;
			if ((maxW != 0) && (maxH != 0))
			{
				if ((mi.sizex > maxW)||(mi.sizey > maxH))
				{
					bChanged = true;
					ResizeImageDimensions(mi, maxW, maxH);
					

				}
				
				AjouteDebug("Progressive JPEG transcode!");
				var fi=new System.IO.FileInfo(imagePath);
				if (System.IO.File.Exists(finalPath))
				{
					try
					{
						System.IO.File.Delete(finalPath);
					}
					catch (Exception ex)
					{
						AjouteDebug("Error deleting file: " + ex.Message);
					}
				}
				// The original is moved aside first, so it can be read from finalPath while the
				// new encoding is written to imagePath.
				System.IO.File.Move(imagePath, finalPath);
				// Convert progressive JPEG to baseline JPEG
				try
				{
					using (var tmpimg = System.Drawing.Image.FromFile(finalPath))
					{
						// When no resize was needed, mi.sizex/sizey still hold the original size,
						// so this only re-encodes.
						using (var transcodedImage = new System.Drawing.Bitmap(mi.sizex, mi.sizey, System.Drawing.Imaging.PixelFormat.Format24bppRgb))
						{
							using (var graphics = System.Drawing.Graphics.FromImage(transcodedImage))
							{

								graphics.DrawImage(tmpimg, new System.Drawing.Rectangle(0, 0, mi.sizex, mi.sizey));

							}
							transcodedImage.Save(imagePath, System.Drawing.Imaging.ImageFormat.Jpeg);
						}
					}
				
					if (System.IO.File.Exists(imagePath))
					{
						// Relire les dimensions sur le fichier transcodé
						if (bChanged)
						{
							var info = _mediaInfoService.GetMediaInfo(imagePath);
							mi.sizex = info.Width;
							mi.sizey = info.Height;
						}
						AjouteDebug("Progressive JPEG transcode succeeded!");
						var fileInfo = new System.IO.FileInfo(imagePath);
						// The rewritten file keeps the original's last-write time.
						fileInfo.LastWriteTime = fi.LastWriteTime;

						// Clean up intermediate file
						try
						{
							System.IO.File.Delete(finalPath);
						}
						catch (Exception ex)
						{
							AjouteDebug("Error deleting temp file: " + ex.Message);
						}
					}
					else
					{
						AjouteDebug("Progressive JPEG transcode no success!");
						// Nothing was written, so the original is moved back into place.
						System.IO.File.Move(finalPath, imagePath);
						var fileInfo = new System.IO.FileInfo(imagePath);
						fileInfo.LastWriteTime = fi.LastWriteTime;
					}
				}
				catch (Exception ex)
				{
					AjouteDebug("Error processing progressive JPEG: " + ex.Message);
					// Restore original file if processing failed
					if (System.IO.File.Exists(finalPath))
					{
						try
						{
							System.IO.File.Move(finalPath, imagePath);
						}
						catch
						{
							// If move fails, keep the original in final path
						}
					}
				}
			}
		}

		/// <summary>
		/// Computes capped dimensions, moves the original to finalPath, and has IThumbnailService
		/// write a copy at those dimensions to imagePath. On success it re-reads the real size and
		/// deletes the backup; on a null result, a missing output or an exception, it moves the
		/// original back.
		/// </summary>
		private async Task ResizeImageIfNeeded(MediaItems mi, string imagePath, string finalPath, int maxW, int maxH)
		{
			AjouteDebug("updateThumbnail too big size: "+mi.sizex.ToString()+"x"+mi.sizey.ToString()+" for "+imagePath);
			//cas d'une image trop grande
			ResizeImageDimensions(mi, maxW, maxH);
			AjouteDebug("must reduce to "+mi.sizex.ToString()+"x"+mi.sizey.ToString());
			var fi=new System.IO.FileInfo(imagePath);
			if (System.IO.File.Exists(finalPath))
			{
				try
				{
					System.IO.File.Delete(finalPath);
				}
				catch (Exception ex)
				{
					AjouteDebug("Error deleting file: " + ex.Message);
				}
			}
			System.IO.File.Move(imagePath, finalPath);
			try
			{
				// Here the thumbnail service produces the full-size replacement image, not a small
				// preview.
				var trFinal=await _thumbnailService.GenerateThumbnailAsync(finalPath, imagePath, mi.sizex,mi.sizey);
				if (trFinal == null)  
				{
					AjouteDebug("updateThumbnail cannot reduce "+finalPath);
					System.IO.File.Move(finalPath, imagePath);
					var fileInfo = new System.IO.FileInfo(imagePath);
					fileInfo.LastWriteTime = fi.LastWriteTime;
				}
				else
				{
					AjouteDebug("updateThumbnail succeeded to reduce "+finalPath);
					if (System.IO.File.Exists(imagePath))
					{
						// Relire les dimensions sur le fichier transcodé
						var info = _mediaInfoService.GetMediaInfo(imagePath);
						mi.sizex = info.Width;
						mi.sizey = info.Height;
						AjouteDebug("succeeded to reduce to "+mi.sizex.ToString()+"x"+mi.sizey.ToString());
						var fileInfo = new System.IO.FileInfo(imagePath);
						fileInfo.LastWriteTime = fi.LastWriteTime;

						// Clean up intermediate file
						try
						{
							System.IO.File.Delete(finalPath);
						}
						catch (Exception ex)
						{
							AjouteDebug("Error deleting temp file: " + ex.Message);
						}
					}
					else
					{
						System.IO.File.Move(finalPath, imagePath);
						var fileInfo = new System.IO.FileInfo(imagePath);
						fileInfo.LastWriteTime = fi.LastWriteTime;
					}
				}
			}
			catch (Exception ex)
			{
				AjouteDebug("Error resizing image: " + ex.Message);
				// Restore original file if resizing failed
				if (System.IO.File.Exists(finalPath))
				{
					try
					{
						System.IO.File.Move(finalPath, imagePath);
					}
					catch
					{
						// If move fails, keep the original in final path
					}
				}
			}
		}

		/// <summary>
		/// Shrinks mi.sizex/sizey in place to fit within maxW by maxH, keeping the aspect ratio.
		/// Example: 4000x3000 with cap 1920x1080 gives 1920x1440, still too tall, so height becomes
		/// 1080 and width (int)(1080/0.75)=1440. Callers invoke it only when one side exceeds its
		/// cap, so the divisor is never 0.
		/// </summary>
		private void ResizeImageDimensions(MediaItems mi, int maxW, int maxH)
		{
			if (mi.sizex > maxW)
			{
				float rapport2 = (float)mi.sizey / mi.sizex;
				mi.sizex = maxW;
				mi.sizey = (int)((rapport2 * mi.sizex));
				if (mi.sizey > maxH)
				{
					mi.sizey = maxH;
					mi.sizex = (int)((mi.sizey / rapport2));
				}
			}
			else
			{
				// This branch runs when only the height is too large, e.g. 1000x3000 with cap
				// 1920x1080 gives 1080 high and (int)(0.333*1080)=360 wide.
				float rapport2 = (float)mi.sizex / mi.sizey;
				mi.sizey = maxH;
				mi.sizex = (int)((rapport2 * mi.sizey));
				if (mi.sizex > maxW)
				{
					mi.sizex = maxW;
					mi.sizey = (int)((mi.sizex / rapport2));
				}
			}
			// Float truncation can miss standard sizes by a pixel, e.g. 3000x1687 gives 1920x1079;
			// sizes within 2 pixels of 1080 or 4 of 2160 are snapped back, in either orientation.
			if ((mi.sizex == 1920) && (mi.sizey >= 1078) && (mi.sizey <= 1082))
				mi.sizey = 1080;
			if ((mi.sizey == 1920) && (mi.sizex >= 1078) && (mi.sizex <= 1082))
				mi.sizex = 1080;
			if ((mi.sizex == 3840) && (mi.sizey >= 2156) && (mi.sizey <= 2164))
				mi.sizey = 2160;
			if ((mi.sizey == 3840) && (mi.sizex >= 2156) && (mi.sizex <= 2164))
				mi.sizex = 2160;
		}

		private void AjouteDebug(string message)
		{
			_logger.LogInformation($"MediaThumbnailService: {message}");
		}
		/// <summary>
		/// Gets the thumbnail path for a media item (for file serving)
		/// </summary>
		public async Task<string?> GetThumbnailPathAsync(int mediaId)
		{
			try
			{
				var media = await _mediaItemRepository.GetByIdAsync(mediaId);
				if (media == null || string.IsNullOrEmpty(media.name))
				{
					return null;
				}

				// Build full file path
				var sFileNameFromId = await _mediaLibraryService.GetFullMediaItemNameAsync(mediaId,"");
				if (string.IsNullOrEmpty(sFileNameFromId))
				{
					return null;
				}

				sFileNameFromId = sFileNameFromId.TrimEnd('\\');
				// Builds the path with _configuration.MediasDir and Path.Combine rather than the
				// AppConfig string concatenation used in UpdateThumbnailFromIdAsync.
				var filePath = System.IO.Path.Combine(_configuration.MediasDir, "videos", sFileNameFromId);

				if (!System.IO.File.Exists(filePath))
				{
					return null;
				}

				// The extension comes from the item's stored name, not from the resolved file
				// path.
				var ext = System.IO.Path.GetExtension(media.name)?.TrimStart('.').ToLowerInvariant() ?? "";

				// For SVG, return the original file path
				if (ext == "svg")
				{
					return filePath;
				}

				// Check for cached thumbnail
				var thumbnailPath = ThumbnailTempNames.getVignetteVideoTempName(filePath, true);
				if (System.IO.File.Exists(thumbnailPath))
				{
					return thumbnailPath;
				}

				// Return original file path as fallback
				return filePath;
			}
			catch (Exception ex)
			{
				AjouteDebug($"GetThumbnailPathAsync error for mediaId {mediaId}: {ex.Message}");
				return null;
			}
		}
		/// <summary>
		/// Gets a thumbnail as base64 with size under 500KB preference
		/// If thumbnail doesn't exist, generates from original if under 500KB
		/// </summary>
		public async Task<string?> GetThumbnailBase64Async(int mediaId, int maxFileSizeForOriginal = 500000)
		{
			try
			{
				var media = await _mediaItemRepository.GetByIdAsync(mediaId);
				if (media == null || string.IsNullOrEmpty(media.name))
				{
					return null;
				}

				// Build full file path
				var sFileNameFromId = await _mediaLibraryService.GetFullMediaItemNameAsync(mediaId,"");
				if (string.IsNullOrEmpty(sFileNameFromId))
				{
					return null;
				}

				sFileNameFromId = sFileNameFromId.TrimEnd('\\');
				var filePath = System.IO.Path.Combine(_configuration.MediasDir, "videos", sFileNameFromId);

				if (!System.IO.File.Exists(filePath))
				{
					AjouteDebug($"GetThumbnailBase64Async: Media file not found: {filePath}");
					return null;
				}

				var ext = System.IO.Path.GetExtension(media.name)?.TrimStart('.').ToLowerInvariant() ?? "";

				// For SVG, return the original file as base64
				if (ext == "svg")
				{
					var svgBytes = await System.IO.File.ReadAllBytesAsync(filePath);
					return "data:image/svg+xml;base64," + Convert.ToBase64String(svgBytes);
				}

				// Check for cached thumbnail
				var thumbnailPath = ThumbnailTempNames.getVignetteVideoTempName(filePath, true);
				if (System.IO.File.Exists(thumbnailPath))
				{
					var thumbBytes = await System.IO.File.ReadAllBytesAsync(thumbnailPath);
					var thumbExt = System.IO.Path.GetExtension(thumbnailPath).TrimStart('.').ToLowerInvariant();
					// The thumbnail's MIME type comes only from its extension: "png" gives
					// image/png and anything else image/jpeg.
					var thumbMime = thumbExt == "png" ? "image/png" : "image/jpeg";
					return $"data:{thumbMime};base64,{Convert.ToBase64String(thumbBytes)}";
				}

				// Check if original file is small enough to serve directly
				var fileInfo = new System.IO.FileInfo(filePath);
				if (fileInfo.Length <= maxFileSizeForOriginal)
				{
					var origBytes = await System.IO.File.ReadAllBytesAsync(filePath);
					// Extensions outside this list are still returned, labeled
					// application/octet-stream.
					var mimeType = ext switch
					{
						"jpg" or "jpeg" => "image/jpeg",
						"png" => "image/png",
						"gif" => "image/gif",
						"webp" => "image/webp",
						"bmp" => "image/bmp",
						_ => "application/octet-stream"
					};
					return $"data:{mimeType};base64,{Convert.ToBase64String(origBytes)}";
				}

				// Original is too large and no thumbnail exists
				AjouteDebug($"GetThumbnailBase64Async: No thumbnail found and original too large ({fileInfo.Length} bytes)");
				return null;
			}
			catch (Exception ex)
			{
				AjouteDebug($"GetThumbnailBase64Async error for mediaId {mediaId}: {ex.Message}");
				return null;
			}
		}
	}
}
