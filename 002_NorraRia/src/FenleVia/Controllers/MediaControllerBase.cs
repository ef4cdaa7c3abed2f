/*
 * Serves as the shared base for media-browsing controllers: it authenticates the caller through
 * the view bag, fetches media items from the media service and returns them in a format chosen
 * from a header, a query parameter or the AI-access flag. A listing request goes
 * AuthenticateAndGetViewBag, then one of three service queries, then MarkAttachedDirs at the root,
 * then FormatAndReturnResponse, which dispatches to the MCP, Normal or Modern converters. A
 * single-item request loads the item's properties, refreshes its thumbnail and checks that it is a
 * file or a folder as expected. It then returns the raw item or the result of a caller-supplied
 * mapping. Derived classes can change _currentMediaType, which is the fallback type for items that
 * have no subtype.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Claims;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.SqlClient;

using NorraRia.Datas.Common.Services.Interfaces;
using NorraRia.Datas.Common.Services.Web;
using NorraRia.Datas.Common.Middleware.Medias.Interfaces;

using NorraRia.Models.ViewBag;
using NorraRia.Models.Medias;
using NorraRia.Models.Medias.DTOs;
using Microsoft.Extensions.Logging;

namespace FenleVia.Controllers
{
    /// <summary>
    /// Classe de base pour les contrôleurs de navigation des médias
    /// </summary>
    public abstract class MediaControllerBase : TVTControllerBase
    {
        /// <summary>
        /// Media data source for every query in this class; the constructor guarantees it is
        /// non-null.
        /// </summary>
        protected readonly IMediaService _mediaService;
        
        // Type de média utilisé par défaut et peut être surchargé dans les classes dérivées
        protected string _currentMediaType = "Media";  
        /// <summary>
        /// Both the view bag service and the logger go to the base controller, which supplies
        /// GetViewBagAsync, AjouteDebug and _logger.
        /// </summary>
        public MediaControllerBase(
            IViewBagService viewBagService,
            ILogger<MediaControllerBase> logger,
            IMediaService mediaService) : base(viewBagService, logger)
        {
            // Fails at construction, so later calls never need to check the service for null.
            _mediaService = mediaService ?? throw new ArgumentNullException(nameof(mediaService));
        }

        // Méthode pour définir le type de média dans les classes dérivées
        protected void SetMediaType(string mediaType)
        {
            // No validation is done here. The value is only read when folders or items without a
            // subtype are converted, so it must be set before a request is processed in order to
            // take effect.
            _currentMediaType = mediaType;
        }

        /// <summary>
        /// Méthode générique pour traiter les requêtes de navigation dans les médias et playlists
        /// </summary>
        protected async Task<ActionResult> ProcessMediaRequest(int parentId, int typeId, int searchType, string operationName, string searchTerm = null, int depth = 1)
        {
            // Every failure below, including service exceptions, becomes a 400 through
            // HandleException, so this method never throws to the framework.
            try
            {
                // A null view bag covers both a missing view bag and an empty user email, and both
                // give a 401.
                var viewBag = await AuthenticateAndGetViewBag(operationName);
                if (viewBag == null)
                    return Unauthorized(new { success = false, error = "Non autorisé" });

                // Déterminer le format de réponse demandé
                string format = DetermineResponseFormat(viewBag.IsAIAccess);
                
                // Préparer la liste des éléments
                List<TvtAngMediaItem> mediaItems = new List<TvtAngMediaItem>();
                
                // Exécuter la requête appropriée selon les paramètres
                if (searchType == 1 && !string.IsNullOrEmpty(searchTerm))
                {
                    // Recherche par nom
                    mediaItems = new List<TvtAngMediaItem>();
                    // A name search only happens when searchType is 1 and the term is non-empty.
                    // With searchType 1 and an empty term, the request falls through to the
                    // hierarchy or flat branch below.
                    mediaItems = await _mediaService.searchMediasByNameAsync(viewBag.tvtUser, searchTerm, typeId);
                }
                else if (depth > 1)
                {
                    // Récupération de l'arborescence
                    mediaItems = await _mediaService.getMediasHierarchyAsync(viewBag.tvtUser, parentId, typeId, depth);
                }
                else
                {
                    // Récupération simple
                    mediaItems = await _mediaService.getMediasFromUserId(viewBag.tvtUser, parentId, typeId, searchType, 0);
                }
                // No list means the folder is outside the user's rights.
                if (mediaItems == null)
                    return Unauthorized(new { success = false, error = "Non autorisé" });

                // Traiter l'arborescence des répertoires attachés
                if (parentId == 0 && typeId == 0)
                {
                    // Only the top-level listing (parentId 0, typeId 0) flags extra root folders
                    // as attached. Deeper listings keep the service's own attached values.
                    mediaItems = MarkAttachedDirs(mediaItems);
                }
                
                // Retourner la réponse dans le format approprié
                return FormatAndReturnResponse(mediaItems, format);
            }
            catch (Exception ex)
            {
                // Gestion uniformisée des exceptions
                return HandleException(ex, operationName);
            }
        }

        /// <summary>
        /// Authentifie l'utilisateur et récupère le viewbag
        /// </summary>
        protected async Task<myViewBag> AuthenticateAndGetViewBag(string operationName)
        {
            // Writes a trace entry for every call, whether or not authentication succeeds.
            AjouteDebug(operationName);
            // The view bag carries the user identity (tvtUser, userEmail) and the IsAIAccess flag
            // that later choose the query user and the response format.
            var viewBag = await GetViewBagAsync();
            
            // Callers read a null result as "not authorized".
            if (viewBag == null)
            {
                AjouteDebug(operationName + " no Viewbag");
                return null;
            }
            
            // A view bag that has no email is rejected just like a missing one.
            if (string.IsNullOrEmpty(viewBag.userEmail))
            {
                AjouteDebug(operationName + " no userEmail");
                return null;
            }
            
            // AI and normal access differ here only in the trace message. They still return the
            // same view bag.
            if (viewBag.IsAIAccess)
            {
                AjouteDebug(operationName + " Accès IA détecté pour " + viewBag.userEmail);
            }
            else
            {
                // Reached only for non-AI access once the view bag and email are both present.
                AjouteDebug(operationName + " Viewbag OK");
            }
            
            // The view bag returned here is non-null and has a non-empty userEmail.
            return viewBag;
        }

        /// <summary>
        /// Détermine le format de réponse à utiliser
        /// </summary>
        protected string DetermineResponseFormat(bool isAIAccess)
        {
            // Every branch below overwrites this value. "legacy" is therefore produced only when a
            // caller asks for it explicitly.
            string format = "legacy"; // Valeur par défaut
            
            // In both branches the X-API-Format header wins over the format query parameter, and
            // the value is lower-cased, so "MCP" becomes "mcp". The only difference is the
            // default: AI access falls back to "mcp" and normal access to "normal".
            if (isAIAccess)
            {
                // Pour les accès IA, vérifier les headers et paramètres de requête
                if (Request.Headers.ContainsKey("X-API-Format"))
                    format = Request.Headers["X-API-Format"].ToString().ToLower();
                else if (Request.Query.ContainsKey("format"))
                    format = Request.Query["format"].ToString().ToLower();
                else
                    format = "mcp"; // Pour accès IA par défaut
                    
                // Logs the chosen format only for AI access. Normal access is not logged here.
                _logger.LogInformation("Accès IA avec format " + format);
            }
            else
            {
                // Pour les accès normaux, vérifier les headers puis les paramètres
                if (Request.Headers.ContainsKey("X-API-Format"))
                    format = Request.Headers["X-API-Format"].ToString().ToLower();
                else if (Request.Query.ContainsKey("format"))
                    format = Request.Query["format"].ToString().ToLower();
                else
                    format = "normal"; // Format par défaut pour les accès normaux
            }
            
            // The value is not checked against known formats. An unrecognised one such as "xml" is
            // handled by the default branch of FormatAndReturnResponse.
            return format;
        }

        /// <summary>
        /// Formate la réponse selon le format demandé
        /// </summary>
        protected ActionResult FormatAndReturnResponse(List<TvtAngMediaItem> mediaItems, string format)
        {
            // Matching is exact and case-sensitive. DetermineResponseFormat has already
            // lower-cased the value, but direct callers must pass lower-case names.
            switch (format)
            {
                // Converts to flat anonymous objects with renamed fields (name, path,
                // isDirectory).
                case "mcp":
                    var mcpResponse = ConvertToMCPFormat(mediaItems);
                    return Ok(mcpResponse);
                    
                // "tvtang", "legacy" and any unknown format all return the service list unchanged.
                case "tvtang":
                    // Renvoyer directement la liste des TvtAngMediaItem
                    return Ok(mediaItems);
                    
                // Splits the items into a Directories list and a Files list, each carrying
                // type-specific property blocks.
                case "normal":
                    var normalResponse = ConvertToNormalFormat(mediaItems);
                    return Ok(normalResponse);
                    
                // Produces one flat list of MediaBasicDto, whose type is derived from the subtype
                // or the file extension.
                case "modern":
                    var modernResponse = ConvertToModernFormat(mediaItems);
                    return Ok(modernResponse);
                    
                // The default branch also catches unknown strings, so they get the raw list and
                // not an error.
                case "legacy":
                default:
                    // Format par défaut
                    return Ok(mediaItems);
            }
        }
        /// <summary>
        /// Formate une réponse pour un média unique
        /// </summary>
        protected ActionResult FormatAndReturnResponse(TvtAngMediaItem mediaItem, string format)
        {
            // Wraps the single item in a one-element list, so clients still receive an array or a
            // list-shaped structure.
            return FormatAndReturnResponse(new List<TvtAngMediaItem> { mediaItem }, format);
        }
        /// <summary>
        /// Gestion uniforme des exceptions
        /// </summary>
        protected ActionResult HandleException(Exception ex, string operationName)
        {
            // The exception message goes into the debug trace and the error log, and it is also
            // returned to the client in the 400 body.
            AjouteDebug(operationName + " exception: " + ex.Message);
            // The whole exception, stack included, is passed to the logger. Only the message is
            // sent back.
            _logger.LogError(ex, "Error in " + operationName + ": " + ex.Message);
            // Every exception maps to 400, whatever its type.
            return BadRequest(new { success = false, error = "Erreur: " + ex.Message });
        }
        /// <summary>
        /// Marque comme attachés tous les répertoires sauf le premier
        /// </summary>
        protected List<TvtAngMediaItem> MarkAttachedDirs(List<TvtAngMediaItem> mediaItems)
        {
            // Récupérer tous les répertoires du niveau 1
            var directories = mediaItems.Where(item => item.dirType == 1).ToList();
            
            // Si il y a plus d'un répertoire, marquer tous sauf le premier comme "attachés"
            if (directories.Count > 1)
            {
                // Order follows the service's list. With directories A, B and C in that order, B
                // and C get attached = true and A keeps its value, while files are ignored.
                foreach (var dir in directories.Skip(1))
                {
                    // Changes the items in place. The list returned is the same instance that was
                    // passed in.
                    dir.attached = true;
                }
            }
            // Returns the same list even when there are no directories or only one of them.
            return mediaItems;
        }

        /// <summary>
        /// Convertit les TvtAngMediaItem en format MCP (Model Context Protocol)
        /// </summary>
        protected object ConvertToMCPFormat(List<TvtAngMediaItem> mediaItems)
        {
            // Convertir en dictionnaires spécifiés pour MCP
            var response = mediaItems.Select(item => new
            {
                id = item.id,
                name = item.text,
                title = item.title,
                parentId = item.parent,
                isDirectory = item.dirType == 1,
                hasItems = item.hasItems,
                root = item.root,
                path = CleanFileUrl(item.fileUrl, item.text, item.dirType == 1),
                lastModified = item.lastModified,
                dimensions = item.dirType == 1 ? new
                {
                    width = item.sizex,
                    height = item.sizey
                } : null,
                description = item.description
            }).ToList();
            
            // One anonymous object per input item. dimensions is filled only when dirType is 1,
            // and it is null otherwise.
            return response;
        }

        /// <summary>
        /// Convertit les TvtAngMediaItem en format Normal
        /// </summary>
        protected MediaStructure ConvertToNormalFormat(List<TvtAngMediaItem> mediaItems)
        {
            // Only items with dirType 1 become folders and only those with dirType 0 become files.
            // Items with any other dirType appear in neither list.
            var foldersList = mediaItems
                .Where(item => item.dirType == 1)
                .Select(dir =>
                {
                    // A non-empty subtype is mapped through DetermineFolderType, so an unknown
                    // subtype gives "Media". An empty subtype takes _currentMediaType as it
                    // stands.
                    string folderType = !string.IsNullOrEmpty(dir.subtype) ? DetermineFolderType(dir.subtype) : _currentMediaType;
                    // DisplayTitle falls back to the folder name when the title is empty. Path is
                    // the parent path once CleanFileUrl has removed the folder's own name.
                    var folder = new MediaFolderInfo
                    {
                        DirectoryId = dir.id,
                        Name = dir.text,
                        DisplayTitle = string.IsNullOrEmpty(dir.title) ? dir.text : dir.title,
                        ParentId = dir.parent,
                        RootName = dir.root,
                        HasChildren = dir.hasItems,
                        Path = CleanFileUrl(dir.fileUrl, dir.text, true),
                        IsAttached = dir.attached,
                        FolderType = folderType,
                    };

                    // Exactly one property block is set per folder. The default branch covers
                    // "Media" and any other _currentMediaType value.
                    switch (folderType)
                    {
                        // Scheduling is always reported as allowed for playlist folders.
                        case "Playlist":
                            folder.PlaylistProperties = new PlaylistFolderProperties
                            {
                                AllowsScheduling = true,
                            };
                            break;
                        // In this branch the subtype is known to be non-empty (it matched "widget"
                        // after lower-casing), so the "Default" fallback is not used.
                        case "Widget":
                            folder.WidgetProperties = new WidgetFolderProperties
                            {
                                Category = dir.subtype ?? "Default",
                            };
                            break;
                        // Command and Design folders share one property block whose target is
                        // fixed to "Default".
                        case "Command":
                        case "Design":
                            folder.CommandProperties = new CommandFolderProperties
                            {
                                TargetType = "Default",
                            };
                            break;
                        // Uses the folder's sizex/sizey as the maximum dimensions.
                        default:
                            folder.MediaProperties = new MediaFolderProperties
                            {
                                MaxWidth = dir.sizex,
                                MaxHeight = dir.sizey,
                            };
                            // Folders whose type comes from a derived class, such as a custom
                            // _currentMediaType, also end up here.
                            break;
                    }

                    // The mapped folder keeps the order the service returned.
                    return folder;
                })
                .ToList();
            // Files follow the same pattern as folders, but their type can also come from the
            // extension.
            var filesList = mediaItems
                .Where(item => item.dirType == 0)
                .Select(file =>
                {
                    // A non-empty but unrecognised subtype falls through to the extension check.
                    // For example, subtype "video" with name "list.m3u" gives "Playlist". An empty
                    // subtype uses _currentMediaType and ignores the extension.
                    string itemType = !string.IsNullOrEmpty(file.subtype) ? DetermineItemType(file.subtype, file.text) : _currentMediaType;
                    // Path is not stripped for files, because CleanFileUrl only trims when
                    // isDirectory is true.
                    var fileInfo = new MediaItemInfo
                    {
                        FileId = file.id,
                        Name = file.text,
                        DisplayTitle = string.IsNullOrEmpty(file.title) ? file.text : file.title,
                        ParentDirectoryId = file.parent,
                        FileUrl = CleanFileUrl(file.fileUrl, file.text, false),
                        Description = file.description,
                        ItemType = itemType,
                    };

                    // Same dispatch as for folders. An item typed as Playlist by its extension
                    // still gets playlist properties.
                    switch (itemType)
                    {
                        // ElementCount is always 0 and IsLooping always false. Only the duration
                        // comes from the item.
                        case "Playlist":
                            fileInfo.PlaylistProperties = new PlaylistItemProperties
                            {
                                TotalDuration = file.duration,
                                ElementCount = 0,
                                IsLooping = false,
                            };
                            break;
                        // Uses a fixed refresh interval of 60. WidgetType falls back to "Default"
                        // when the item has no subtype.
                        case "Widget":
                            fileInfo.WidgetProperties = new WidgetItemProperties
                            {
                                WidgetType = file.subtype ?? "Default",
                                RefreshInterval = 60,
                            };
                            break;
                        // Command and Design items share one block with a fixed target and no XML
                        // content.
                        case "Command":
                        case "Design":
                            fileInfo.CommandProperties = new CommandItemProperties
                            {
                                Target = "Default",
                                XmlContent = null,
                            };
                            break;
                        // Covers "Media", which includes every unknown extension, and any custom
                        // _currentMediaType.
                        default:
                            fileInfo.MediaProperties = new MediaItemProperties
                            {
                                Width = file.sizex,
                                Height = file.sizey,
                                Duration = file.duration,
                                ThumbnailAvailable = file.hasVign,
                            };
                            // ThumbnailAvailable mirrors the item's hasVign flag.
                            break;
                    }

                    // Each file yields exactly one MediaItemInfo.
                    return fileInfo;
                })
                .ToList();
                
            // An empty input gives a structure with two empty lists, not null.
            var normalResponse = new MediaStructure
            {
                Directories = foldersList,
                Files = filesList
            };

            // MediaStructure is the "normal" format body returned by FormatAndReturnResponse.
            return normalResponse;
        }

        /// <summary>
        /// Convertit les propriétés d'un média en MediaBasicDto
        /// </summary>
        protected MediaBasicDto MapToMediaBasicDto(TvtMediaProperties mediaProperties)
        {
            // Returns null instead of throwing when the properties or their ang item are missing.
            // Callers must handle a null DTO.
            if (mediaProperties == null || mediaProperties.ang == null)
                return null;
                
            // Every basic field is read from the ang item, not from the outer properties object.
            var angItem = mediaProperties.ang;
            // A dirType of 1 means folder. Any other value is treated as a file here.
            bool isDir = angItem.dirType == 1;
            // Unlike the Modern converter, an empty subtype takes _currentMediaType and skips the
            // extension check.
            string subType = !String.IsNullOrEmpty(angItem.subtype) ? DetermineMediaType(angItem.subtype, angItem.text) : _currentMediaType;
            // FileType is the extension without its dot and with its case kept, so "photo.JPG"
            // gives "JPG" and a name without an extension gives "". Folders always get "".
            var mediaDto = new MediaBasicDto
            {
                Id = angItem.id,
                Name = angItem.text,
                Title = string.IsNullOrEmpty(angItem.title) ? angItem.text : angItem.title,
                ParentId = angItem.parent,
                IsDirectory = isDir,
                FileType = !isDir ? Path.GetExtension(angItem.text).TrimStart('.') : "",
                SubType = angItem.subtype,
                LastModified = angItem.lastModified,
                Path = CleanFileUrl(angItem.fileUrl, angItem.text, isDir),
                HasChildren = angItem.hasItems,
                RootName = angItem.root,
                MediaType = subType,
            };
            
            // Exactly one property block is filled. The default covers "Media" and any other
            // _currentMediaType value.
            switch (subType) {
                // Only the duration is known for a playlist.
                case "Playlist":
                    mediaDto.PlaylistProperties = new PlaylistBasicProperties
                    {
                        TotalDuration = angItem.duration,
                        ElementCount = 0, // Avec cette structure non dispo info sur le nb d'éléments
                    };
                    break;
                // DataSource is always empty. Category takes the raw subtype, not its normalised
                // form.
                case "Widget":
                    mediaDto.WidgetProperties = new WidgetBasicProperties
                    {
                        Category = angItem.subtype ?? "Default",
                        DataSource = "",
                    };
                    break;
                // Command and Design share fixed values: target "Default" and version "1.0".
                case "Command":
                case "Design":
                    mediaDto.CommandProperties = new CommandBasicProperties
                    {
                        Target = "Default",
                        Version = "1.0",
                    };
                    break;
                // Width, height and duration are copied straight from the ang item, even for
                // folders.
                default: // tous les dossiers ainsi que "Media"
                    mediaDto.MediaProperties = new MediaBasicProperties
                    {
                        Width = angItem.sizex,
                        Height = angItem.sizey,
                        Duration = angItem.duration,
                    };
                    // Leaves the other three property blocks null.
                    break;
            }

            // The DTO is also the starting point for MapToMediaMetadataDto.
            return mediaDto;
        }
        /// <summary>
        /// Convertit les TvtAngMediaItem en format Modern
        /// </summary>
        protected List<MediaBasicDto> ConvertToModernFormat(List<TvtAngMediaItem> mediaItems)
        {

            // Every item is mapped, whatever its dirType. Files and folders come back in one flat
            // list.
            var folderItems = mediaItems
                .Select(item => {
                    // Only dirType 1 counts as a directory, so any other value is mapped as a
                    // file.
                    bool isDirectory = item.dirType == 1;
                    // Always calls DetermineMediaType, even when the subtype is empty, so
                    // _currentMediaType is never used here. A folder named "Photos" has no
                    // extension and gets "Media".
                    string mediaType = DetermineMediaType(item.subtype, item.text);

                    // LastModified is not copied in this format.
                    MediaBasicDto dto = new MediaBasicDto
                    {
                        Id = item.id,
                        Name = item.text,
                        Title = string.IsNullOrEmpty(item.title) ? item.text : item.title,
                        ParentId = item.parent,
                        IsDirectory = isDirectory,
                        FileType = !isDirectory ? Path.GetExtension(item.text).TrimStart('.') : "",
                        SubType = item.subtype,
                        Path = CleanFileUrl(item.fileUrl, item.text, isDirectory),
                        HasChildren = item.hasItems,
                        RootName = item.root,
                        MediaType = mediaType,
                    };

                    // Ajouter les propriétés spécifiques selon le type
                    if (mediaType == "Media")
                    {
                        // Only the Media and Playlist types get a property block. Widget, Command
                        // and Design DTOs have all four blocks null.
                        dto.MediaProperties = new MediaBasicProperties
                        {
                            Width = item.sizex,
                            Height = item.sizey,
                            Duration = item.duration
                        };
                    }
                    else if (mediaType == "Playlist")
                    {
                        // The element count is not available from the list item and is reported as
                        // 0.
                        dto.PlaylistProperties = new PlaylistBasicProperties
                        {
                            TotalDuration = item.duration,
                            ElementCount = 0
                        };
                    }

                    // Each input item yields exactly one DTO, so the output count equals the input
                    // count.
                    return dto;

                })
                .ToList();

            // The list is returned as is, with no wrapper object.
            var modernResponse = folderItems;
            return modernResponse;
        }

        /// <summary>
        /// Méthode utilitaire pour déterminer le type de média à partir du subtype
        /// </summary>
        protected string DetermineMediaType(string subtype, string filename)
        {
            // The subtype wins over the extension. Subtype "PlayList" with name "clip.mp4" gives
            // "Playlist", because the comparison is case-insensitive.
            if (!string.IsNullOrEmpty(subtype))
            {
                // Normalisation du subtype en minuscules pour la comparaison
                string normalizedSubtype = subtype.ToLowerInvariant();
                
                // An unrecognised subtype leaves the switch without returning and falls through to
                // the extension check.
                switch(normalizedSubtype) {
                    case "playlist":
                        return "Playlist";
                    case "widget":
                        return "Widget";
                    case "command":
                        return "Command";
                    case "design":
                        return "Design";
                }
            }
            
            // Si pas de subtype valide, déterminer par l'extension du fichier
            if (!string.IsNullOrEmpty(filename))
            {
                // The extension keeps its dot and is lower-cased, so "Intro.M3U" gives ".m3u" and
                // "Playlist".
                string ext = Path.GetExtension(filename).ToLowerInvariant();
                
                // These listed extensions only make the rules explicit. Any extension missing from
                // this list, or no extension at all, still gives "Media".
                switch (ext)
                {
                    case ".mp4":  
                    case ".jpg":  
                    case ".png": 
                    case ".gif": 
                    case ".svg": 
                        return "Media";
                    // Both playlist extensions map to "Playlist". There is no extension that maps
                    // to "Design".
                    case ".pls": 
                    case ".m3u": 
                        return "Playlist";
                    case ".wgt":
                        return "Widget";
                    case ".cmd":
                        return "Command";
                    // For example "notes.txt" and a folder name without an extension both give
                    // "Media".
                    default:
                        // Pour tout autre extension, même inconnue, considérer comme Media
                        return "Media";
                }
            }
            
            // Si pas d'extension non plus, renvoyer le média par défaut
            return "Media";
        }

        // Méthode utilitaire pour déterminer le type de dossier
        protected string DetermineFolderType(string subtype)
        {
            // Only the subtype is considered. Unlike DetermineMediaType, there is no extension
            // fallback for folders.
            if (!string.IsNullOrEmpty(subtype))
            {
                // Case-insensitive, so "WIDGET" gives "Widget".
                switch (subtype.ToLowerInvariant())
                {
                    case "playlist":
                        return "Playlist";
                    case "widget":
                        return "Widget";
                    case "command":
                        return "Command";
                    case "design":
                        return "Design";
                    // Par défaut, considérer comme Media
                }
            }
            
            // Covers null, empty and unrecognised subtypes alike.
            return "Media";
        }

        // Méthode utilitaire pour déterminer le type d'élément (fichier)
        protected string DetermineItemType(string subtype, string filename)
        {
            // Files use the same rules as the generic method, with subtype first and then
            // extension.
            return DetermineMediaType(subtype, filename);
        }

        // Méthode utilitaire pour nettoyer les URLs
        protected string CleanFileUrl(string fileUrl, string itemName, bool isDirectory)
        {
            // A null or empty URL is returned unchanged, so null stays null.
            if (string.IsNullOrEmpty(fileUrl))
                return fileUrl;

            // Any exception while trimming leaves the original URL, and the method never throws.
            try 
            {
                // Cas 1 : Pour les dossiers, supprimer le nom du dossier s'il termine l'URL
                if (isDirectory && fileUrl.EndsWith("/" + itemName))
                {
                    // Trouver l'index de début du nom du dossier
                    int lastSlashIndex = fileUrl.LastIndexOf("/" + itemName);
                    // When the EndsWith check above is true, this index is never -1. For example,
                    // "/Libs/Photos" with name "Photos" gives "/Libs". With an empty name, a URL
                    // ending in "/" loses its last segment marker, so "/Libs/" gives "/Libs".
                    if (lastSlashIndex != -1)
                    {
                        // Retourner la partie de l'URL avant le nom du dossier
                        return fileUrl.Substring(0, lastSlashIndex);
                    }
                }
                
                // Cas 2 : Dans certains cas, les URL peuvent contenir un séparateur différent
                if (fileUrl.Contains(":/"))
                {
                    // Pour les chemins de type lecteur:/Libs/... (particularité Windows)
                    var parts = fileUrl.Split(new[] { ":/" }, 2, StringSplitOptions.None);
                    // Splits at the first ":/" only. "C:/Libs/Photos" gives the volume "C:/" and
                    // the path "Libs/Photos".
                    if (parts.Length == 2)
                    {
                        // The separator is added back so that the rebuilt URL keeps its original
                        // prefix.
                        string volume = parts[0] + ":/";
                        string path = parts[1];
                        
                        // Only folders are trimmed, and only when the part after the volume ends
                        // with "/" plus the folder name.
                        if (isDirectory && path.EndsWith("/" + itemName))
                        {
                            // Same removal as case 1, applied to the part after the volume.
                            int lastSlashIndex = path.LastIndexOf("/" + itemName);
                            if (lastSlashIndex != -1)
                            {
                                // "Libs/Photos" with name "Photos" gives "Libs", and the result is
                                // "C:/Libs".
                                string cleanPath = path.Substring(0, lastSlashIndex);
                                // The volume is re-attached in front of the trimmed path.
                                return volume + cleanPath;
                            }
                        }
                    }
                }
            }
            catch
            {
                // En cas d'erreur, conserver l'URL originale
            }

            // Files, and folders whose URL does not end with their name, come back unchanged.
            return fileUrl;
        }

        /// <summary>
        /// Builds the full metadata DTO: base fields from MapToMediaBasicDto, plus description,
        /// licence, colours, flags and web-access settings from the properties object. Returns null
        /// when the properties or their ang item are missing.
        /// </summary>
        protected MediaMetadataDto MapToMediaMetadataDto(TvtMediaProperties mediaProperties)
        {
            // This guard also ensures that MapToMediaBasicDto below returns a non-null DTO.
            if (mediaProperties == null || mediaProperties.ang == null)
                return null;
            
            // Récupérer d'abord le DTO de base
            var metadataDto = MapToMediaBasicDto(mediaProperties);
                
            // Étendre avec les propriétés de TvtMediaProperties
            var metadataDto2 = new MediaMetadataDto
            {
                // Propriétés de base
                Id = mediaProperties.id,
                Name = metadataDto.Name,
                Title = metadataDto.Title,
                ParentId = metadataDto.ParentId,
                IsDirectory = metadataDto.IsDirectory,
                FileType = metadataDto.FileType,
                SubType = metadataDto.SubType,
                LastModified = metadataDto.LastModified,
                Path = metadataDto.Path,
                HasChildren = metadataDto.HasChildren,
                RootName = metadataDto.RootName,
                MediaType = metadataDto.MediaType,
                MediaProperties = metadataDto.MediaProperties,
                PlaylistProperties = metadataDto.PlaylistProperties,
                WidgetProperties = metadataDto.WidgetProperties,
                CommandProperties = metadataDto.CommandProperties,

                // Métadonnées spécifiques
                Description = mediaProperties.description,
                LegalDoc = mediaProperties.legalDoc,
                License = mediaProperties.licence,
                
                // Couleurs
                Color1 = mediaProperties.color1,
                Color2 = mediaProperties.color2,
                Color3 = mediaProperties.color3,
                
                // Propriétés de l'ANG item
                AllowAll = mediaProperties.ang?.allowAll ?? false,
                DoNotCopy = mediaProperties.ang?.doNotCopy ?? false,
                DoNotRename = mediaProperties.ang?.doNotRename ?? false,
                GoogleSync = mediaProperties.ang?.googleSync ?? false,
                HasThumbnail = mediaProperties.ang?.hasVign ?? false,
                                
                // Thumbnails, Excel, Web
                ThumbnailType = mediaProperties.thumbnailType,
                ExcelSheet = mediaProperties.excelSheet,
                ExcelName = mediaProperties.excelName,
                MediaAccess = mediaProperties.mediaAccess,
                CopyWebAccess = mediaProperties.copyWebAccess,
                AllowAttachedWebAccess = mediaProperties.allowAttachedWebAccess,
                VisibleWebAccess = mediaProperties.visibleWebAccess
            };
            // MediaType comes from the basic mapping and can be a _currentMediaType value. Only
            // "Media" and "Playlist" get an extra metadata block; any other type leaves both
            // blocks null.
            switch (metadataDto2.MediaType) {
                // Starts with an empty AdditionalProperties dictionary.
                case "Media":
                    // Récupérer des métadonnées spécifiques aux médias depuis mediaProperties
                    metadataDto2.MediaMetadata = new MediaSpecificMetadata
                    {
                        AdditionalProperties = new Dictionary<string, object>()
                    };
                    break;
                // The playlist configuration is set to an empty string.
                case "Playlist":
                    // Récupérer des métadonnées spécifiques aux playlists depuis XmlElementData dec mediaProperties
                    metadataDto2.PlaylistMetadata = new PlaylistSpecificMetadata
                    {
                        Configuration = ""
                    };
                    // Other types fall out of the switch with no specific metadata.
                    break;
            };
            // Id comes from the properties object itself, while the other base fields are copied
            // from the ang-based DTO. The property blocks are the same instances as in that DTO.
            return metadataDto2;
        }

        /// <summary>
        /// Handles a request for one item. The caller states whether it expects a folder and
        /// supplies the mapping used for non-raw formats, for example MapToMediaBasicDto or
        /// MapToMediaMetadataDto.
        /// </summary>
        protected async Task<ActionResult> ProcessMediaItemRequest<T>(
            int mediaId,
            bool isDirectoryExpected,
            string operationName,
            Func<TvtMediaProperties, T> mapFunction)
        {

            // Exceptions, including those thrown by mapFunction, become a 400 through
            // HandleException.
            try
            {
                // Same authentication as listing requests, and a null view bag gives a 401.
                var viewBag = await AuthenticateAndGetViewBag(operationName);
                if (viewBag == null)
                    return Unauthorized(new { success = false, error = "Non autorisé" });

                // The third argument is always false here. A null result is reported as 404, not
                // 401.
                var mediaProperties = await _mediaService.getMediaPropertiesFromIdAsync(viewBag.tvtUser, mediaId, false);
                
                // The 404 message includes the requested id.
                if (mediaProperties == null)
                    return NotFound(new { success = false, error = $"Élément {mediaId} non trouvé" });

                // The thumbnail is refreshed before the type check, so it is also refreshed when
                // the request then ends in a 404 for a wrong type.
                await _mediaService.updateThumbnailFromId(mediaId, viewBag.tvtUser.Compteur);

                // This reads ang without a null check, so properties whose ang is null throw here
                // and end as a 400.
                bool isDir = mediaProperties.ang.dirType == 1;

                // A type mismatch is reported as 404 with a message naming the expected kind, for
                // example "dossier" when a file id is requested as a folder.
                if (isDir != isDirectoryExpected)
                {
                    // "dossier" is used when a folder was expected and "fichier" when a file was
                    // expected.
                    string expectedType = isDirectoryExpected ? "dossier" : "fichier";
                    return NotFound(new { success = false, error = $"L'élément spécifié n'est pas un {expectedType}" });
                }

                // Uses the same header, query and AI-default rules as listing requests.
                string format = DetermineResponseFormat(viewBag.IsAIAccess);
                
                // Only these two formats return the raw ang item, wrapped in a one-element list.
                if (format == "legacy" || format == "tvtang")
                {
                    // The raw item is sent without any URL cleaning.
                    var angItem = mediaProperties.ang;
                    // Goes through the list formatter, so the client receives an array even for a
                    // single item.
                    return FormatAndReturnResponse(new List<TvtAngMediaItem> { angItem }, format);
                }
                
                // Pour tous les autres formats
                var mediaData = mapFunction(mediaProperties);
                // Every other format, including "mcp", "normal", "modern" and unknown values,
                // returns whatever mapFunction produced. For example, "xml" returns the mapped DTO
                // here, while a listing request would return the raw list.
                return Ok(mediaData);

            }
            catch (Exception ex)
            {
                // Uses the same error handling as listing requests, so the client receives a 400
                // containing the exception message.
                return HandleException(ex, operationName);
            }
        }
    }
}
