/*
 * Maps media-tree rows (folders and files, each with an id in compteur and its parent id in level)
 * to relative disk paths, web paths and client DTOs. It also checks each user's access to them,
 * lists and searches them, and finishes uploads. A path is built by turning a folder id into its
 * path relative to its tree (cached per folder), then adding a head such as videos or
 * misc/databases. Listing and search methods choose a start folder from the requested type and the
 * user's rights, check read or write access through IMediaLibraryService, and turn each row into a
 * TvtAngMediaItem through addMediaItem. Upload finishing puts the file in place, creates or
 * renames its row, and refreshes thumbnail, size and duration in updateThumbnail. It may then
 * queue a transcoding job, export a spreadsheet range, and re-save the playlists that reference
 * the item. Many methods catch their own exceptions, log through AjouteDebug and return null, 0,
 * an empty string or an empty list instead of throwing.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Xml.Serialization;
using DevExpress.Pdf;
using Microsoft.AspNetCore.Http;
using Serilog;
using QuaviZo.sources;
using NorraRia.Datas.Common.Middleware.Caching;
using NorraRia.Datas.Common.Middleware.Medias.Interfaces;
using NorraRia.Datas.Common.Medias.Interfaces;
using NorraRia.Datas.Common.Utilities;
using NorraRia.Datas.Configuration.Interfaces;
using NorraRia.Datas.Databases.Medias.Interfaces;
using NorraRia.Datas.Databases.JournalModif.Interfaces;
using NorraRia.Datas.Databases.Users.Interfaces;
using NorraRia.Models.Medias;
using NorraRia.Models.Users;

namespace NorraRia.Datas.Common.Middleware.Medias.Implementations;

/// <summary>
/// Keeps no mutable fields of its own. The only state carried from one call to the next is the
/// folder-path cache held in _cacheService under CacheName, and the rights array of a TVTUser
/// object, which getMediasFromUserId may fill in.
/// </summary>
public class MediaService : IMediaService
{

    /// <summary>
    /// Main data source: it looks up rows by id, by parent folder (GetByLevelAsync), by name and by
    /// text search, and it writes updates, creations and the encoded status.
    /// </summary>
    private readonly IMediaItemRepository _mediaItemRepository;
    /// <summary>
    /// Records change notices (FinChangementPourMediaItemAsync) after creations and uploads, and
    /// queues transcoding jobs through CreateNewJobAsync.
    /// </summary>
    private readonly IJournalModifRepository _journalModifRepository;
    /// <summary>
    /// Used here only to find which databases reference a given media id, so that those databases
    /// can be saved again after the media changes.
    /// </summary>
    private readonly IMediaItemDatabaseRepository _mediaItemDatabaseRepository;
    /// <summary>
    /// Supplies CompanyId for the hierarchy query and TVToolsDir for the external tool's files. It
    /// also supplies the MainOptions buffers bufSX and bufVX, whose entries choose how video links
    /// are built and whether upload names are checked.
    /// </summary>
    private readonly ITVToolsConfiguration _configuration;
    /// <summary>
    /// Turns the user ids found in an item's rights list into display names for
    /// getMediaPropertiesFromIdAsync.
    /// </summary>
    private readonly ITVTUserRepository _userRepo;
    /// <summary>
    /// Written through AjouteDebug at information level; getMediasHierarchyAsync alone logs an
    /// error through it directly.
    /// </summary>
    private readonly ILogger<MediaService> _logger;
    /// <summary>
    /// Holds the folder paths built by getFullMediaItemName. Entries are keyed by folder id inside
    /// the CacheName region and are written only for non-empty paths.
    /// </summary>
    private readonly ICacheService _cacheService;
    /// <summary>
    /// Makes the 256 by 256 thumbnail and reports the original width, height and duration used by
    /// updateThumbnail.
    /// </summary>
    private readonly IThumbnailService _thumbnailService;
    /// <summary>
    /// Reads the real width and height of an image after it has been redrawn or reduced.
    /// </summary>
    private readonly IMediaInfoService _mediaInfoService;
    /// <summary>
    /// Every path-based access check in this class goes through this service, by way of
    /// verifyIfUserCanAccessMedia.
    /// </summary>
    private readonly IMediaLibraryService _mediaLibraryService;
    /// <summary>
    /// Region name handed to the cache service for folder paths; entries stored under another name
    /// are not found by this class.
    /// </summary>
    private const string CacheName = "MediaPaths";


    /// <summary>
    /// Thin wrapper around the library service. Callers in this class treat a null result as
    /// refusal and any non-null list as permission. name is a path relative to the tree chosen by
    /// type: this class passes 0 for media folders and 5 for databases. modeWrite asks for write
    /// access, and mis may carry a row already loaded.
    /// </summary>
    public async Task<List<MediaItems>> verifyIfUserCanAccessMedia(TVTUser myTVTUser, string name, int type, bool modeWrite, MediaItems mis , bool admin=false)
    {
        var result = await _mediaLibraryService.VerifyIfUserCanAccessMediaAsync(myTVTUser, name, type, modeWrite, mis, admin);
        return result;
    }



    /// <summary>
    /// Only stores the injected services; none of them is called during construction.
    /// </summary>
    public MediaService(IMediaItemRepository mediaItemRepository, IJournalModifRepository JournalModifRepository, IMediaItemDatabaseRepository MediaItemDatabaseRepository,
   ITVToolsConfiguration configuration,ITVTUserRepository userRepo, IThumbnailService thumbnailService, IMediaInfoService mediaInfoService, 
        ICacheService cacheService, IMediaLibraryService mediaLibraryService, ILogger<MediaService> logger)
    {
        _mediaItemRepository = mediaItemRepository;
        _journalModifRepository = JournalModifRepository;
        _mediaItemDatabaseRepository = MediaItemDatabaseRepository;
        _configuration = configuration;
        _userRepo = userRepo;
        _thumbnailService = thumbnailService;
        _mediaInfoService = mediaInfoService;
        _cacheService = cacheService;
        _mediaLibraryService = mediaLibraryService;
        _logger = logger;
    }

    /// <summary>
    /// Returns the repository's stored path for an id as it is, without the head stripping and
    /// caching that getFullMediaItemName applies.
    /// </summary>
    public async Task<string> GetMediaFullPathAsync(int mediaId)
    {
        var result = await _mediaItemRepository.GetMediaFullPathSQLAsync(mediaId);
        return result;
    }

    // Retourne le ID couvennat a la fin ide la chaine
    public async Task<int> getIDFromName(string name)
    {
        // Turns a backslash path into a row id. The first segment picks the tree type for the
        // repository: designs 0, databases 5, commands 3, anything else 1. A null or empty name, a
        // path with a single segment, a miss reported as -1 and any exception all give 0, so 0
        // means not found to every caller.
        AjouteDebug("getIDFromName name=" + name);

        if (name == null || name == "")
        {
            return 0;
        }
        // The name is lowered before anything else, so the segment tests and the repository lookup
        // receive lower-case text; nameO keeps this lowered input for the log line.
        name = name.ToLower();
        var nameO = name;
        try
        {
            // Example: 'Databases\\Menus\\Jour.xml' becomes 'databases\\menus\\jour.xml', splits
            // into three segments, and is looked up with type 5.
            var ls = name.Split('\\').ToList();
            if (ls.Count > 1)
            {
                var type = 1;
                if (string.Compare(ls[0], "designs", true) == 0)
                {
                    type = 0;
                }
                if (string.Compare(ls[0], "databases", true) == 0)
                {
                    type = 5;
                }
                if (string.Compare(ls[0], "commands", true) == 0)
                {
                    type = 3;
                }

                // For a videos head, the first six characters (the word videos) are cut and the
                // medias prefix is put in front, while the type stays 1.
                if (string.Compare(ls[0], "videos", true) == 0)
                {
                    name = name.Substring(6);
                    name = "medias\\" + name;
                    type = 1;
                }
                if (type != -1)
                {
                    var id = await _mediaItemRepository.GetIDFromNameSQLAsync(name, type);
                   
                    // The repository reports a miss as -1; it is turned into 0 so callers test a
                    // single value.
                    if (id == -1)
                    {
                        id = 0;
                    }
                    AjouteDebug("getIDFFromName return id=" + id.ToString() + " for " + name+" nameO="+nameO);
                    return id;
                }
                else
                {
                    AjouteDebug("getIDFFromName type=-1!");
                }

            }
            else
            {
                AjouteDebug("getIDFFromName ls<2!");
            }
        }
        catch (Exception e)
        {
            AjouteDebug("getIDFFromName error: " + e.Message);
        }
        return 0;
    }

    /// <summary>
    /// Builds the path of file inside folder dirID, relative to the tree the folder lies in, with
    /// backslashes. The folder path comes from the repository without the cache. A root id of 0, an
    /// empty folder path or any exception gives back file alone.
    /// </summary>
    private async Task<string> getFullMediaItemName1(int dirID, string file)
    {
        var res = "";

        try
        {
            // If dirID is 0, return just the filename (file is in root)
            if (dirID == 0)
            {
                return file;
            }

            // The stored path may hold doubled backslashes; they are collapsed so that the head
            // tests below can match.
            var dir1 = await _mediaItemRepository.GetMediaFullPathSQLAsync(dirID);
            string dir = dir1;
            // Replace double backslashes with single backslash
            dir = dir.Replace("\\\\", "\\");

            // If dir is empty (MediaItem not found or query failed), return just the file
            if (string.IsNullOrEmpty(dir))
            {
                AjouteDebug($"getFullMediaItemName1: Impossible d'obtenir le chemin pour dirID={dirID}, file={file}");
                return file;
            }

            if (dir != "")
            {
                // With an empty file the result ends with a backslash: 'Medias\\Videos\\Clients'
                // gives 'Clients\\' after the cut below. Callers that need a bare folder path trim
                // it with TrimEnd.
                res = dir + "\\" + file;
            }
            else
            {
                res = file;
            }
            // Tree heads are cut so that the result is relative to the tree a caller names again
            // later. The lengths are 17 for 'Medias\\Databases\\', 10 for 'Databases\\', 14 for
            // 'Medias\\Videos\\' and 7 for 'Medias\\'. The longer heads are tested before
            // 'Medias\\', which would otherwise leave 'Videos\\' or 'Databases\\' in place.
            // Example: folder 'Medias\\Videos\\Clients' with 'a.mp4' gives 'Clients\\a.mp4'.
            if (res.StartsWith("Medias\\Databases\\", StringComparison.OrdinalIgnoreCase))
            {
                res = res.Substring(17);
            }
            else if (res.StartsWith("Databases\\", StringComparison.OrdinalIgnoreCase))
            {
                res = res.Substring(10);
            }
            else if (res.StartsWith("Medias\\Videos\\", StringComparison.OrdinalIgnoreCase))
            {
                res = res.Substring(14);
            }
            else if (res.StartsWith("Medias\\", StringComparison.OrdinalIgnoreCase))
            {
                res = res.Substring(7);
            }
        }
        catch (Exception ex)
        {
            AjouteDebug($"getFullMediaItemName1 error: {ex.Message} for dirID={dirID}, file={file}");
            return file;
        }

        return res;
    }

    /// <summary>
    /// The user argument is not used; the row is returned as the repository gives it, or null.
    /// </summary>
    public async Task<MediaItems> GetMediaItemFromId(TVTUser myTVTUser, int Id)
    {
        var mi = await _mediaItemRepository.GetByIdAsync(Id);
        return mi;
    }
    // Retourne le chemin complet d'un objet a partir de son ID
    public async Task<string> GetFullPath(TVTUser myTVTUser, int Id)
    {
        // Returns the item's web path with forward slashes. Type 1 gets the 'videos/' head and
        // type 5 gets 'misc/databases/', each after a read check in tree 0 or tree 5. Other types
        // get neither a head nor a check. A missing row, a refused check or an exception returns
        // null.
        try
        {
            var mi = await _mediaItemRepository.GetByIdAsync(Id);
            if (mi != null)
            {
                mi.putArgument();

                string root1 = "";
                // A root row (level 0) is resolved through its own id. Any other row is resolved
                // as its name plus a backslash inside its parent, which skips the cache. Both
                // forms give the same path ending in a backslash.
                if (mi.level == 0)
                {
                    root1 = await getFullMediaItemName(Id, "");
                }
                else
                {
                    root1 = await getFullMediaItemName(mi.level, mi.name + "\\");
                }
                switch (mi.type)
                {
                    case 1:
                        var _ = await verifyIfUserCanAccessMedia(myTVTUser, root1, 0, false, null, false);
                        if (_ == null)
                        {
                            return null;
                        }
                        break;
                    case 5:
                        var accessible = await verifyIfUserCanAccessMedia(myTVTUser, root1, 5, false, null, false);
                        if (accessible == null)
                        {
                            return null;
                        }
                        break;
                }
                // Example: 'Clients\\Promo\\' for a type 1 folder becomes 'videos/Clients/Promo'.
                root1 = root1.TrimEnd('\\');

                root1 = root1.Replace("\\", "/");
                switch (mi.type)
                {
                    case 1:
                        root1 = "videos/" + root1;
                        break;
                    case 5:
                        root1 = "misc/databases/" + root1;
                        break;
                }

                return root1;
            }
        }
        catch (Exception ex)
        {
            AjouteDebug($"getFullPath error: {ex.Message} for Id={Id}");
        }
        return null;
    }

    /// <summary>
    /// Reverse of GetFullPath. It takes 'videos/...' or 'misc/databases/...' with slashes or
    /// backslashes and %20 allowed, checks read access on the part after the head, and returns the
    /// id found by getIDFromName. Any other head, a path with no separator, a refused check or an
    /// error returns 0.
    /// </summary>
    public async Task<int> GetIdFromPath(TVTUser myTVTUser, string path)
    {
        try
        {
            // p is normalised to backslashes and %20 is decoded, as it is in path, which is used
            // for logging.
            var p = path.Replace("/", "\\").Replace("%20", " ");
            path = path.Replace("%20", " ");
            string res = "";
            var i4 = p.IndexOf('\\');
            if (i4 == -1)
            {
                AjouteDebug("GetIdFromPath not authorized2 for " + path);
                return 0;
            }
            else
            {
                // Only the first segment is lowered for the head test; the rest keeps its case
                // until getIDFromName lowers it.
                res = p.Substring(0, i4).ToLower();
                var ok = false;
                if (res == "videos")
                {
                    // Example: 'videos/Clients/a%20b.mp4' leaves 'Clients\\a b.mp4' for both the
                    // check and the lookup. Since getIDFromName needs two segments, a file lying
                    // directly under videos resolves to 0.
                    p = p.Substring(res.Length + 1);
                    AjouteDebug("GetIdFromPath:media " + p);
                    var accessible = await verifyIfUserCanAccessMedia(myTVTUser, p, 0, false, null, false);
                    if (accessible == null)
                    {
                        AjouteDebug("GetIdFromPath verifyIfUserCanAccessMedia not authorize! for " + path);
                        return 0;
                    }
                    ok = true;
                }
                if (!ok && res == "misc")
                {
                    // Substring(5) drops 'misc\\' and the rest is lowered. Without a further
                    // backslash after that part, as in 'misc\\databases', nothing is resolved and
                    // 0 is returned.
                    var firstSDir = p.Substring(5).ToLower();
                    AjouteDebug("GetIdFromPath:firstSDir " + firstSDir);
                    i4 = firstSDir.IndexOf('\\');
                    if (i4 != -1)
                    {
                        if (firstSDir.StartsWith("databases"))
                        {
                            // Substring(10) drops "databases\" for the access check. The head is
                            // put back afterwards so getIDFromName looks the name up as type 5.
                            p = firstSDir.Substring(10);
                            AjouteDebug("GetIdFromPath:database " + p);
                            var accessible = await verifyIfUserCanAccessMedia(myTVTUser, p, 5, false, null, false);
                            if (accessible == null)
                            {
                                AjouteDebug("GetIdFromPath verifyIfUserCanAccessMedia not authorize! for " + path);
                                return 0;
                            }
                            p = "databases\\" + p;
                            ok = true;
                        }
                    }
                }

                if (ok)
                {
                    var id = await getIDFromName(p);
                    return id;
                }
            }
        }
        catch (Exception e)
        {
            AjouteDebug("GetIdFromPath error: " + e.Message + $" for path={path}");
        }
        return 0;
    }

    /// <summary>
    /// Entry point for paths. With a file name it goes straight to getFullMediaItemName1, uncached.
    /// With an empty file it returns the folder path of dirID, ending in a backslash, reading the
    /// cache first and storing any non-empty result. A cached path stays as stored until the cache
    /// service drops it.
    /// </summary>
    public async Task<string> getFullMediaItemName(int dirID, string file)
    {
        if (file != "")
        {
            var ress = await getFullMediaItemName1(dirID, file);
            return ress;
        }

        string path = "";

        try
        {
            if (_cacheService.TryGetValue(CacheName, dirID, out string? cachedPath))
            {
                return cachedPath;
            }

            path = await getFullMediaItemName1(dirID, file);
            // An empty path (root 0 or a failed lookup) is not cached, so it is looked up again on
            // the next call.
            if (path != "")
            {
                _cacheService.Set(CacheName, dirID, path);
            }
        }
        catch (Exception e)
        {
            AjouteDebug($"getFullMediaItemName error: {e.Message} for dirID={dirID}, res={path}");
            // On an exception this branch returns file, which is the empty string here.
            return file;
        }

        return path;
    }

    /// <summary>
    /// Messages sent through here get the 'MediaService:' prefix and are logged at information
    /// level.
    /// </summary>
    private void AjouteDebug(string msg)
    {
        _logger.LogInformation("MediaService:" + msg);
    }

    /// <summary>
    /// Lists what the user may see for one media type. type picks a tree and a start folder from
    /// one of three sources: a stored per-user root, a fixed widget folder found by path, or the
    /// playlist rights slots for type 17. With id &lt;= 0 the start folder and extra roots are
    /// returned; with id &gt; 0 the children of id are returned after an access check. A refused
    /// right or a missing root returns null, and everything else returns a list, possibly empty.
    /// </summary>
    public async Task<List<TvtAngMediaItem>> getMediasFromUserId(TVTUser myTVTUser, int id, int type, int notBase64, int specialParameter = 0)
    {
        List<TvtAngMediaItem> res = null;
        try
        {
            if (myTVTUser != null)
            {
                // mediaType is the tree kind used for the access checks and root lookups below;
                // startingLevel is the folder listed when no id is given.
                int mediaType = 0;
                int startingLevel = 0;
                bool test;
                switch (type)
                {
                    case 2:
                        // Bit 20 of webAccessRights gates all types except the database ones and
                        // types 6 and 7. Bit 1 gates the database types 5, 15, 16, 17 and 28.
                        // Types 6 and 7 have no bit check.
                        test = BitUtils.getBitFromValue(myTVTUser.webAccessRights, 20);
                        if (!test)
                        {
                            AjouteDebug("getMediasFromUserId1 user cannot use medias for user " + myTVTUser.email);
                            return null;
                        }
                        mediaType = 0;
                        startingLevel = myTVTUser.startingLevelDesigns;
                        if (startingLevel == 0)
                        {
                            return null;
                        }
                        break;
                    case 3:
                        test = BitUtils.getBitFromValue(myTVTUser.webAccessRights, 20);
                        if (!test)
                        {
                            AjouteDebug("getMediasFromUserId1 user cannot use medias for user " + myTVTUser.email);
                            return null;
                        }
                        mediaType = 3;
                        startingLevel = myTVTUser.startingLevelCommands;
                        if (startingLevel == 0)
                        {
                            // Without a personal commands root, the tree root of type 3 is used;
                            // null is returned only when that root is also 0.
                            startingLevel = await _mediaItemRepository.GetRootIdByTypeAsync(3);
                            if (startingLevel == 0)
                            {
                                return null;
                            }
                        }
                        break;
                    case 4:
                        test = BitUtils.getBitFromValue(myTVTUser.webAccessRights, 20);
                        if (!test)
                        {
                            AjouteDebug("getMediasFromUserId1 user cannot use medias for user " + myTVTUser.email);
                            return null;
                        }
                        mediaType = 4;
                        // Templates have no zero test, so a missing root reaches the listing step
                        // with startingLevel 0 and the call returns an empty list.
                        startingLevel = myTVTUser.startingLevelTemplates;
                        break;
                    case 5:
                    case 16:
                    case 28:
                        test = BitUtils.getBitFromValue(myTVTUser.webAccessRights, 1);
                        if (!test)
                        {
                            AjouteDebug("getMediasFromUserId1 user cannot access databases for user " + myTVTUser.email);
                            return null;
                        }
                        // The low four bits of webAccessval1 hold a profile value. Value 5 is
                        // refused for all database types, while value 1 later lets hidden folders
                        // through.
                        if ((myTVTUser.webAccessval1 & 15) == 5)
                        {
                            AjouteDebug("getMediasFromUserId1 cannot access playlist from user=" + myTVTUser.email);
                            return null;
                        }

                        mediaType = 5;
                        startingLevel = myTVTUser.startingLevelDatabase;
                        if (startingLevel == 0)
                        {
                            AjouteDebug("getMediasFromUserId no startingLevelDatabase");
                            return null;
                        }
                        break;
                    case 15:
                        test = BitUtils.getBitFromValue(myTVTUser.webAccessRights, 1);
                        if (!test)
                        {
                            AjouteDebug("getMediasFromUserId1 user cannot access databases for user " + myTVTUser.email);
                            return null;
                        }
                        if ((myTVTUser.webAccessval1 & 15) == 5)
                        {
                            AjouteDebug("getMediasFromUserId1 cannot access playlist from user=" + myTVTUser.email);
                            return null;
                        }

                        mediaType = 5;
                        startingLevel = myTVTUser.startingLevelMD;
                        break;
                    case 17:
                        test = BitUtils.getBitFromValue(myTVTUser.webAccessRights, 1);
                        if (!test)
                        {
                            AjouteDebug("getMediasFromUserId1 user cannot access databases for user " + myTVTUser.email);
                            return null;
                        }
                        if ((myTVTUser.webAccessval1 & 15) == 5)
                        {
                            AjouteDebug("getMediasFromUserId1 cannot access playlist from user=" + myTVTUser.email);
                            return null;
                        }

                        mediaType = 5;
                        // Rights slots 525, 527 and 529 are read in that order (i takes 0, 2 and
                        // 4), and the first non-zero one is the root. All three at zero gives
                        // null.
                        var i13 = 525;

                        for (var i = 0; i < 5; i += 2)
                        {
                            var az = myTVTUser.R.rights[i13 + i];
                            if (az != 0)
                            {
                                startingLevel = az;
                                break;
                            }
                        }
                        if (startingLevel == 0)
                        {
                            return null;
                        }
                        break;
                    // Type 6 accepts a zero root, and the listing then yields an empty list.
                    case 6:
                        mediaType = 6;
                        startingLevel = myTVTUser.startingLevelTemplates1b;
                        break;
                    // Type 7 needs a non-zero root, and both listing branches below leave type 7
                    // out, so after this check the call returns an empty list.
                    case 7:
                        mediaType = 7;
                        startingLevel = myTVTUser.startingLevelGroups;
                        if (startingLevel == 0)
                        {
                            AjouteDebug("getMediasFromUserId no startingLevelGroups");
                            return null;
                        }
                        break;
                    case 11:
                        test = BitUtils.getBitFromValue(myTVTUser.webAccessRights, 20);
                        if (!test)
                        {
                            AjouteDebug("getMediasFromUserId1 user cannot use medias for user " + myTVTUser.email);
                            return null;
                        }
                        // Widget types find their root through fixed design paths passed to
                        // getIDFromName. Some startingLevelmz values choose a variant folder, and
                        // any other value falls back to the default widgets folder. A path that
                        // does not resolve gives 0, and nothing is listed.
                        if (myTVTUser.startingLevelmz.ToLower() == "veldania")
                        {
                            startingLevel = await getIDFromName("designs\\veldania\\_default\\widgets\\meteo");
                        }
                        else if (myTVTUser.startingLevelmz.ToLower() == "obnotec\\ad")
                        {
                            startingLevel = await getIDFromName("designs\\obnotec\\ad\\_default\\widgets\\meteo");
                        }
                        else
                        {
                            startingLevel = await getIDFromName("designs\\_default\\widgets\\meteo");
                        }
                        mediaType = 11;
                        break;
                    case 12:
                        test = BitUtils.getBitFromValue(myTVTUser.webAccessRights, 20);
                        if (!test)
                        {
                            AjouteDebug("getMediasFromUserId1 user cannot use medias for user " + myTVTUser.email);
                            return null;
                        }
                        if (myTVTUser.startingLevelmz.ToLower() == "obnotec\\ad")
                        {
                            startingLevel = await getIDFromName("designs\\obnotec\\ad\\_default\\widgets\\social");
                        }
                        else
                        {
                            startingLevel = await getIDFromName("designs\\_default\\widgets\\social");
                        }

                        mediaType = 12;
                        break;
                    case 14:
                        test = BitUtils.getBitFromValue(myTVTUser.webAccessRights, 20);
                        if (!test)
                        {
                            AjouteDebug("getMediasFromUserId1 user cannot use medias for user " + myTVTUser.email);
                            return null;
                        }
                        startingLevel = await getIDFromName("designs\\_default\\widgets\\horloges");
                        mediaType = 14;
                        break;
                    case 18:
                        test = BitUtils.getBitFromValue(myTVTUser.webAccessRights, 20);
                        if (!test)
                        {
                            AjouteDebug("getMediasFromUserId1 user cannot use medias for user " + myTVTUser.email);
                            return null;
                        }
                        if (myTVTUser.startingLevelmz.ToLower() == "veldania")
                        {
                            startingLevel = await getIDFromName("designs\\veldania\\_default\\widgets\\messages");
                        }
                        else
                        {
                            startingLevel = await getIDFromName("designs\\_default\\widgets\\messages");
                        }
                        mediaType = 18;
                        break;
                    case 19:
                        test = BitUtils.getBitFromValue(myTVTUser.webAccessRights, 20);
                        if (!test)
                        {
                            AjouteDebug("getMediasFromUserId1 user cannot use medias for user " + myTVTUser.email);
                            return null;
                        }
                        startingLevel = await getIDFromName("designs\\_default\\widgets\\horoscopes");
                        mediaType = 19;
                        break;
                    case 21:
                        test = BitUtils.getBitFromValue(myTVTUser.webAccessRights, 20);
                        if (!test)
                        {
                            AjouteDebug("getMediasFromUserId1 user cannot use medias for user " + myTVTUser.email);
                            return null;
                        }
                        startingLevel = await getIDFromName("designs\\_default\\widgets\\citations");

                        mediaType = 21;
                        break;
                    case 22:
                        test = BitUtils.getBitFromValue(myTVTUser.webAccessRights, 20);
                        if (!test)
                        {
                            AjouteDebug("getMediasFromUserId1 user cannot use medias for user " + myTVTUser.email);
                            return null;
                        }
                        // Type 22 looks in the videos tree; getIDFromName rewrites that head to
                        // the medias prefix and uses type 1.
                        startingLevel = await getIDFromName("videos\\_default\\forms");

                        mediaType = 22;
                        break;
                    case 23:
                        test = BitUtils.getBitFromValue(myTVTUser.webAccessRights, 20);
                        if (!test)
                        {
                            AjouteDebug("getMediasFromUserId1 user cannot use medias for user " + myTVTUser.email);
                            return null;
                        }
                        if (myTVTUser.startingLevelmz.ToLower() == "obnotec\\ad")
                        {
                            startingLevel = await getIDFromName("designs\\obnotec\\ad\\_default\\widgets\\divers");
                        }
                        else
                        {
                            startingLevel = await getIDFromName("designs\\_default\\widgets\\divers");
                        }
                        mediaType = 23;
                        break;
                    case 24:
                        test = BitUtils.getBitFromValue(myTVTUser.webAccessRights, 20);
                        if (!test)
                        {
                            AjouteDebug("getMediasFromUserId1 user cannot use medias for user " + myTVTUser.email);
                            return null;
                        }
                        if (myTVTUser.startingLevelmz.ToLower() == "veldania")
                        {
                            startingLevel = await getIDFromName("designs\\veldania\\_default\\widgets\\meteo");
                        }
                        else if (myTVTUser.startingLevelmz.ToLower() == "obnotec\\ad")
                        {
                            startingLevel = await getIDFromName("designs\\obnotec\\ad\\_default\\widgets\\meteo");
                        }
                        else
                        {
                            startingLevel = await getIDFromName("designs\\_default\\widgets\\meteo");
                        }
                        mediaType = 24;
                        break;
                    case 25:
                        test = BitUtils.getBitFromValue(myTVTUser.webAccessRights, 20);
                        if (!test)
                        {
                            AjouteDebug("getMediasFromUserId1 user cannot use medias for user " + myTVTUser.email);
                            return null;
                        }
                        startingLevel = await getIDFromName("designs\\_default\\widgets");
                        mediaType = 25;
                        break;
                    case 26:
                        test = BitUtils.getBitFromValue(myTVTUser.webAccessRights, 20);
                        if (!test)
                        {
                            AjouteDebug("getMediasFromUserId1 user cannot use medias for user " + myTVTUser.email);
                            return null;
                        }
                        startingLevel = await getIDFromName("designs\\veldania\\_default\\widgets\\intramuros");
                        mediaType = 26;
                        break;
                    case 27:
                        test = BitUtils.getBitFromValue(myTVTUser.webAccessRights, 20);
                        if (!test)
                        {
                            AjouteDebug("getMediasFromUserId1 user cannot use medias for user " + myTVTUser.email);
                            return null;
                        }
                        startingLevel = await getIDFromName("designs\\_default\\widgets\\subwidgets");
                        mediaType = 27;
                        break;
                    // Any type not listed above, 0 and 1 included, is treated as videos (mediaType
                    // 1) rooted at startingLevelVideos.
                    default:
                        test = BitUtils.getBitFromValue(myTVTUser.webAccessRights, 20);
                        if (!test)
                        {
                            AjouteDebug("getMediasFromUserId1 user cannot use medias for user " + myTVTUser.email);
                            return null;
                        }
                        mediaType = 1;
                        startingLevel = myTVTUser.startingLevelVideos;
                        if (startingLevel == 0)
                        {
                            AjouteDebug("getMediasFromUserId no startingLevelVideos");
                            return null;
                        }
                        break;

                }


                List<MediaItems> mil = null;
                var root = "";
                int ids = 0;
                // id <= 0 lists roots and id > 0 lists a folder's content; type 7 is excluded from
                // both.
                if (id <= 0)
                {
                    if (type != 7)
                    {
                        id = startingLevel;
                        if (id != 0)
                        {
                            // The root row is added only if its path resolves, except for type 3,
                            // which is let through with an empty path.
                            root = await getFullMediaItemName(id, "");
                            if (root != "" || type == 3)
                            {

                                var mi = await _mediaItemRepository.GetByIdAsync(id);
                                if (mi != null)
                                {
                                    // ids keeps the start folder's id so that extra roots lying
                                    // below it can be skipped later; level is forced to 0, so the
                                    // DTO's parent field is 0.
                                    ids = mi.compteur;
                                    mi.level = 0;
                                    res = new List<TvtAngMediaItem>();
                                    var ang = await addMediaItem(myTVTUser, mi, root, type, notBase64, false, specialParameter);
                                    if (ang != null)
                                    {

                                        res.Add(ang);
                                    }
                                }
                            }
                        }
                        // For playlists, the folder held in the first set rights slot among
                        // 525/527/529 is also added.
                        if (type == 15)
                        {
                            var i13 = 525;

                            for (var i = 0; i < 5; i += 2)
                            {
                                var az = myTVTUser.R.rights[i13 + i];
                                if (az != 0)
                                {
                                    var mi = await _mediaItemRepository.GetByIdAsync(az);
                                    if (mi != null)
                                    {
                                        ids = mi.compteur;
                                        mi.level = 0;
                                        res ??= new List<TvtAngMediaItem>();
                                        var ang = await addMediaItem(myTVTUser, mi, await getFullMediaItemName(az, ""), type, notBase64, false, specialParameter);
                                        if (ang != null)
                                        {

                                            res.Add(ang);
                                        }
                                    }
                                    break;
                                }
                            }

                        }

                        // Extra video roots come from rights slots 480, 482, 484, 486 and 488 (i
                        // steps by 2 up to 8).
                        try
                        {
                            if (mediaType == 1)
                            {
                                var startRight = 480;
                                var uu = AppConfig.Configuration.mediasURL.ToLower();
                                // For one configured media host, and unless the start folder is
                                // one of two fixed ids, fixed folder ids are written into the
                                // first empty video slot when no slot already holds them. The
                                // write goes into myTVTUser.R.rights in memory, so the loop below,
                                // and any other code holding the same object, sees the added
                                // slots.
                                if (uu.Contains("portal-a.example") && startingLevel != 55459 && startingLevel != 422989)
                                {
                                    var sico = await getFullMediaItemName(myTVTUser.startingLevelVideos, "");
                                    if (sico != null)
                                    {
                                        sico = sico.ToLower();
                                    }

                                    var test1 = true;
                                    for (var i = 0; i < 10; i += 2)
                                    {
                                        if (myTVTUser.R.rights[startRight + i] == 71731 || myTVTUser.R.rights[startRight + i] == 428737)
                                        {
                                            test1 = false;
                                            break;
                                        }
                                    }
                                    if (test1 && myTVTUser.startingLevelVideos != 0)
                                    {
                                        var uz = 71731;
                                        // The path of the user's video root decides which of the
                                        // two fixed ids is used.
                                        if (sico.Contains("norvanix-danemark"))
                                        {
                                            uz = 428737;
                                        }
                                        for (var i = 0; i < 10; i += 2)
                                        {
                                            if (myTVTUser.R.rights[startRight + i] == 0)
                                            {
                                                myTVTUser.R.rights[startRight + i] = uz;
                                                break;
                                            }
                                        }
                                    }
                                    test1 = true;
                                    AjouteDebug("NORVANIX1");
                                    // A second fixed id, picked by the user's email, is added in
                                    // the same way when rights slot 41 is non-zero and the root
                                    // path does not contain the name tested above.
                                    if (!sico.Contains("norvanix-danemark") && myTVTUser.R.rights[41] != 0)
                                    {
                                        var uu1 = 448943;
                                        if (myTVTUser.email.ToLower() == "user1@portal-a.example" || myTVTUser.email.ToLower() == "user2@portal-a.example" || myTVTUser.email.ToLower() == "user3@portal-a.example")
                                        {
                                            uu1 = 448946;
                                        }
                                        for (var i = 0; i < 10; i += 2)
                                        {
                                            if (myTVTUser.R.rights[startRight + i] == uu1)
                                            {
                                                test1 = false;
                                                break;
                                            }
                                        }
                                        if (test1 && myTVTUser.startingLevelVideos != 0)
                                        {
                                            for (var i = 0; i < 10; i += 2)
                                            {
                                                if (myTVTUser.R.rights[startRight + i] == 0)
                                                {
                                                    myTVTUser.R.rights[startRight + i] = uu1;
                                                    break;
                                                }
                                            }
                                        }
                                    }

                                }
                                // Each non-zero slot is listed once: a slot equal to the start
                                // folder, or repeating an earlier slot, is skipped.
                                for (var i = 0; i < 10; i += 2)
                                {
                                    if (myTVTUser.R.rights[startRight + i] != 0)
                                    {
                                        var doit = true;
                                        if (myTVTUser.R.rights[startRight + i] == startingLevel)
                                        {
                                            doit = false;
                                        }
                                        if (i > 0)
                                        {
                                            for (var j = 0; j < i; j += 2)
                                            {
                                                if (myTVTUser.R.rights[startRight + j] == myTVTUser.R.rights[startRight + i])
                                                {
                                                    doit = false;
                                                }
                                            }
                                        }
                                        if (doit)
                                        {
                                            id = myTVTUser.R.rights[startRight + i];
                                            root = await getFullMediaItemName(id, "");
                                            var mi = await _mediaItemRepository.GetByIdAsync(id);
                                            if (mi != null)
                                            {
                                                var doit1 = true;
                                                // When a start folder was added, an extra root whose
                                                // parent chain (walked up to the tree root of
                                                // mediaType) contains that folder is skipped, since
                                                // it lies inside it. Example: start folder 20, and
                                                // slot folder 35 with the chain '30;20;10', is not
                                                // added.
                                                if (ids != 0)
                                                {
                                                    var idname = await _mediaItemRepository.GetRootIdByTypeAsync(mediaType);
                                                    var listHeads = await GetMediaItemDirectories1(mi.compteur, "", idname);
                                                    var slDir= listHeads.Split(';').ToList();
                                                    if (slDir != null && slDir.Count > 0)
                                                    {
                                                        for (var j = 0; j < slDir.Count; j++)
                                                        {
                                                            var yy = 0;
                                                            try
                                                            {
                                                                // Segments that are not numbers, such as the one
                                                                // empty string from an empty chain, parse to 0; ids
                                                                // is non-zero here, so they never match.
                                                                yy = int.Parse(slDir[j]);
                                                            }
                                                            catch
                                                            {
                                                            }
                                                            if (yy == ids)
                                                            {
                                                                doit1 = false;
                                                            }
                                                        }
                                                    }
                                                }
                                                // res is null here when the start folder could not
                                                // be loaded, and the extra roots are then not added.
                                                if (doit1 && res != null)
                                                {
                                                    var ang = await addMediaItem(myTVTUser, mi, root, type, notBase64, false, specialParameter);
                                                    if (ang != null)
                                                    {
                                                        res.Add(ang);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }

                            }
                        }
                        catch (Exception e)
                        {
                            AjouteDebug("getMediasFromUserId Exception1 error:" + e.Message);
                        }
                    }
                }
                else if (type != 7)
                {
                    // Lists the content of one folder. The folder's path is built as in
                    // GetFullPath and checked for read access in the media or database tree; the
                    // other media types have no path check.
                    var mi = await _mediaItemRepository.GetByIdAsync(id);
                    if (mi != null)
                    {

                        mi.putArgument();
                        root = "";

                        if (mi.level == 0)
                        {
                            root = await getFullMediaItemName(id, "");
                        }
                        else
                        {
                            root = await getFullMediaItemName(mi.level, mi.name + "\\");
                        }
                        switch (mediaType)
                        {
                            case 1:
                                var _ = await verifyIfUserCanAccessMedia(myTVTUser, root, 0, false, null, false);
                                if (_ == null)
                                {
                                    return null;
                                }
                                break;
                            case 5:
                                var accessible = await verifyIfUserCanAccessMedia(myTVTUser, root, 5, false, null, false);
                                if (accessible == null)
                                {
                                    return null;
                                }
                                break;
                        }

                        // The first call passes no earlier list and an empty root. The excelS1
                        // loop below passes the list back with a root and true, so that more
                        // folders are merged into it.
                        mil = await _mediaItemRepository.GetByLevelAsync(id, null, "", false);

                        // excelS1 may hold ';'-separated ids of further folders whose children
                        // join the same list. An entry that is not a number is dropped by the
                        // empty catch, and ids serves as the loop index here.
                        if (mi.excelS1 != "")
                        {
                            AjouteDebug("getMediasFromUserId1 trouvé ExcelS1:" + mi.excelS1);
                            var ls = mi.excelS1.Split(';').ToList();
                            if (ls != null && ls.Count > 0)
                            {
                                for (ids = 0; ids < ls.Count; ids++)
                                {
                                    try
                                    {
                                        var xx = int.Parse(ls[ids]);
                                        var r = await getFullMediaItemName(xx, "");
                                        mil = await _mediaItemRepository.GetByLevelAsync(xx,
                                            mil, r, true);

                                    }
                                    catch
                                    {
                                    }
                                }
                            }
                        }

                        if (mil != null && mil.Count > 0)
                        {
                            if (res == null)
                            {
                                res = new List<TvtAngMediaItem>();
                            }
                            for (ids = 0; ids < mil.Count; ids++)
                            {
                                var doit = true;
                                // Folders with var1 bit 8192 are left out unless the user's
                                // profile value (webAccessval1 & 15) is 1.
                                if (mil[ids].dirType == 1)
                                {

                                    mil[ids].putArgument();
                                    var idTest = mil[ids].var1 & 8192;
                                    if (idTest != 0)
                                    {
                                        doit = false;
                                        var sa=myTVTUser.webAccessval1 & 15;
                                        if (sa == 1)
                                        {
                                            doit = true;
                                        }
                                        else
                                        {
                                            AjouteDebug("getMediasFromUserId do not show id=" + mil[ids].compteur + " name=" + mil[ids].name);
                                        }

                                    }
                                }

                                if (doit)
                                {
                                    // notBase64 2 is passed to addMediaItem as 1. Children are
                                    // then listed without embedded thumbnails, except for types 1
                                    // and 2, which addMediaItem still embeds.
                                    if (notBase64 == 2)
                                    {
                                        if (res != null)
                                        {
                                            var ang = await addMediaItem(myTVTUser, mil[ids], root, type, 1, false, specialParameter);
                                            if (ang != null)
                                            {
                                                res.Add(ang);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        if (res != null)
                                        {
                                            var ang = await addMediaItem(myTVTUser, mil[ids], root, type, notBase64, false, specialParameter);
                                            if (ang != null)
                                            {
                                                res.Add(ang);
                                            }
                                        }
                                    }

                                }
                            }

                            // Sorting uses the default ordering of TvtAngMediaItem.
                            res.Sort();

                        }
                        else
                        {
                            // When there are no children, a file id returns itself as a one-entry
                            // list, and an empty folder returns an empty list.
                            if (mi.dirType == 0)
                            {
                                //1>C'ets un media

                                if (res == null)
                                {
                                    res = new List<TvtAngMediaItem>();
                                }

                                if (notBase64 == 2)
                                {
                                    if (res != null)
                                    {
                                        var ang = await addMediaItem(myTVTUser, mi, root, type, 1, false, specialParameter);
                                        if (ang != null)
                                        {
                                            res.Add(ang);
                                        }
                                    }
                                }
                                else if (res != null)
                                {
                                    var ang = await addMediaItem(myTVTUser, mi, root, type, notBase64, false, specialParameter);
                                    if (ang != null)
                                    {
                                        res.Add(ang);
                                    }
                                }


                            }
                            else
                            {
                                AjouteDebug("getMediasFromUserId mi=null");
                            }
                        }
                    }
                }

            }
            else
            {
                AjouteDebug("getMediasFromUserId user is null!!");
            }
        }
        catch (Exception e)
        {
            AjouteDebug("getMediasFromUserId Exception error:" + e.Message);
        }
        // Null comes only from the early refusals and failed access checks above; every other
        // path, exceptions included, ends with at least an empty list.
        if (res == null)
        {
            res = new List<TvtAngMediaItem>();
        }
        AjouteDebug("getMediasFromUserId serialize:" + SerializationUtils.SerializeObject(res));
        return res;
    }

    /// <summary>
    /// Walks up the parent chain of dirID, adding each parent id to res with ';'. It stops at a
    /// root (level 0), after adding headID when headID is non-zero, or when a row is missing.
    /// Example: item 40 in 30 in 20 in root 10 gives '30;20;10', and with headID 20 it gives
    /// '30;20'. The starting id itself is never added.
    /// </summary>
    private async Task<string> GetMediaItemDirectories1(int dirID, string res, int headID)
    {
        var mi = await _mediaItemRepository.GetByIdAsync(dirID);
        if (mi == null)
        {
            AjouteDebug("mi=null!");
        }
        else
        {
            {
                if (mi.level != 0)
                {
                    if (res == "")
                    {
                        res = mi.level.ToString();
                    }
                    else
                    {
                        res = res + ";" + mi.level;
                    }
                    var dog = true;
                    if (headID != 0)
                    {
                        if (mi.level == headID)
                        {
                            dog = false;
                        }
                    }
                    if (dog)
                    {
                        res = await GetMediaItemDirectories1(mi.level, res, headID);
                    }
                }
            }
        }


        return res;
    }


    /// <summary>
    /// Returns the parent chain of id, walked up to the user's video root. With no video root (0)
    /// the chain is returned as built.
    /// </summary>
    public async Task<string> GetMediaItemDirectories(TVTUser myTVTUser, int id)
    {
        var res = "";

        try
        {
            var idname = myTVTUser.startingLevelVideos;
            res = await GetMediaItemDirectories1(id, "", idname);
            // If the user's video root is not among the ancestors, the result is cleared to an
            // empty string, which callers treat as no access. Each listed id is compared whole.
            if (idname != 0)
            {
                if (!res.Split(';').Contains(idname.ToString()))
                {
                    AjouteDebug("getMediaItemDirectories " + idname + " not in result: " + res);
                    res = "";
                }
            }

        }
        catch (Exception e)
        {

            AjouteDebug("getMediaItemDirectories Exception error:" + e.Message);
        }
        AjouteDebug("getMediaItemDirectories res=" + res);
        return res;
    }


    /// <summary>
    /// Collects a folder listing plus its descendants. The first level comes from
    /// getMediasFromUserId, so its rights and hidden-folder rules apply there. Deeper rows are
    /// taken as the repository's hierarchy query for the company returns them. maxDepth 1 returns
    /// the first level only.
    /// </summary>
    public async Task<List<TvtAngMediaItem>> getMediasHierarchyAsync(TVTUser myTVTUser, int parentId, int type, int maxDepth = 100)
    {
        var res = new List<TvtAngMediaItem>();

        try
        {
            // Ajouter le parent lui-même
            var lp = await getMediasFromUserId(myTVTUser, parentId, type, 0, 0);
            // A null or empty first level ends the call with the empty list.
            if (lp == null || lp.Count == 0)
            {
                return res;
            }
            res.AddRange(lp);

            // Ajouter les enfants récursivement
            if (maxDepth > 1)
            {
                // Only folders in the first level are expanded, and the depth passed on is one
                // less: maxDepth 3 asks the repository for two levels under each folder.
                var directories = lp.Where(x => x.dirType == 1).ToList();

                foreach (var dir in directories)
                {
                    var children = await _mediaItemRepository.GetMediaItemsHierarchyAsync(_configuration.CompanyId, dir.id, maxDepth - 1);

                    if (children != null && children.Count > 0)
                    {
                        foreach (var child in children)
                        {
                            // Ne pas dupliquer le parent
                            if (child.compteur != dir.id)
                            {
                                // Each child sits in its own parent's folder, which is dir
                                // only for the first level below it.
                                var childRoot = await getFullMediaItemName(child.level, "");
                                // notBase64 0 and specialParameter 0, so thumbnails are embedded
                                // as in a normal listing.
                                var ang = await addMediaItem(myTVTUser, child, childRoot, type, 0, false, 0);
                                if (ang != null)
                                {
                                    res.Add(ang);
                                }
                            }
                        }
                    }
                }
            }
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error in getMediasHierarchyAsync");
        }

        return res;
    }

    /// <summary>
    /// Returns the editable properties of one item, or null when access is refused, the row is
    /// missing, or an error occurs. access true also fills mediaAccess with a playable link for
    /// .mp4, .mov and .mpg files.
    /// </summary>
    public async Task<TvtMediaProperties> getMediaPropertiesFromIdAsync(TVTUser myTVTUser, int id, bool access=false)
    {
        try
        {
            // The path and the access check come before the null test on mi, so a missing row
            // still goes through one check before null is returned.
            var origName = await getFullMediaItemName(id, "");
            origName = origName.TrimEnd('\\');

            var mi = await _mediaItemRepository.GetByIdAsync(id);
            // A database item (type 5) is checked and placed in the databases' tree, any other in
            // the medias' tree.
            var tree = mi?.type == 5 ? 5 : 0;
            var _ = await verifyIfUserCanAccessMedia(myTVTUser, origName, tree, false, null, false);
            if (_ == null)
            {
                AjouteDebug("getMediaPropertiesFromId1 not authorized for ID=" + id + " name=" + origName);
                return null;
            }

            if (mi != null)
            {

                var root = await getFullMediaItemName(mi.level, "");

                var res1 = new List<TvtAngMediaItem>();
                // With tree 0 or 5 as the type and notBase64 1, addMediaItem builds no embedded
                // thumbnail here.
                var ang = await addMediaItem(myTVTUser, mi, root, tree, 1, false, 0);
                if (ang != null)
                {
                    res1.Add(ang);
                }

                if (res1 != null && res1.Count > 0)
                {
                    mi.putArgument();
                    var _t=new TvtMediaProperties();


                    _t.ang = res1[0];
                    _t.id = mi.compteur;
                    _t.description = mi.description;
                    _t.tvtcond = mi.condSEI;
                    _t.thumbnailType = mi.thumbnailType;
                    if (mi.defaultColor1 != 0)
                    {
                        _t.color1 = ColorUtils.convertiValToColor(mi.defaultColor1);
                    }
                    if (mi.defaultColor2 != 0)
                    {
                        _t.color2 = ColorUtils.convertiValToColor(mi.defaultColor2);
                    }

                    // var1 packs the item flags. 2048 is copy, 4096 attached access, 8192 visible,
                    // 16384 the second visible flag, 32768 legal document and 65536 licence. The
                    // bits from 131072 to 8388608 map in order to val1 to val7. Example: var1 =
                    // 2048 + 131072 sets copyWebAccess and val1 only.
                    if ((mi.var1 & 2048) == 2048)
                    {
                        _t.copyWebAccess = true;
                    }
                    if ((mi.var1 & 8192) == 8192)
                    {
                        _t.visibleWebAccess = true;
                    }
                    if ((mi.var1 & 16384) == 16384)
                    {
                        _t.visibleWebAccess2 = true;
                    }
                    if ((mi.var1 & 32768) == 32768)
                    {
                        _t.legalDoc = true;
                    }
                    if ((mi.var1 & 65536) == 65536)
                    {
                        _t.licence = true;
                    }
                    if ((mi.var1 & 4096) == 4096)
                    {
                        _t.allowAttachedWebAccess = true;
                    }
                    if ((mi.var1 & 131072) == 131072)
                    {
                        _t.val1 = true;
                    }
                    if ((mi.var1 & 262144) == 262144)
                    {
                        _t.val2 = true;
                    }
                    if ((mi.var1 & 524288) == 524288)
                    {
                        _t.val3 = true;
                    }
                    if ((mi.var1 & 1048576) == 1048576)
                    {
                        _t.val4 = true;
                    }
                    if ((mi.var1 & 2097152) == 2097152)
                    {
                        _t.val5 = true;
                    }
                    if ((mi.var1 & 4194304) == 4194304)
                    {
                        _t.val6 = true;
                    }
                    if ((mi.var1 & 8388608) == 8388608)
                    {
                        _t.val7 = true;
                    }
                    // var5 bits 1, 4, 8 and 16 map to val8 to val11; bit 2 is read instead by
                    // addMediaItem as hasVign.
                    if ((mi.var5 & 1) == 1)
                    {
                        _t.val8 = true;
                    }
                    if ((mi.var5 & 4) == 4)
                    {
                        _t.val9 = true;
                    }
                    if ((mi.var5 & 8) == 8)
                    {
                        _t.val10 = true;
                    }
                    if ((mi.var5 & 16) == 16)
                    {
                        _t.val11 = true;
                    }
                    // val12 is set for items of type 1 when the parent folder or any folder above
                    // it has var1 bit 131072, the same bit shown as val1.
                    if (mi.type == 1)
                    {
                        var test = await chercherPropertyParent(1, mi.level);
                        if (test)
                        {
                            _t.val12 = true;
                        }
                    }
                    _t.excelExport = mi.excelExport;
                    _t.excelSheet = mi.excelSheet;
                    _t.excelName = mi.excelName;
                    _t.excelS1 = mi.excelS1;
                    _t.excelS2 = mi.excelS2;
                    _t.background =mi.background;
                    _t.Param6 = mi.Param6;
                    var fileExtension = Path.GetExtension(mi.name);
                    // The extension test below is case-sensitive, so '.MP4' gets an empty
                    // mediaAccess.
                    if (access)
                    {
                        if (fileExtension == ".mp4" || fileExtension == ".mov" || fileExtension == ".mpg")
                        {
                            // bufSX[10] picks how a video is exposed. An http value gives a direct
                            // URL under mediasURL, and an https value copies the file into a
                            // mirror tree and links to the copy. Any other value gives 'error'.
                            if (_configuration.MainOptions.bufSX[10].StartsWith("http://"))
                            {
                                // Example: origName 'Clients\\a b.mp4' gives mediasURL followed by
                                // '/videos/Clients/a%20b.mp4'.
                                var fileName = AppConfig.Configuration.mediasURL + "/videos/" + origName;
                                fileName = fileName.Replace("\\", "/");
                                fileName = fileName.Replace(" ", "%20");
                                _t.mediaAccess = fileName;

                            }
                            else if (_configuration.MainOptions.bufSX[10].StartsWith("https://"))
                            {
                                try
                                {

                                    var fileName = AppConfig.Configuration.mediasDir + "\\videos\\" + origName;
                                    if (File.Exists(fileName))
                                    {
                                        FileInfo file = new FileInfo(fileName);
                                        // Integer division rounds the size down. A file of 800 MB
                                        // plus a few bytes still counts as 800 and is copied; from
                                        // 801 MB on the result is 'error'.
                                        var fileSizeMB = (int)(file.Length / 1024 / 1024);
                                        if (fileSizeMB > 800)
                                        {
                                            _t.mediaAccess = "error";
                                        }
                                        else
                                        {
                                            // The mirror root is mediasDir with 'bis' added
                                            // directly, so 'D:\\medias' gives
                                            // 'D:\\mediasbis\\videos\\...'. A copy is made only
                                            // when none exists there yet.
                                            var fileName1 = AppConfig.Configuration.mediasDir + "bis\\videos\\" + origName;
                                            if (File.Exists(fileName1) == false)
                                            {
                                                customIO.creeTousDirectory(fileName1);
                                                File.Copy(fileName, fileName1);
                                            }
                                            // The URL follows the same naming: mediasURL plus
                                            // 'bis/videos/', with backslashes and spaces
                                            // converted.
                                            var u = AppConfig.Configuration.mediasURL + "bis/videos/" + origName;
                                            u = u.Replace("\\", "/");
                                            u = u.Replace(" ", "%20");
                                            _t.mediaAccess = u;
                                        }
                                    }
                                    else
                                    {
                                        // vidéo inexistante
                                        _t.mediaAccess = "error";
                                    }

                                }
                                catch
                                {
                                    _t.mediaAccess = "error";
                                }
                            }
                            else
                            {
                                _t.mediaAccess = "error";
                            }
                        }
                        else
                        {
                            _t.mediaAccess = "";
                        }
                    }
                    else
                    {
                        _t.mediaAccess = "";
                    }

                    // Entries with user id 0 are dropped. Every other entry gets its user's name,
                    // or a fixed placeholder text when the user row no longer exists.
                    if (mi._slRightL != null && mi._slRightL.Count > 0)
                    {
                        _t.slRightL = new List<TvtSElementRights>();
                        for (var i = 0; i < mi._slRightL.Count; i++)
                        {
                            if (mi._slRightL[i]._userID != 0)
                            {
                                var d7 = new TvtSElementRights();
                                d7.userID = mi._slRightL[i]._userID;
                                d7.right = mi._slRightL[i]._right;
                                var ari = await _userRepo.GetUserByIdAsync(d7.userID);
                                if (ari == null)
                                {
                                    d7.userName = "Unknown user (has been deleted)";
                                }
                                else
                                {
                                    d7.userName = ari.Name;
                                }

                                _t.slRightL.Add(d7);
                            }
                        }
                    }

                    return _t;
                }
            }
            else
            {
                AjouteDebug("getMediaPropertiesFromId mi=null");
            }
        }
        catch (Exception e)
        {
            AjouteDebug("getMediaPropertiesFromId Exception error:" + e.Message);
        }

        return null;
    }

    /// <summary>
    /// Checks dirID and then each folder above it for a flag: propertyType 1 tests var1 bit 131072
    /// and 2 tests bit 262144. It returns true at the first row that has the bit, and false at the
    /// root or on a missing row. Any other propertyType climbs to the root and returns false.
    /// </summary>
    private async Task<bool> chercherPropertyParent(int propertyType, int dirID)
    {

        var mi = await _mediaItemRepository.GetByIdAsync(dirID);
        if (mi == null)
        {
            return false;
        }
        mi.putArgument();
        switch (propertyType)
        {
            case 1:
                if ((mi.var1 & 131072) == 131072)
                {
                    return true;
                }
                break;
            case 2:
                if ((mi.var1 & 262144) == 262144)
                {
                    return true;
                }
                break;
        }
        if (mi.level != 0)
        {
            return await chercherPropertyParent(propertyType, mi.level);
        }

        return false;
    }

    /// <summary>
    /// Turns one row into the client DTO. root1 is the parent's relative path ending in a
    /// backslash, unless the row has a root of its own. It returns null for a null row, for a
    /// '_demandes' folder in the database types, and for a widget whose parameter file marks it not
    /// visible. Otherwise it returns the DTO, with an embedded thumbnail only in the cases handled
    /// at the end.
    /// </summary>
    private async Task<TvtAngMediaItem> addMediaItem(TVTUser? myTVTUser, MediaItems mi, string root1, int type = 0,
        int notBase64 = 0, bool negative = false, int specialParameter = 0)
    {

        if (mi == null)
        {
            return null;
        }
        if (mi.dirType == 1)
        {
            if (type == 5 || type == 15 || type == 16 || type == 17)
            {
                if (mi.name == "_demandes")
                {
                    return null;
                }
            }
        }
        var root = root1;
        // A non-empty root stored on the row wins over the caller's parent path.
        if (mi.root != "")
        {
            root = mi.root;
        }

        var at = new TvtAngMediaItem();
        at.text = mi.name;
        at.sizex = mi.sizex;
        at.sizey = mi.sizey;
        at.parent = mi.level;
        at.id = mi.compteur;
        at.duration = mi.duration;
        at.encoded = mi.encoded;
        at.attached = mi.attached;
        at.Param6 = mi.Param6;
        if (mi.encoded == 2)
        {
            Debug.Print("adding mi.encoded avec true9 id=" + mi.compteur);
        }
        else
        {
            Debug.Print("adding mi.encoded avec false9 id=" + mi.compteur + " value=" + mi.encoded);
        }

        try
        {
            // '/' in this format is the current culture's date separator. A failure leaves
            // lastModified unset, while folders of types 1 and 2 also get a fr-FR date in base64
            // below.
            at.lastModified = mi.lastModified.ToString("dd/MM/yyyy HH:mm:ss");
        }
        catch
        {
        }
        at.title = mi.title;
        // Negative ids are shifted by two more: id 5 becomes -7 and id 0 becomes -2.
        if (negative)
        {
            at.id = -at.id - 2;
        }
        at.type = mi.type;
        at.subtype = mi.subtype;
        at.dirType = mi.dirType;

        if (mi.dirType == 1)
        {
            mi.putArgument();
            if ((mi.var1 & 2048) == 2048)
            {
                at.doNotCopy = true;
            }
            if ((mi.var1 & 4096) == 4096)
            {
                at.allowAll = true;
            }
            // The user's own rights entry overrides the 4096 flag. It is matched on familyCounter
            // when that is non-zero, otherwise on Compteur. Right 0 gives allowAll true and any
            // other right gives false; a later matching entry overrides an earlier one.
            if (mi._slRightL != null && mi._slRightL.Count > 0)
            {
                var ccx = myTVTUser.Compteur;
                if (myTVTUser.familyCounter != 0)
                {
                    ccx = myTVTUser.familyCounter;
                }
                for (var i = 0; i < mi._slRightL.Count; i++)
                {
                    if (mi._slRightL[i]._userID == ccx)
                    {
                        if (mi._slRightL[i]._right == 0)
                        {
                            at.allowAll = true;
                        }
                        else
                        {
                            at.allowAll = false;
                        }
                    }
                }
            }
            if (mi.googleSync != 0)
            {
                at.googleSync = true;
            }
            if ((mi.var1 & 16384) == 16384)
            {
                at.doNotRename = true;
            }
            if ((mi.var1 & 32768) == 32768)
            {
                at.legal = true;
            }
            if ((mi.var1 & 65536) == 65536)
            {
                at.licence = true;
            }
            if ((mi.var5 & 2) == 2)
            {
                at.hasVign = true;
            }
            if (mi.realName != "")
            {
                //Design spécifique
                at.warn = true;
            }
            // specialParameter 1 counts direct subfolders named exactly 'Paysage', 'Portrait' or
            // 'Bandeau'; two or more of them set sp to 1.
            if (specialParameter == 1)
            {
                var count = 0;
                var sl = await _mediaItemRepository.GetByLevelAsync(mi.compteur, null, "", false);
                if (sl != null && sl.Count > 0)
                {
                    for (var i = 0; i < sl.Count; i++)
                    {
                        if (sl[i].dirType == 1)
                        {
                            if (sl[i].Name == "Paysage")
                            {
                                //Format paysage ok
                                count++;
                            }

                            if (sl[i].Name == "Portrait")
                            {
                                //Format Portrait ok
                                count++;
                            }
                            if (sl[i].Name == "Bandeau")
                            {
                                //Format Bandeau ok
                                count++;
                            }
                        }
                    }
                }
                AjouteDebug("addMediaItem specialParameter=" + specialParameter + " count=" + count);
                if (count > 1)
                {
                    at.sp = 1;
                }
            }
            if (mi.canvaId != "")
            {
                at.warnM = true;
            }
            at.thumbnailType = mi.thumbnailType;
            if (mi.defaultColor1 != 0)
            {
                at.color1 = ColorUtils.convertiValToColor(mi.defaultColor1);
            }
            if (mi.defaultColor2 != 0)
            {
                at.color2 = ColorUtils.convertiValToColor(mi.defaultColor2);
            }
        }
        else
        {
            // Files carry canvaId; their thumbnailType and colours are filled only when
            // specialParameter is 2.
            at.canvaId = mi.canvaId;
            if (specialParameter == 2)
            {
                mi.putArgument();
                at.thumbnailType = mi.thumbnailType;
                if (mi.defaultColor1 != 0)
                {
                    at.color1 = ColorUtils.convertiValToColor(mi.defaultColor1);
                }
                if (mi.defaultColor2 != 0)
                {
                    at.color2 = ColorUtils.convertiValToColor(mi.defaultColor2);
                }

            }


        }

        if (at.dirType == 1)
        {
            at.hasItems = true;
        }

        // at.root is the client form of the path: trailing backslash dropped, forward slashes,
        // spaces as %20. Example: 'Clients\\Promo\\' becomes 'Clients/Promo'.
        at.root = root;
        at.root = at.root.TrimEnd('\\');
        at.root = at.root.Replace("\\", "/");
        at.root = at.root.Replace(" ", "%20");

        var sc = "";

        // type picks both the disk subfolder sc used for thumbnail names and the head of fileUrl.
        // The raw root is joined to the name, so the root must end in a backslash for the name to
        // be separated. Example: type 0, root 'Clients\\Promo\\' and name 'a b.mp4' give a fileUrl
        // ending in '/medias/videos/Clients/Promo/a%20b.mp4'.
        switch (type)
        {
            case 1: // Templates
            case 2: // Designs
            case 11: // Widgets meteo
            case 12: // Widgets social
            case 14: // Widgets horloges
            case 18: // Widgets messages
            case 19: // Widgets horoscopes
            case 21: // Widgets citations
            case 23: // Widgets divers
            case 24: // Widgets meteo
            case 25: // Widgets
            case 26: // Widgets
            case 27: // Widgets
                sc = "\\designs\\";
                at.fileUrl = "TVTCloud:/medias/designs/" + root + mi.name;
                break;
            case 3:
                sc = "\\commands\\";
                at.fileUrl = "TVTCloud:/medias/commands/" + root + mi.name;
                break;
            case 4:
                sc = "\\templates\\";
                at.fileUrl = "TVTCloud:/medias/templates/" + root + mi.name;
                break;
            case 5: // Database
            case 15: // Playlist
            case 16:
            case 17: //Find playlist
            case 28:
                sc = "\\misc\\databases\\";
                at.fileUrl = "TVTCloud:/medias/misc/databases/" + root + mi.name;
                break;
            case 6:
                sc = "\\TVTSTemplate\\";
                at.fileUrl = "TVTCloud:/medias/TVTSTemplate/" + root + mi.name;
                break;
            default:
                sc = "\\videos\\";
                at.fileUrl = "TVTCloud:/medias/videos/" + root + mi.name;
                break;
        }

        if (at.fileUrl != "")
        {
            at.fileUrl = at.fileUrl.Replace("\\", "/");
            at.fileUrl = at.fileUrl.Replace(" ", "%20");
        }
        // Folders of type 1 or 2 use base64 to carry their modification date in fr-FR form. When
        // they have no description of their own, description reports whether a folder thumbnail
        // exists, trying .png and then .jpg.
        if (mi.dirType == 1)
        {
            if (mi.type == 1 || mi.type == 2)
            {
                var ci = new System.Globalization.CultureInfo("fr-FR");
                at.base64 = mi.lastModified.ToString("dd/MM/yyyy HH:mm:ss", ci);
                if (mi.description == "")
                {
                    try
                    {
                        var name = AppConfig.Configuration.mediasDir + sc + root + mi.name;
                        var filename = ThumbnailTempNames.getVignetteVideoDirTempName(name);
                        if (File.Exists(filename))
                        {
                            at.description = "thumbnail exist";
                        }
                        else
                        {
                            filename = filename.Replace(".png", ".jpg");
                            if (File.Exists(filename))
                            {
                                at.description = "thumbnail exist";
                            }
                            else
                            {
                                AjouteDebug("addMediaItem doesn't exist for " + filename);
                            }
                        }

                    }
                    catch (Exception e)
                    {
                        AjouteDebug("addMediaItem ImageToBase641 error: " + e.Message);
                    }
                }
                else
                {
                    at.description = mi.description;
                }
            }
        }
        if (mi.name != "")
        {
            if (mi.dirType == 0)
            {
                // Thumbnail work for files runs when notBase64 is 0, and for types 1 and 2
                // whatever notBase64 is.
                if (notBase64 == 0 || type == 1 || type == 2)
                {
                    try
                    {

                        var name = AppConfig.Configuration.mediasDir + sc + root + mi.name;
                        string filename;
                        switch (type)
                        {
                            case 1: // Templates
                            case 2: // Designs
                                filename = ThumbnailTempNames.getVignetteDesignTempName(name);
                                break;
                            case 11: // Widgets meteo
                            case 12: // Widgets social
                            case 14: // Widgets horloges
                            case 18: // Widgets messages
                            case 19: // Widgets horoscopes
                            case 21: // Widgets citations
                            case 23: // Widgets divers
                            case 24: // Widgets meteo
                            case 25: // Widgets
                            case 26: // Widgets
                            case 27: // Widgets
                                // For widget types the parameter XML next to the thumbnail is
                                // loaded, and visible false drops the widget by returning null. A
                                // missing or unreadable file keeps it. Widget types do not pass
                                // the type 1 and 2 test above, so this check runs only when
                                // notBase64 is 0.
                                filename = ThumbnailTempNames.getVignetteWidgetTempName(name);
                                var filename1 = ThumbnailTempNames.getVignetteWidgetXMLName(name);

                                try
                                {
                                    TVTWIDGETPARAMS wp = new TVTWIDGETPARAMS();
                                    wp = wp.load(filename1);
                                    if (wp != null)
                                    {
                                        if (wp.visible == false)
                                        {
                                            return null;
                                        }
                                    }
                                    else
                                    {
                                        AjouteDebug("getVignetteWidgetTempName t = null");
                                    }
                                }
                                catch
                                {
                                }

                                break;
                            case 4:
                            case 6:
                                filename = ThumbnailTempNames.getVignetteEDesignTempName(name);
                                break;
                            default:
                                filename = ThumbnailTempNames.getVignetteVideoTempName(name, true);
                                break;
                        }


                        // Embedding needs an existing thumbnail and a type other than 0. A .png
                        // twin of a .jpg thumbnail is read in its place, and the bytes go into a
                        // base64 data URL.
                        if (File.Exists(filename) && type != 0)
                        {
                            //06/2024
                            try
                            {
                                var newName = filename.Replace(".jpg", ".png");
                                if (File.Exists(newName))
                                {
                                    filename = newName;
                                }
                                byte[] imageBytes = System.IO.File.ReadAllBytes(filename);
                                at.base64 = "data:image/png;base64," + Convert.ToBase64String(imageBytes);
                                AjouteDebug("addMediaItem: TODO!!");
                                return at;
                            }
                            catch (Exception e)
                            {
                                AjouteDebug("addMediaItem ImageToBase64 error: " + e.Message);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        AjouteDebug("addMediaItem ImageToBase64 error: " + e.Message);
                    }
                }
            }



        }

        return at;
    }

    /// <summary>
    /// Finds rows whose text matches name, with mode passed to the repository as the item type. For
    /// each hit the user may read, it appends the full path to tvtParams.command2 and the id to
    /// command3, both ';'-separated and added after whatever they already hold. mode 1 is checked
    /// in tree 0.
    /// </summary>
    public async Task searchLevelPlaylist(TVTUser myTVTUser, TVTAwesomiumParams tvtParams, string name, int mode)
    {
        try
        {
            var mil = await _mediaItemRepository.SearchByTextAsync(name, mode, 0, 2, "");
            AjouteDebug("searchLevelPlaylist mode=" + mode + " mil=" + SerializationUtils.SerializeObject(mil));
            var mode1 = mode;
            if (mode == 1)
            {
                mode1 = 0;
            }
            if (mil != null && mil.Count > 0)
            {
                for (var i = 0; i < mil.Count; i++)
                {
                    // The item's own path is built with an empty file, so it ends in a backslash
                    // that is trimmed before the check and before it is stored.
                    var origName = await getFullMediaItemName(mil[i].compteur, "");
                    origName = origName.TrimEnd('\\');
                    var _ = await verifyIfUserCanAccessMedia(myTVTUser, origName, mode1, false, null, false);
                    if (_ != null)
                    {
                        if (tvtParams.command2 != "")
                        {
                            tvtParams.command2 += ";";
                        }
                        tvtParams.command2 += origName;

                        if (tvtParams.command3 != "")
                        {
                            tvtParams.command3 += ";";
                        }
                        tvtParams.command3 += mil[i].compteur;


                    }
                }
            }
        }
        catch (Exception e)
        {
            AjouteDebug("searchLevelPlaylist Exception error:" + e.Message);
        }
    }


    /// <summary>
    /// Text search over a whole type, with no start folder. Each hit is checked for read access on
    /// its parent folder's path, and accepted hits become DTOs with embedded thumbnails. Any
    /// exception gives an empty list.
    /// </summary>
    public async Task<List<TvtAngMediaItem>> searchMediasByNameAsync(TVTUser myTVTUser, string searchTerm, int mediaType = 0)
    {
        try
        {
            var mediaItems = await _mediaItemRepository.SearchByTextAsync(searchTerm, mediaType, 0, 2, "");
            AjouteDebug($"searchMediasByNameAsync term={searchTerm} type={mediaType} results={SerializationUtils.SerializeObject(mediaItems)}");

            var results = new List<TvtAngMediaItem>();
            if (mediaItems != null && mediaItems.Count > 0)
            {
                foreach (var item in mediaItems)
                {
                    var fullName = await getFullMediaItemName(item.level, "");
                    var origName = fullName.TrimEnd('\\');

                    // Vérifier les droits d'accès
                    var mtype = mediaType==1 ? 0 : mediaType;
                    var _ = await verifyIfUserCanAccessMedia(myTVTUser, origName, mtype, false, null, false);
                    if (_ != null)
                    {
                        var ang = await addMediaItem(myTVTUser, item, fullName, mediaType, 0, false, 0);
                        if (ang != null)
                        {
                            results.Add(ang);
                        }
                    }
                }
            }
            AjouteDebug("searchMediasByNameAsync res=" +SerializationUtils.SerializeObject(mediaItems));
            return results;
        }
        catch (Exception ex)
        {
            AjouteDebug("searchMediasByNameAsync Exception: " + ex.Message);
            return new List<TvtAngMediaItem>();
        }
    }

    /// <summary>
    /// Searches below a folder. type maps to mediaType and a default root as in
    /// getMediasFromUserId, but without the webAccessRights bits. level 0 uses that default root. A
    /// zero root, a refused check on the root, or type 17 with no playlist slot returns null;
    /// otherwise a list comes back, sorted when it has hits and possibly empty.
    /// </summary>
    public async Task<List<TvtAngMediaItem>> searchMedias(TVTUser myTVTUser, int type, int level, string search, bool includeSubdir = false, int notBase64 = 0, int createDateMode = 0)
    {
        AjouteDebug("searchMedias2 type=" + type + "level=" + level + " search=" + search + " includeSubDir=" + includeSubdir + " createDateMode=" + createDateMode);
        int mediaType = 0;
        int startingLevel = 0;
        switch (type)
        {
            case 4:
                mediaType = 4;
                startingLevel = myTVTUser.startingLevelTemplates;
                break;
            case 5:
            case 16:
            case 28:
                mediaType = 5;
                startingLevel = myTVTUser.startingLevelDatabase;
                break;
            case 15:
                mediaType = 5;
                startingLevel = myTVTUser.startingLevelMD;
                break;
            case 17:
                mediaType = 5;
                var i13 = 525;

                for (var i = 0; i < 5; i += 2)
                {
                    var az = myTVTUser.R.rights[i13 + i];
                    if (az != 0)
                    {
                        startingLevel = az;
                        break;
                    }
                }
                if (startingLevel == 0)
                {
                    return null;
                }
                break;
            case 6:
                mediaType = 6;
                startingLevel = myTVTUser.startingLevelTemplates1b;
                break;
            case 7:
                mediaType = 7;
                startingLevel = myTVTUser.startingLevelGroups;
                break;
            case 11:
                if (myTVTUser.startingLevelmz.ToLower() == "veldania")
                {
                    var i = await getIDFromName("designs\\veldania\\_default\\widgets\\meteo");
                    startingLevel = i;
                }
                else if (myTVTUser.startingLevelmz.ToLower() == "obnotec\\ad")
                {
                    var i = await getIDFromName("designs\\obnotec\\ad\\_default\\widgets\\meteo");
                    startingLevel = i;
                }
                else
                {
                    var i = await getIDFromName("designs\\_default\\widgets\\meteo");
                    startingLevel = i;
                }
                mediaType = 11;
                break;
            case 12:
                if (myTVTUser.startingLevelmz.ToLower() == "obnotec\\ad")
                {
                    var i = await getIDFromName("designs\\obnotec\\ad\\_default\\widgets\\social");
                    startingLevel = i;
                }
                else
                {
                    var i = await getIDFromName("designs\\_default\\widgets\\social");
                    startingLevel = i;
                }
                mediaType = 12;
                break;
            case 14:
                {
                    var i = await getIDFromName("designs\\_default\\widgets\\horloges");
                    startingLevel = i;
                    mediaType = 14;
                    break;
                }
            case 18:
                if (myTVTUser.startingLevelmz.ToLower() == "veldania")
                {
                    var i = await getIDFromName("designs\\veldania\\_default\\widgets\\messages");
                    startingLevel = i;
                }
                else
                {
                    var i = await getIDFromName("designs\\_default\\widgets\\messages");
                    startingLevel = i;
                }
                mediaType = 18;
                break;
            case 19:
                {
                    var i = await getIDFromName("designs\\_default\\widgets\\horoscopes");
                    startingLevel = i;
                    mediaType = 19;
                    break;
                }
            case 21:
                {
                    var i = await getIDFromName("designs\\_default\\widgets\\citations");
                    startingLevel = i;

                    mediaType = 21;
                    break;
                }
            case 23:
                if (myTVTUser.startingLevelmz.ToLower() == "obnotec\\ad")
                {
                    var i = await getIDFromName("designs\\obnotec\\ad\\_default\\widgets\\divers");
                    startingLevel = i;
                }
                else
                {
                    var i = await getIDFromName("designs\\_default\\widgets\\divers");
                    startingLevel = i;
                }
                mediaType = 23;
                break;
            case 24:
                if (myTVTUser.startingLevelmz.ToLower() == "veldania")
                {
                    var i = await getIDFromName("designs\\veldania\\_default\\widgets\\meteo");
                    startingLevel = i;
                }
                else if (myTVTUser.startingLevelmz.ToLower() == "obnotec\\ad")
                {
                    var i = await getIDFromName("designs\\obnotec\\ad\\_default\\widgets\\meteo");
                    startingLevel = i;
                }
                else
                {
                    var i = await getIDFromName("designs\\_default\\widgets\\meteo");
                    startingLevel = i;
                }
                mediaType = 24;
                break;
            case 25:
                {
                    var i = await getIDFromName("designs\\_default\\widgets");
                    startingLevel = i;
                    mediaType = 25;
                    break;
                }
            case 26:
                {
                    var i = await getIDFromName("designs\\veldania\\_default\\widgets\\intramuros");
                    startingLevel = i;
                    mediaType = 26;
                    break;
                }
            case 27:
                {
                    var i = await getIDFromName("designs\\_default\\widgets\\subwidgets");
                    startingLevel = i;
                    mediaType = 27;
                    break;
                }
            default:
                mediaType = 1;
                startingLevel = myTVTUser.startingLevelVideos;
                break;
        }



        AjouteDebug("searchMedias2 pahse2");
        List<TvtAngMediaItem> res = new List<TvtAngMediaItem>();
        try
        {
            if (level == 0)
            {
                level = startingLevel;
            }
            if (level == 0)
            {
                return null;
            }
            var rootname = await getFullMediaItemName(level, "");
            AjouteDebug("searchMedias2  rootname=" + rootname + " level=" + level);
            // Only the video and database trees are checked against the root path; widgets,
            // templates and the other types are searched without it.
            switch (mediaType)
            {
                case 1:
                    var _ = await verifyIfUserCanAccessMedia(myTVTUser, rootname, 0, false, null, false);
                    if (_ == null)
                    {
                        return null;
                    }
                    break;
                case 5:
                    var accessible = await verifyIfUserCanAccessMedia(myTVTUser, rootname, 5, false, null, false);
                    if (accessible == null)
                    {
                        return null;
                    }
                    break;
            }


            // With includeSubdir false, fs keeps the values set by its constructor, and those are
            // passed to the repository unchanged.
            var fs = new forSubdir();

            int modeSubdir = 0;
            if (includeSubdir)
            {
                modeSubdir = 1;
                // With subfolders included, every descendant folder id is collected, both as a
                // comma list and as ids, for the repository search.
                fs = await getSubDirMediaItems(level, "");
                if (fs.ids != null)
                {
                    AjouteDebug("searchMedias2 listSubDirs count=" + fs.ids.Count);
                }
            }

            // modeSubdir 1 tells the repository to search the collected folder list;
            // createDateMode is passed through unchanged.
            var mil = await _mediaItemRepository.SearchByTextAsync(search, mediaType, level, modeSubdir, fs.listSubDirs, fs.ids, createDateMode);
            if (mil != null && mil.Count > 0)
            {
                AjouteDebug("searchMedias2 count=" + mil.Count);
                if (res == null)
                {
                    res = new List<TvtAngMediaItem>();
                }



                rootname = "";
                // With subfolders, each hit is given its own parent's path; without them, every
                // hit shares the path of level.
                if (includeSubdir)
                {
                    for (var i = 0; i < mil.Count; i++)
                    {
                        rootname = await getFullMediaItemName(mil[i].level, "");
                        if (mil[i].dirType == 1)
                        {
                            // Folders are added with notBase64 1, and files with the caller's
                            // notBase64.
                            var ang = await addMediaItem(myTVTUser, mil[i], rootname, type, 1, false, 0);
                            if (ang != null)
                            {
                                res.Add(ang);
                            }
                        }
                        else
                        {

                            var ang = await addMediaItem(myTVTUser, mil[i], rootname, type, notBase64, false, 0);
                            if (ang != null)
                            {
                                res.Add(ang);
                            }
                        }
                    }
                }
                else
                {
                    rootname = await getFullMediaItemName(level, "");
                    for (var i = 0; i < mil.Count; i++)
                    {
                        if (mil[i].dirType == 1)
                        {
                            var ang = await addMediaItem(myTVTUser, mil[i], rootname, type, 1, false, 0);
                            if (ang != null)
                            {
                                res.Add(ang);
                            }
                        }
                        else
                        {
                            var ang = await addMediaItem(myTVTUser, mil[i], rootname, type, notBase64, false, 0);
                            if (ang != null)
                            {
                                res.Add(ang);
                            }
                        }
                    }
                }
                res.Sort();
            }
            else
            {
                AjouteDebug("searchMedias2 no result");
            }
        }
        catch (Exception e)
        {
            AjouteDebug("searchMedias2 Exception error:" + e.Message);
        }
        return res;
    }

    /// <summary>
    /// Depth-first collector. It adds level to fs.listSubDirs, and to fs.ids when that list exists,
    /// then recurses into each child folder. Example: 10 with children 11 (which holds 13) and 12
    /// gives '10,11,13,12'. The same fs is passed down and returned.
    /// </summary>
    private async Task<forSubdir> getSubDirMediaItems1(int level, forSubdir fs)
    {
        if (fs.listSubDirs != "")
        {
            fs.listSubDirs += ",";
        }
        // Ids are joined as "12,15", the form the repository reads for its SQL IN list. The
        // traversal is depth first and includes level itself.
        fs.listSubDirs += level;
        if (fs.ids != null)
        {
            fs.ids.Add(level);
        }

        var mild = await _mediaItemRepository.GetDirectoriesByLevelAsync(level);
        if (mild != null && mild.Count > 0)
        {
            for (var i = 0; i < mild.Count; i++)
            {
                fs = await getSubDirMediaItems1(mild[i].compteur, fs);

            }
        }

        return fs;
    }

    /// <summary>
    /// source is the starting text of the list, and searchMedias passes an empty string. An
    /// exception keeps whatever was collected before it.
    /// </summary>
    private async Task<forSubdir> getSubDirMediaItems(int level, string source)
    {
        var fs = new forSubdir();

        fs.listSubDirs = source;

        try
        {
            fs = await getSubDirMediaItems1(level, fs);
        }
        catch (Exception e)
        {
            AjouteDebug("getSubDirMediaItems Exception error:" + e.Message);
        }

        return fs;
    }

    /// <summary>
    /// Rebuilds thumbnail, size and duration for one row found by id, reading its file from the
    /// videos tree on disk. Returns false when the row is missing or on error.
    /// </summary>
    public async Task<bool> updateThumbnailFromId(int fileId, int idUser)
    {
        try
        {
            AjouteDebug("updateThumbnailFromId fileId=" + fileId);
            var mi = await _mediaItemRepository.GetByIdAsync(fileId);
            if (mi != null)
            {
                mi.putArgument();
                var origName = await getFullMediaItemName(fileId, "");
                origName = origName.TrimEnd('\\');

                // The file is mediasDir plus 'videos\\' plus the item's relative path, for example
                // 'Clients\\a.mp4'.
                var filename = Path.Combine(AppConfig.Configuration.mediasDir, "videos\\" + origName);
                AjouteDebug("updateThumbnailFromId filename=" + filename);
                var res = await updateThumbnail(mi, filename, idUser);
                return res;
            }
            AjouteDebug("updateThumbnailFromId cannot find mi");
        }
        catch (Exception e)
        {
            AjouteDebug("updateThumbnailFromId Exception error:" + e.Message);
        }

        return false;
    }

    /// <summary>
    /// Fonction englobantpour generer et ecrir les thumbnails en base
    /// </summary>
    /// <param name="mi">MediaItem</param>
    /// <param name="res">L'original</param>
    /// <returns></returns>
    public async Task<bool> updateThumbnail(MediaItems mi, string res, int idUser)
    {
        // Makes the thumbnail for file res and stores duration and size on mi. For .png and .jpg
        // it also reduces the original to the nearest folder limit, then writes mi back with
        // idUser. It returns false only when the first thumbnail call gives nothing; thrown errors
        // reach the caller.
        AjouteDebug("updateThumbnail P1 res=" + res);
        var res1 = res;
        var ext14 = Path.GetExtension(res);
        // For a PDF (lower-case extension), page 1 is rendered to a high-definition JPEG and used
        // as the thumbnail source. If rendering fails, the PDF itself is passed on.
        if (ext14 == ".pdf")
        {
            var highDef = ThumbnailTempNames.getVignetteVideoTempNameOriginalSize(res);
            var mustCopy14 = gerePDF(res, highDef);
            if (mustCopy14)
            {
                res1 = highDef;
            }
        }
        AjouteDebug("updateThumbnail P2 res=" + res);
        // temp is the thumbnail file name derived from the original path; its folder is created
        // before the service writes to it.
        var temp = ThumbnailTempNames.getVignetteVideoTempName(res);

        AjouteDebug("updateThumbnail P3 temp=" + temp);
        customIO.creeTousDirectory(temp);

        AjouteDebug("updateThumbnail P4");
        const int THUMB_SIZE = 256;
        var tr = await _thumbnailService.GenerateThumbnailAsync(res1, temp, THUMB_SIZE, THUMB_SIZE);

        if (tr == null)
        {
            AjouteDebug("updateThumbnail cannot get ThumbnailResult");
            return false;
        }

        AjouteDebug("updateThumbnail P5 tr.DurationInSeconds=" + tr.DurationInSeconds);

        int duration = 0;
        // The cast comes before the multiplication: 12.7 seconds becomes 12, then 12000 ms. A
        // missing or zero duration leaves 0 and no duration file is written.
        if (tr.DurationInSeconds.HasValue)
        {
            duration = (int)tr.DurationInSeconds.Value * 1000;
        }
        else
        {
            duration = 0;
        }

        var ext = Path.GetExtension(res);
        AjouteDebug("updateThumbnail duration=" + duration + " ext=" + ext + " tr=" + SerializationUtils.SerializeObject(tr));
        if (duration != 0)
        {
            try
            {
                // 29/01/2020: écriture du fichier de durée qui doit être identique à la date du fichier original

                var file = Path.GetFileName(res);
                // Duration file name: 'clip.mp4' in folder D becomes 'D\\temp\\clip_mp4.txt',
                // holding the milliseconds, and its write time is set to the original's. A name
                // without a dot, a missing temp folder or any other failure is swallowed by the
                // catch.
                var pos = file.LastIndexOf('.');
                var directory = Path.GetDirectoryName(res);
                var nameF = directory + "\\temp\\" + $@"{file.Substring(0, pos)}_{file.Substring(pos + 1)}.txt";
                StreamWriter sw = File.CreateText(nameF);
                sw.Write(duration.ToString());
                sw.Close();
                FileInfo dt = new FileInfo(res);
                FileInfo dt1 = new FileInfo(nameF);
                dt1.LastWriteTime = dt.LastWriteTime;
            }
            catch
            {
            }

        }


        // Width and height come from the thumbnail service; for images they may be replaced below.
        mi.duration = duration;
        mi.sizex = tr.OriginalWidth;
        mi.sizey = tr.OriginalHeight;


        // Only .png and .jpg originals, in any case, are compared with a folder limit; every other
        // format keeps its reported size.
        if (ext.ToLower() == ".png" || ext.ToLower() == ".jpg")
        {
            // The limit is the size of the nearest folder above that has one. A zero in either
            // value means no limit, and both blocks below are skipped.
            var t = await FindMaxWidthAndHeightAsync(mi.level, 0);
            var maxx = t.maxWidth;
            var maxy = t.maxHeight;
            AjouteDebug("findMaxWithAndHeight:" + maxx + "x" + maxy);
            // final is where the untouched original is parked: 'D\\photo.jpg' becomes
            // 'D\\temp\\photo_original.jpg'.
            var final = Path.GetDirectoryName(res) + "\\temp\\" +
                        Path.GetFileNameWithoutExtension(res) +
                        "_original" + Path.GetExtension(res);
            var mimeType = MimeTypeHelper.GetMimeFromFile(res);
            AjouteDebug("ext=" + ext + " mimeType=" + mimeType);

            // When MimeTypeHelper reports a .jpg as image/x-png and a folder limit exists, the
            // file is redrawn as a JPEG, reduced if needed. This happens even when the size
            // already fits.
            if (ext.ToLower() == ".jpg" && mimeType == "image/x-png")
            {
                AjouteDebug("Progressive JPEG détecté!");
                var test = false;
                if (maxx != 0 && maxy != 0)
                {
                    if (mi.sizex > maxx || mi.sizey > maxy)
                    {
                        test = true;
                        if (mi.sizex > maxx)
                        {
                            // Scaling keeps the aspect ratio. 4000x3000 under a 1920x1080 limit
                            // first becomes 1920x1440; the height test then gives height 1080 and
                            // width (int)(1080 / 0.75) = 1440, so the result is 1440x1080.
                            var k2 = (float)mi.sizey / (float)mi.sizex;
                            mi.sizex = maxx;
                            mi.sizey = (int)(k2 * mi.sizex);
                            if (mi.sizey > maxy)
                            {
                                mi.sizey = maxy;
                                mi.sizex = (int)(mi.sizey / k2);
                            }
                        }
                        else
                        {
                            var k2 = (float)mi.sizex / (float)mi.sizey;
                            mi.sizey = maxy;
                            mi.sizex = (int)(k2 * mi.sizey);
                            if (mi.sizex > maxx)
                            {
                                mi.sizex = maxx;
                                mi.sizey = (int)(mi.sizex / k2);
                            }
                        }
                        // Values within 2 pixels of 1080 beside 1920, or within 4 of 2160 beside
                        // 3840, are snapped. Example: 3000x1687 under 1920x1080 gives 1920 by
                        // (int)(0.5623 x 1920) = 1079, which is snapped to 1080.
                        if (mi.sizex == 1920 && mi.sizey >= (1080 - 2) && mi.sizey <= (1080 + 2))
                        {
                            mi.sizey = 1080;
                        }
                        if (mi.sizey == 1920 && mi.sizex >= (1080 - 2) && mi.sizex <= (1080 + 2))
                        {
                            mi.sizex = 1080;
                        }
                        if (mi.sizex == 3840 && mi.sizey >= (2160 - 4) && mi.sizey <= (2160 + 4))
                        {
                            mi.sizey = 2160;
                        }
                        if (mi.sizey == 3840 && mi.sizex >= (2160 - 4) && mi.sizex <= (2160 + 4))
                        {
                            mi.sizex = 2160;
                        }
                    }
                    AjouteDebug("Progressive JPEG transcode!");
                    // The original's write time is taken before the move so it can be stamped on
                    // the redrawn file.
                    var fileInfo = new FileInfo(res);

                    if (File.Exists(final))
                    {
                        try
                        {
                            File.Delete(final);
                        }
                        catch { }
                    }
                    // Move old files to temp directory
                    File.Move(res, final);
                    // The original is scaled to the new bitmap's width and height.
                    using (var f1 = System.Drawing.Image.FromFile(final))
                    using (var bmp = new System.Drawing.Bitmap(mi.sizex, mi.sizey, System.Drawing.Imaging.PixelFormat.Format24bppRgb))
                    {
                        using (var g = System.Drawing.Graphics.FromImage(bmp))
                        {
                            g.DrawImage(f1, new System.Drawing.Rectangle(0, 0, mi.sizex, mi.sizey));
                        }
                        bmp.Save(res, System.Drawing.Imaging.ImageFormat.Jpeg);
                    }

                    if (File.Exists(res))
                    {
                        // After a reduction, mi takes the width and height read from the written
                        // file.
                        if (test)
                        {
                            // Ufilisé dansles json envoyés, le plus important
                            // Pour permettre des vidéos plus petites que prévues.
                            var t1 = _mediaInfoService.GetMediaInfo(res);
                            mi.sizex = t1.Width;
                            mi.sizey = t1.Height;
                        }
                        AjouteDebug("Progressive JPEG transcode succeeded!");
                        var fileInfo1 = new FileInfo(res);
                        fileInfo1.LastWriteTime = fileInfo.LastWriteTime;
                        try
                        {
                            File.Delete(final);
                        }
                        catch { }
                    }
                    else
                    {
                        AjouteDebug("Progressive JPEG transcode no success!");
                        // If no file appears at res, the original is moved back and keeps its
                        // write time.
                        File.Move(final, res);
                        var fileInfo1 = new FileInfo(res);
                        fileInfo1.LastWriteTime = fileInfo.LastWriteTime;

                    }

                }
            }
            // General reduction for .png and .jpg, with the same aspect rule and snapping as
            // above. It runs whenever the current size in mi exceeds the folder limit.
            if (maxx != 0 && maxy != 0)
            {
                AjouteDebug("updateThumbnail findMaxWithAndHeight:" + maxx + "x" + maxy);
                if (mi.sizex > maxx || mi.sizey > maxy)
                {
                    AjouteDebug("updateThumbnail too big size: " + mi.sizex + "x" + mi.sizey + " for " + res);
                    if (mi.sizex > maxx)
                    {
                        var k1 = (float)mi.sizey / (float)mi.sizex;
                        mi.sizex = maxx;
                        mi.sizey = (int)(k1 * mi.sizex);
                        if (mi.sizey > maxy)
                        {
                            mi.sizey = maxy;
                            mi.sizex = (int)(mi.sizey / k1);
                        }
                    }
                    else
                    {
                        var k1 = (float)mi.sizex / (float)mi.sizey;
                        mi.sizey = maxy;
                        mi.sizex = (int)(k1 * mi.sizey);
                        if (mi.sizex > maxx)
                        {
                            mi.sizex = maxx;
                            mi.sizey = (int)(mi.sizex / k1);
                        }
                    }
                    if (mi.sizex == 1920 && mi.sizey >= (1080 - 2) && mi.sizey <= (1080 + 2))
                    {
                        mi.sizey = 1080;
                    }
                    if (mi.sizey == 1920 && mi.sizex >= (1080 - 2) && mi.sizex <= (1080 + 2))
                    {
                        mi.sizex = 1080;
                    }
                    if (mi.sizex == 3840 && mi.sizey >= (2160 - 4) && mi.sizey <= (2160 + 4))
                    {
                        mi.sizey = 2160;
                    }
                    if (mi.sizey == 3840 && mi.sizex >= (2160 - 4) && mi.sizex <= (2160 + 4))
                    {
                        mi.sizex = 2160;
                    }

                    AjouteDebug("must reduce to " + mi.sizex + "x" + mi.sizey);
                    FileInfo fi = new FileInfo(res);
                    // Move old files to temp directory

                    if (File.Exists(final))
                    {
                        try
                        {
                            File.Delete(final);
                        }
                        catch { }
                    }
                    // The original is parked at final before the thumbnail service is called again
                    // with res1 and temp.
                    File.Move(res, final);
                    var ty1 = await _thumbnailService.GenerateThumbnailAsync(res1, temp, THUMB_SIZE, THUMB_SIZE);
                    // If that call gives nothing, the original goes back to res with its first
                    // reported size and its write time.
                    if (ty1 == null)
                    {
                        AjouteDebug("updateThumbnail cannot reduce " + res1);
                        File.Move(final, res);
                        // The original is back, so the item keeps its original size.
                        mi.sizex = tr.OriginalWidth;
                        mi.sizey = tr.OriginalHeight;
                        FileInfo fi1 = new FileInfo(res);
                        fi1.LastWriteTime = fi.LastWriteTime;
                    }
                    else
                    {

                        AjouteDebug("updateThumbnailsuccedd to reduce " + res1);
                        // Otherwise, when a file exists at res, mi takes its measured size and the
                        // parked original is deleted. When none exists, the original is restored
                        // as in the failure case.
                        if (File.Exists(res))
                        {
                            var xx = _mediaInfoService.GetMediaInfo(res);
                            mi.sizex = xx.Width;
                            mi.sizey = xx.Height;
                            AjouteDebug("succeeded to reduce to " + mi.sizex + "x" + mi.sizey);
                            FileInfo fi1 = new FileInfo(res);
                            fi1.LastWriteTime = fi.LastWriteTime;
                            try
                            {
                                File.Delete(final);
                            }
                            catch { }
                        }
                        else
                        {
                            File.Move(final, res);
                            mi.sizex = tr.OriginalWidth;
                            mi.sizey = tr.OriginalHeight;
                            FileInfo fi1 = new FileInfo(res);
                            fi1.LastWriteTime = fi.LastWriteTime;
                        }
                    }
                }
            }

        }

        AjouteDebug("updateThumbnail avant size=" + mi.sizex + "x" + mi.sizey);

        // Reached on every path that neither threw nor returned false at the first thumbnail step,
        // even when nothing was resized.
        await _mediaItemRepository.UpdateAsync(mi, idUser);
        return true;
    }

    /// <summary>
    /// Renders page 1 of the PDF to highdef as a JPEG, with 1920 as the size argument, then gives
    /// the image the PDF's write time. Returns true on success and false on any exception, in which
    /// case updateThumbnail keeps the PDF as source.
    /// </summary>
    private bool gerePDF(string namePDF, string highdef)
    {
        try
        {
            var px = 1920;
            // Load a PDF document.
            using (PdfDocumentProcessor p = new PdfDocumentProcessor())
            {
                p.LoadDocument(namePDF, true);
                var page = p.Document.Pages.Count();
                FileInfo fi = new FileInfo(namePDF);

                using (var bmp = p.CreateBitmap(1, px))
                {
                    bmp.Save(highdef,
                        System.Drawing.Imaging.ImageFormat.Jpeg);
                }
                FileInfo fi1 = new FileInfo(highdef);
                fi1.LastWriteTime = fi.LastWriteTime;

            }
            return true;
        }
        catch (Exception e)
        {
            AjouteDebug("cannot create page 1 for " + namePDF + " error:" + e.Message);
        }

        return false;
    }

    /// <summary>
    /// Let's find maxWidth and MaxHeight in parent directory
    /// The fisrt found stop the loop
    /// </summary>
    /// <param name="dirID"></param>
    /// <returns></returns>
    public async Task<(int maxWidth, int maxHeight)> FindMaxWidthAndHeightAsync(int dirID, int depth = 0)
    {
        // Climbs from dirID through the folders above it and returns the size of the first folder
        // whose width or height is non-zero. Example: folder 30 at 0x0 inside folder 20 at
        // 1920x1080 gives (1920, 1080). It returns (0,0) at the root, for a missing row, for a row
        // that is not a folder, or past depth 50, so at most 51 rows are read.
        AjouteDebug($"FindMaxWidthAndHeightAsync START dirID={dirID} depth={depth}");
        if (depth > 50)
        {
            AjouteDebug($"FindMaxWidthAndHeightAsync ABORT: max depth reached dirID={dirID}");
            return (0, 0);
        }
        if (dirID == 0)
        {
            AjouteDebug($"FindMaxWidthAndHeightAsync dirID=0, returning (0,0)");
            return (0, 0);
        }

        AjouteDebug($"FindMaxWidthAndHeightAsync calling GetByIdAsync dirID={dirID}");
        var mi = await _mediaItemRepository.GetByIdAsync(dirID);
        AjouteDebug($"FindMaxWidthAndHeightAsync GetByIdAsync returned mi={mi?.Compteur} name={mi?.name}");

        if (mi != null)
        {
            if (mi.dirType == 1)
            {
                // C'est un répertoire
                if (mi.sizex != 0 || mi.sizey != 0)
                {
                    AjouteDebug($"FindMaxWidthAndHeightAsync FOUND size={mi.sizex}x{mi.sizey} at dirID={dirID}");
                    return (mi.sizex, mi.sizey);
                }
                // Remonter au répertoire parent
                if (mi.Level != 0)
                {
                    AjouteDebug($"FindMaxWidthAndHeightAsync recursing to parent Level={mi.Level}");
                    return await FindMaxWidthAndHeightAsync(mi.Level, depth + 1);
                }
            }
        }
        AjouteDebug($"FindMaxWidthAndHeightAsync END dirID={dirID} returning (0,0)");
        return (0, 0);
    }

    /// <summary>
    /// Sets lastModified to newDate on dirID and each folder above it. It stops at the root or at
    /// the first row that is missing, not a folder, or not type 1. legal is passed along unchanged.
    /// </summary>
    private async Task updateLastModifiedDateForDirectory(int dirID, DateTime newDate, bool legal)
    {

        try
        {
            AjouteDebug("updateLastModifiedDateForDirectory dirID=" + dirID);
            var mi = await _mediaItemRepository.GetByIdAsync(dirID);
            if (mi == null || mi.dirType != 1 || mi.type != 1)
            {
                AjouteDebug("updateLastModifiedDateForDirectory mi=null or dirtype!=1 !");
                return;
            }
            mi.lastModified = newDate;
            await _mediaItemRepository.UpdateAsync(mi, dirID);
            if (mi.level != 0)
            {
                await updateLastModifiedDateForDirectory(mi.level, newDate, legal);
            }
        }
        catch (Exception e)
        {
            AjouteDebug("updateLastModifiedDateForDirectory Exception error:" + e.Message);
        }

    }

    #region fonctions SharePoint

    /// <summary>
    /// Permet de lancer la récupération depuis le SharePoint
    /// </summary>
    /// <param name="mi"></param>
    private async Task chercheMediasPourCacheServeurSharePoint(MediaItems mi)
    {
        // Treats the item's file as a parameter file. If it loads as TVTAwesomiumParams, command10
        // is set to a 'SharepointFiles' folder beside the item and the request is written to a
        // fixed XML under TVToolsDir. The external tool then runs with argument 2, and its result
        // XML lists file names in command2. Each name is registered and thumbnailed by
        // chercheMediasPourCacheServeurSharePointOne.
        try
        {
            var origName = await getFullMediaItemName(mi.Compteur, "");
            origName = origName.TrimEnd('\\');
            AjouteDebug("chercheMediasPourCacheServeurSharePoint origName=" + origName);
            // root1 is the item's folder relative to the videos tree, so the target on disk is
            // mediasDir\\videos\\root1\\SharepointFiles.
            var root1 = Path.GetDirectoryName(origName);
            var ss = new TVTAwesomiumParams();
            var filename = AppConfig.Configuration.mediasDir + "\\videos\\" + origName;
            AjouteDebug("chercheMediasPourCacheServeurSharePoint filename=" + filename + " root1=" + root1);
            var t1 = ss.load(filename);
            if (t1 != null)
            {
                AjouteDebug("succeed");
                //C'est un Sharepoint
                var ss1 = _configuration.TVToolsDir + "\\prive\\dotnet\\QuaviZoScanner\\TVTCore\\sharepointWeb.xml";
                AjouteDebug("save to " + ss1);
                var nomDir = "SharepointFiles";
                var root = AppConfig.Configuration.mediasDir + "\\videos\\" + root1;
                root = root + "\\" + nomDir;
                t1.command10 = root;
                t1.write(ss1);

                // startTVTCore blocks this thread until the tool exits or is killed; the result
                // file is read only after that.
                startTVTCore(2);

                var ss2 = _configuration.TVToolsDir + "\\prive\\dotnet\\QuaviZoScanner\\TVTCore\\sharepointresWeb.xml";
                if (File.Exists(ss2))
                {
                    var t2 = ss.load(ss2);
                    if (t2 != null)
                    {
                        // A status other than OK is only logged, and the listed files are still
                        // processed.
                        if (t2.command1 != "OK")
                        {
                            AjouteDebug("chercheMediasPourCacheServeurSharePoint problem=" + t2.command1);
                        }
                        if (t2.command2 != "")
                        {
                            AjouteDebug("chercheMediasPourCacheServeurSharePoint files=" + t2.command2);
                            var files = t2.command2.Split(';').ToList();
                            if (files != null && files.Count > 0)
                            {
                                for (int i = 0; i < files.Count; i++)
                                {
                                    await chercheMediasPourCacheServeurSharePointOne(mi, files[i], root1);
                                }
                            }
                        }
                        else
                        {
                            AjouteDebug("chercheMediasPourCacheServeurSharePoint nothing in command2!");
                        }
                    }
                    else
                    {
                        AjouteDebug("chercheMediasPourCacheServeurSharePoint res file problem");
                    }
                }
                else
                {
                    AjouteDebug("chercheMediasPourCacheServeurSharePoint cannot load res file");
                }
            }

        }
        catch (Exception e)
        {
            AjouteDebug("chercheMediasPourCacheServeurSharePoint catch error: " + e.Message);
            return;

        }
    }


    /// <summary>
    /// Permet de lancer la récupération d'un fichier depuis le SharePoint
    /// </summary>
    /// <param name="mi"></param>
    /// <param name="filename"></param>
    /// <param name="root1"></param>
    /// <returns></returns>
    private async Task chercheMediasPourCacheServeurSharePointOne(MediaItems mi, string filename, string root1)
    {

        // Makes sure a folder named SharepointFiles exists under the item's parent, then finds or
        // creates the row for filename in it. The file's thumbnail is then updated from disk with
        // user 0 and the change is journalled. A failed folder creation ends the call.
        try
        {
            var nomDir = "SharepointFiles";
            var root = AppConfig.Configuration.mediasDir + "\\videos\\" + root1;
            root = root + "\\" + nomDir;
            AjouteDebug("chercheMediasPourCacheServeurSharePointOne filename=" + filename + " root=" + root1 + " root="+root);

            // first verify if we need create directory
            MediaItems rootMi = null;
            MediaItems fileMi = null;
            // GetByLevelAsync is called here with its default last argument.
            var list = await _mediaItemRepository.GetByLevelAsync(mi.level, null, "");
            if (list != null && list.Count > 0)
            {
                for (var i = 0; i < list.Count; i++)
                {
                    if (list[i].dirType == 1)
                    {
                        if (list[i].name == nomDir)
                        {
                            rootMi = list[i];
                            break;
                        }
                    }
                }
            }
            if (rootMi == null)
            {
                //Create directory

                AjouteDebug("chercheMediasPourCacheServeurSharePointOne doit créer " + root);
                // CreateMediaItems takes the title before the name: the empty string becomes the
                // title and nomDir the name, with dirType 1 for a folder.
                rootMi = await CreateMediaItems(mi.level, 1, 1, "", nomDir, 0, 0, "");
                if (rootMi == null)
                {

                    return;
                }
                await _journalModifRepository.FinChangementPourMediaItemAsync(0, 2, 0, rootMi.Compteur, 4, "");

            }
            else
            {
                list = await _mediaItemRepository.GetByLevelAsync(rootMi.compteur, null, "");
                if (list != null && list.Count > 0)
                {
                    for (var i = 0; i < list.Count; i++)
                    {
                        // Only a folder that already existed is searched; a match on either the
                        // stored name or the title reuses that row.
                        if (list[i].name == filename || list[i].title == filename)
                        {
                            fileMi = list[i];
                            break;
                        }
                    }
                }
            }

            if (fileMi == null)
            {
                AjouteDebug("chercheMediasPourCacheServeurSharePointOne create MediaItems: " + filename);
                fileMi = await CreateMediaItems(rootMi.compteur, 1, 0, "", filename, 0, 0, "");

            }

            if (fileMi != null)
            {
                if (fileMi != null)
                {
                    var file = root + "\\" + filename;
                    AjouteDebug("chercheMediasPourCacheServeurSharePointOne update thumbnail for: " + file);
                    await updateThumbnail(fileMi, file, 0);
                    await _journalModifRepository.FinChangementPourMediaItemAsync(0, 2, 0, fileMi.compteur, 4, "");
                }
            }
        }
        catch (Exception e)
        {

            AjouteDebug("chercheMediasPourCacheServeurSharePointOne catch error: " + e.Message);
        }
    }

    /// <summary>
    /// Creates a row under folder level. The parameters cross over: name becomes the title and
    /// filename the stored name. Sizes start at 0 and subtype is empty, and user is handed to the
    /// repository. Returns the created row, or null on an exception.
    /// </summary>
    public async Task<MediaItems> CreateMediaItems(int level, int type, int dirType, string name, string filename, int duration,
       int encoded, string user = "")
    {
        try
        {
            var mi = new MediaItems
            {
                level = level,
                @type = type,
                dirType = dirType,
                name = filename,
                title = name,
                duration = duration,
                encoded = encoded,
                sizex = 0,
                sizey = 0,
                subtype = "",
            };


            var m = await _mediaItemRepository.CreateAsync(mi, user);
            return m;
        }
        catch (Exception e)
        {
            var cas = e.Message;
            AjouteDebug("createMediaItemsCE error=" + cas);
        }
        return null;
    }

    /// <summary>
    /// Runs the external tool from its folder under TVToolsDir with com as its only argument, and
    /// waits synchronously. The wait is one second, then up to 1000 checks 100 ms apart, so about
    /// 101 seconds in all before the process is killed. Errors are logged and swallowed.
    /// </summary>
    private void startTVTCore(int com)
    {
        try
        {
            AjouteDebug("startTVTCore com=" + com);
            var ddd = new ProcessStartInfo();
            ddd.FileName = "QuaviZoScannerCore.exe";

            ddd.Arguments = com.ToString();
            var cas = _configuration.TVToolsDir + "\\prive\\dotNET\\QuaviZoScanner\\" + "TVTCore";
            ddd.WorkingDirectory = cas;

            System.Diagnostics.Process? appProcess = null;



            // Process.Start can return null, and then there is nothing to wait for or release.
            appProcess = System.Diagnostics.Process.Start(ddd);
            Thread.Sleep(1000);

            if (appProcess != null)
            {
                for (var i = 0; i < 1000; i++)
                {
                    if (appProcess.HasExited)
                    {
                        AjouteDebug("startTVTCore end detected");
                        break;
                    }
                    Thread.Sleep(100);
                }
            }


            if (appProcess != null)
            {
                if (appProcess.HasExited == false)
                {
                    // A process still running after the wait is killed before it is closed and
                    // disposed.
                    appProcess.Kill();
                }
                appProcess.Close();
                appProcess.Dispose();
                appProcess = null;
            }

            AjouteDebug("startTVTCore end");
        }
        catch (Exception e)
        {
            AjouteDebug("startTVTCore catch error: " + e.Message);
        }
    }



    #endregion

    /// <summary>
    /// Finaliser l'uploader appele par l'interface pour indiquer Vignette en cours
    /// </summary>
    /// <param name="myTVTUser"></param>
    /// <param name="dirID"></param>
    /// <param name="databaseID"></param>
    /// <param name="destFilename"></param>
    /// <param name="tempFilename"></param>
    /// <returns></returns>
    public async Task<TvtAngMediaItem> UploadFileEnd(TVTUser myTVTUser, int dirID, int databaseID, string canvaId, string tempFilename, string destFilename)
    {
        // Finishes a chunked upload. Both names are validated first; a 'complexFile:' destination
        // skips the string check but not the extension check. The temp file's MIME type must then
        // suit the destination, and the user needs write access to dirID and, for a replacement,
        // to databaseID. The work is done by createMediaItemAndBuildThumbnail with transcoding
        // requested; any refusal or error returns null.
        if (MimeTypeHelper.validateString(tempFilename) == -1)
        {
            return null;
        }
        if (destFilename.StartsWith("complexFile:") == false)
        {
            if (MimeTypeHelper.validateString(destFilename) == -1)
                return null;
        }
        if (!MimeTypeHelper.CheckFileExtensionValid(destFilename))
        {
            AjouteDebug("UploadFileEnd not authorized (ext problem) for ID=" + dirID + " name=" + destFilename + " temp=" + tempFilename);
            return null;
        }


        AjouteDebug("UploadFileEnd A4");
        try
        {
            AjouteDebug("UploadFileEnd A5");
            // The chunks were written into uploadMedias (MediaUploadController): read them from there.
            tempFilename = Path.Combine(AppConfig.Configuration.uploadMedias, tempFilename);
            var mimeType = MimeTypeHelper.GetMimeFromFile(tempFilename);
            AjouteDebug("UploadFileEnd mimeType=" + mimeType + " for temp=" + tempFilename);

            // Which MIME types suit which extensions is decided by MimeTypeHelper.
            if (!MimeTypeHelper.CheckMimeTypeValid(mimeType, destFilename))
            {
                AjouteDebug("UploadFileEnd not authorized (mime Type problem) for ID=" + dirID + " name=" + destFilename + " temp=" + tempFilename);
                return null;
            }
            var origName = await getFullMediaItemName(dirID, "");
            origName = origName.TrimEnd('\\');

            var mi1 = await verifyIfUserCanAccessMedia(myTVTUser, origName, 0, true, null, false);
            if (mi1 == null)
            {
                AjouteDebug("UploadFileEnd not authorized for ID=" + dirID + " name=" + origName);
                return null;
            }

            if (databaseID != 0)
            {

                // For a replacement, databaseID names the existing row, and its own path is
                // checked for write access in tree 0.
                origName = await getFullMediaItemName(databaseID, "");
                origName = origName.TrimEnd('\\');

                { var mi = await verifyIfUserCanAccessMedia(myTVTUser, origName, 0, true, null, false);
                    if (mi == null)
                    {
                        AjouteDebug("UploadFileEnd not authorized for databaseID=" + dirID + " name=" + origName);
                        return null;
                    }
                }
            }

            AjouteDebug("UploadFileEnd dirID=" + dirID + " databaseID=" + databaseID + " canvaId=" + canvaId + " tempFilename=" + tempFilename + " destFilename=" + destFilename);

            var at = await createMediaItemAndBuildThumbnail(myTVTUser, null, dirID, destFilename,
                    tempFilename, databaseID, canvaId, true);
            AjouteDebug("UploadFileEnd SerializeObject=" + SerializationUtils.SerializeObject(at));

            return at;
        }
        catch (Exception e)
        {
            AjouteDebug("UploadFileEnd Exception error:" + e.Message);
        }
        return null;
    }

    /// <summary>
    /// Places an uploaded file in the media tree and returns its DTO. The file comes from
    /// ChunkCopy, a path that is moved into place, or from postedFile when ChunkCopy is empty. With
    /// databaseID set, the existing row's file is overwritten; otherwise a row is found or created
    /// by name, or created under an id-based name when the name is rejected. Then come thumbnail,
    /// optional transcoding job, folder dates, journal, spreadsheet export and playlist notices, in
    /// that order.
    /// </summary>
    private async Task<TvtAngMediaItem> createMediaItemAndBuildThumbnail(TVTUser myTVTUser, IFormFile postedFile,
        int dirID, string file, string ChunkCopy, int databaseID, string canvaId, bool mustTranscode)
    {
        string res = "";
        AjouteDebug("createMediaItemAndBuildThumbnail dirID=" + dirID + " file=" + file + " databaseID=" + databaseID + "  canvaId=" + canvaId);
        try
        {
            // dirID 0 falls back to the user's video root; with none set the upload is refused.
            if (dirID == 0)
            {
                if (myTVTUser.startingLevelVideos != 0)
                {
                    dirID = myTVTUser.startingLevelVideos;
                    AjouteDebug("createMediaItemAndBuildThumbnail dirID from startingLevel=" + dirID);
                }
                else
                {
                    AjouteDebug("createMediaItemAndBuildThumbnail dirID=0 --> failed!");
                    return null;
                }
            }
            var res1 = new List<TvtAngMediaItem>();
            var origName = await getFullMediaItemName(dirID, "");

            AjouteDebug("createMediaItemAndBuildThumbnail root=" + origName);

            // origName keeps its trailing backslash here; it is used at the end as the parent path
            // for the DTO.
            var mi1 = await verifyIfUserCanAccessMedia(myTVTUser, origName, 0, true, null, false);
            if (mi1 == null)
            {
                return null;
            }

            var mustUpdate = false;
            var psdMode = false;
            MediaItems mi;
            if (databaseID != 0)
            {

                // Replacement: the row must exist, and its stored name replaces the uploaded one
                // so the file lands on the same path. Write access is checked on that file path,
                // with the row passed to the check.
                mi = await _mediaItemRepository.GetByIdAsync(databaseID);
                if (mi == null)
                {
                    AjouteDebug("createMediaItemAndBuildThumbnail cannot get mi from DatabaseID=" + databaseID);
                    return null;
                }
                mi.putArgument();
                file = mi.name;
                
                var origName1 = await getFullMediaItemName(databaseID, mi.name);
                origName1 = origName1.TrimEnd('\\');

                var mi2 = await verifyIfUserCanAccessMedia(myTVTUser, origName1, 0, true, mi, false);
                if (mi2 == null)
                {
                    return null;
                }
            }
            else
            {
                var doit = true;
                // A 'complexFile:' name (the prefix is 12 characters) is kept only when
                // validateString1 returns 0. A plain name is kept when bit 2 of bufVX[9] is set,
                // or when valideNomDirectory accepts it.
                if (file.StartsWith("complexFile:"))
                {
                    //C'est un complexe 
                    //05/03/2021
                    //Créer le Media Items avec un temp
                    //ensuite le renommer avec l'id
                    //l'extension est l'extension,
                    //4 fichiers sont crées ainsi que les thumbnails si besoin

                    file = file.Substring(12);
                    doit = false;
                    if (MimeTypeHelper.validateString1(file) == 0)
                    {
                        doit = true;
                    }
                }
                else
                {
                    var upload_upper = BitUtils.getBitFromValue(_configuration.MainOptions.bufVX[9], 2);
                    if (upload_upper)
                    {
                        doit = true;
                    }
                    else
                    {
                        doit = MimeTypeHelper.valideNomDirectory(file);
                    }
                }


                // A rejected name is stored as realName and title, and the file takes the new
                // row's id while keeping its extension. Example: 'Photo été.jpg' with id 1234
                // becomes 'ID1234.jpg', and a '_psd.png' name becomes 'ID1234_psd.png'. A name
                // without a dot keeps its original text.
                if (doit == false)
                {
                    //Création du media avec un nom temporaire
                    mi = await CreateMediaItems(dirID, 1, 0, "Nouveau Media", "", 0, 0, myTVTUser.email);
                    if (mi == null)
                    {
                        AjouteDebug("createMediaItemAndBuildThumbnail mei is null (1)!");
                        return null;
                    }
                    // The '_psd.png' test ignores case; it turns on the PSD handling below.
                    if (file.ToLower().Contains("_psd.png"))
                    {
                        psdMode = true;
                    }
                    mi.realName = file;
                    mi.title = file;
                    int p1 = file.LastIndexOf('.');
                    if (p1 != -1)
                    {
                        if (psdMode)
                        {
                            file = $"ID{mi.compteur}_psd.png";
                        }
                        else
                        {
                            file = $"ID{mi.compteur}." + file.Substring(p1 + 1);
                        }

                    }
                    mi.name = file;
                    mustUpdate = true;
                    AjouteDebug("createMediaItemAndBuildThumbnail cas1 title="+mi.title+" name="+mi.name);
                }
                else
                {
                    if (file.ToLower().Contains("_psd.png"))
                    {
                        psdMode = true;
                    }

                    // An accepted name that already exists in the folder returns the existing DTO
                    // at once: the uploaded file is not moved and no thumbnail is built.
                    mi = await _mediaItemRepository.FindByNameAsync(file, dirID, 1);
                    if (mi != null)
                    {
                        AjouteDebug("createMediaItemAndBuildThumbnail MediaItems allready here!");
                        var ang = await addMediaItem(myTVTUser, mi, origName, 0, 0, false);
                        if (ang != null)
                        {
                            res1.Add(ang);
                        }
                        AjouteDebug("createMediaItemAndBuildThumbnail serialize:" + SerializationUtils.SerializeObject(res1[0]));

                        return res1[0];
                    }

                    //Création d'un fichier
                    mi = await CreateMediaItems(dirID, 1, 0, "", file, 0, 0, myTVTUser.email);
                    if (mi == null)
                    {
                        AjouteDebug("createMediaItemAndBuildThumbnail mei is null!");
                        return null;
                    }

                    AjouteDebug("createMediaItemAndBuildThumbnail cas2 title="+mi.title+" name="+mi.name);
                }
            }
            // A non-empty canvaId that differs from the stored one is saved with the other pending
            // changes.
            if (canvaId != "")
            {
                if (canvaId != mi.canvaId)
                {
                    mi.canvaId = canvaId;
                    mustUpdate = true;
                }
            }
            // Pending changes are written once: author is set, faitArgument runs, and then
            // UpdateAsync is called; the read-back only feeds the log.
            if (mustUpdate)
            {
                mi.author = myTVTUser.email;
                mi.faitArgument();
                AjouteDebug("createMediaItemAndBuildThumbnail mi.title=" + mi.title);
                await _mediaItemRepository.UpdateAsync(mi, myTVTUser.Compteur, true);
                var mi2 = await _mediaItemRepository.GetByIdAsync(mi.compteur);
                if (mi2 != null)
                {
                    AjouteDebug("createMediaItemAndBuildThumbnail mi1.title=" + mi2.title);
                }
            }

            //21/11/2014
            res = await getFullMediaItemName(dirID, file);
            // The disk path is mediasDir plus 'videos\\' plus the file's relative path. An empty
            // relative path ends the upload with null, and any row created above stays in place.
            if (res != "")
            {

                res = Path.Combine(AppConfig.Configuration.mediasDir, "videos\\" + res);
            }
            else
            {
                AjouteDebug("createMediaItemAndBuildThumbnail cannot get fullMediaItemName for dirId=" + dirID + " file=" + file);
                return null;
            }



            customIO.creeTousDirectory(res);
            AjouteDebug("createMediaItemAndBuildThumbnail path=" + res);

            // A file already at the target is deleted first; if that delete fails it is ignored,
            // and the move below then throws into the outer catch.
            if (File.Exists(res))
            {
                try
                {
                    File.Delete(res);
                }
                catch
                {
                }
            }
            if (!string.IsNullOrEmpty(ChunkCopy))
            {
                // For PSD uploads the real .psd goes to the temp subfolder: '...\\ID1234_psd.png'
                // gives '...\\temp\\ID1234.psd'. A placeholder PNG from applicationDir is copied
                // to the visible name.
                if (psdMode)
                {
                    var psdFile = res.Replace("_psd.png", ".psd");
                    psdFile = Path.GetDirectoryName(psdFile) + "\\temp\\" + Path.GetFileName(psdFile);
                    AjouteDebug("createMediaItemAndBuildThumbnail PSD Move from " + ChunkCopy + " to " + psdFile);
                    if (File.Exists(psdFile))
                    {
                        try
                        {
                            File.Delete(psdFile);
                        }
                        catch
                        {
                        }
                    }
                    customIO.creeTousDirectory(psdFile);
                    File.Move(ChunkCopy, psdFile);

                    // Ajout d'une image wallpaper temporaire
                    var defaultPath = AppConfig.Configuration.applicationDir + "\\psd_en_cours.png";
                    try
                    {
                        AjouteDebug("createMediaItemAndBuildThumbnail copy default psd from " + defaultPath + " to " + res);
                        File.Copy(defaultPath, res);
                    }
                    catch
                    {
                    }
                }
                else
                {
                    AjouteDebug("createMediaItemAndBuildThumbnail Move from " + ChunkCopy + " to " + res);
                    File.Move(ChunkCopy, res);
                    AjouteDebug("createMediaItemAndBuildThumbnail file moved");
                }
            }
            else
            {
                if (psdMode)
                {
                    var psdFile = res.Replace("_psd.png", ".psd");
                    psdFile = Path.GetDirectoryName(psdFile) + "\\temp\\" + Path.GetFileName(psdFile);
                    AjouteDebug("createMediaItemAndBuildThumbnail PSD SaveAs " + psdFile);
                    if (File.Exists(psdFile))
                    {
                        try
                        {
                            File.Delete(psdFile);
                        }
                        catch
                        {
                        }
                    }
                    customIO.creeTousDirectory(psdFile);
                    using (var stream = new FileStream(psdFile, FileMode.Create))
                    {
                        await postedFile.CopyToAsync(stream);
                    }

                    // Ajout d'une image wallpaper temporaire
                    var defaultPath = AppConfig.Configuration.applicationDir + "\\psd_en_cours.png";
                    try
                    {
                        AjouteDebug("createMediaItemAndBuildThumbnail copy default psd from " + defaultPath + " to " + res);
                        File.Copy(defaultPath, res);
                    }
                    catch
                    {
                    }
                }
                else
                {
                    // Without ChunkCopy the upload comes from postedFile, whose stream is copied
                    // to the target.
                    using (var stream = new FileStream(res, FileMode.Create))
                    {
                        await postedFile.CopyToAsync(stream);
                    }
                }
            }
            var idUser = myTVTUser.Compteur;
            AjouteDebug("createMediaItemAndBuildThumbnail user not null id=" + idUser);
            // Transcoding decision: PSD uploads always transcode. Otherwise only .mp4 and .mov,
            // when requested and when the folder or one above it has var1 bit 262144. Every other
            // extension turns transcoding off.
            if (psdMode)
            {
                mustTranscode = true;
            }
            else if (mustTranscode)
            {
                var ext = Path.GetExtension(res);
                AjouteDebug("!!!!! must transcode1=" + mustTranscode);
                if (ext == ".mp4" || ext == ".mov")
                {
                    mustTranscode = await chercherPropertyParent(2, mi.level);
                    if (mustTranscode)
                    {
                        // A .mov is only renamed to .mp4, on disk and in the row, and the new name
                        // is saved before the thumbnail step.
                        if (ext == ".mov")
                        {
                            mi.name = mi.name.Replace(".mov", ".mp4");
                            var final = res.Replace(".mov", ".mp4");
                            File.Move(res, final);
                            await _mediaItemRepository.UpdateAsync(mi, myTVTUser.Compteur, true);
                            res = final;
                            AjouteDebug("!!!!! mov detected res=" + res);
                        }
                        else
                        {
                            // For users matched by testIfUserIsZenbeTecAdmin, an older
                            // '_original.mp4' beside the file is deleted; only an exception from
                            // that delete turns transcoding off.
                            var uu = testIfUserIsZenbeTecAdmin(myTVTUser);

                            if (uu == true)
                            {
                                var cas = Path.GetDirectoryName(res) + "\\temp\\" +
                                          Path.GetFileNameWithoutExtension(res) +
                                          "_original.mp4";
                                AjouteDebug("!!!!! createMediaItemAndBuildThumbnail for zenbetec admin, do not encode " + res);
                                try
                                {
                                    File.Delete(cas);
                                }
                                catch
                                {
                                    AjouteDebug("!!!!! must transcode ici2");
                                    mustTranscode = false;
                                }
                            }
                        }
                    }
                    else
                    {
                        AjouteDebug("!!!!! must transcode ici3");
                    }
                }
                else
                {
                    AjouteDebug("!!!!! must transcode ici1");
                    mustTranscode = false;
                }
            }

            // The thumbnail is built from the file at res before any move below, so size and
            // duration come from the uploaded file.
            await updateThumbnail(mi, res, idUser);
            AjouteDebug("!!!!! must transcode=" + mustTranscode);
            if (mustTranscode)
            {
                AjouteDebug("createMediaItemAndBuildThumbnail inside mustTranscode == true");
                var cas = Path.GetDirectoryName(res) + "\\temp\\" +
                          Path.GetFileNameWithoutExtension(res) + "_original.mp4";
                // For non-PSD files, the upload is moved to 'temp\\<name>_original.mp4' beside it,
                // which leaves res free. encoded 2 is then stored and a job is queued with res as
                // its path.
                if (psdMode == false)
                {
                    AjouteDebug("!!!!! createMediaItemAndBuildThumbnail mi.encoded = 2 res=" + res);
                    AjouteDebug("!!!!! createMediaItemAndBuildThumbnail final="+cas);
                    try
                    {
                        File.Delete(cas);
                    }
                    catch { }

                    customIO.creeTousDirectory(cas);
                    File.Move(res, cas);
                    AjouteDebug("createMediaItemAndBuildThumbnail file moved");
                }


                int typeJob = 0;//01/08/2024
                mi.encoded = 2;
                await _mediaItemRepository.UpdateEncodedStatusAsync(mi.compteur, mi.encoded);
                await _journalModifRepository.CreateNewJobAsync(mi.compteur, res, 4, "", 0, typeJob);


            }
            AjouteDebug("createMediaItemAndBuildThumbnail here");
            // Folder dates are set to now up the chain; only folders of type 1 are touched.
            await updateLastModifiedDateForDirectory(dirID, DateTime.Now, true);
            AjouteDebug("createMediaItemAndBuildThumbnail mei created id=" + mi.compteur);


            await _journalModifRepository.FinChangementPourMediaItemAsync(0, 2, 0,
                 mi.compteur, 4, myTVTUser.email);

            // A non-zero excelExport on the row starts gereExcel, which reads the file just stored
            // as a workbook.
            if (mi.excelExport != 0)
            {
                AjouteDebug("createMediaItemAndBuildThumbnail mi.excelExport=" + mi.excelExport);
                await gereExcel(myTVTUser, mi);
            }
            res1 ??= new List<TvtAngMediaItem>();

            AjouteDebug("createMediaItemAndBuildThumbnail root=" + origName);
            var ang1 = await addMediaItem(myTVTUser, mi, origName, 0, 0, false);
            if (ang1 != null)
            {
                res1.Add(ang1);
            }

            // Replacing an item notifies the playlists that reference it.
            if (databaseID != 0)
            {
                await cherchePlaylistsUtiliseesParMediaEtAvertiDiffuseurs(databaseID);
            }
            return res1[0];
        }
        catch (Exception e)
        {
            AjouteDebug("createMediaItemAndBuildThumbnail Exception error:" + e.Message);
        }

        return null;
    }

    /// <summary>
    /// Derives a second file from an uploaded workbook according to mi.excelExport. Mode 1 exports
    /// a cell range as an image into the media tree. Mode 2 copies listed cells into a database
    /// XML, and mode 3 copies a whole range into one with a field per sheet column. Each target
    /// gets a row if none exists, and other values do nothing.
    /// </summary>
    private async Task gereExcel(TVTUser myTVTUser, MediaItems mi)
    {
        try
        {
            //La première on vérifie if name existe
            var origName = await getFullMediaItemName(mi.compteur, "");
            origName = origName.TrimEnd('\\');

            var name1 = AppConfig.Configuration.mediasDir + "\\videos\\" + origName;
            AjouteDebug("gereExcel name1=" + name1);

            if (!File.Exists(name1))
            {
                AjouteDebug("gereExcel " + name1 + " doesn't exist!!");
                return;
            }
            switch (mi.excelExport)
            {
                case 1:
                    {
                        var dest = mi.excelName;
                        AjouteDebug("gereExcel dest=" + dest);
                        //ex1 : TVTCloud:/medias/test.jpg or TVTCloud:/Medias/test.jpg

                        var dest1 = dest.Replace("TVTCloud:/medias/", "");
                        dest1 = dest1.Replace("TVTCloud:/Medias/", "");
                        //Remplacer / par \
                        dest1 = dest1.Replace('/', '\\');
                        //Remplacer %20 par espace?
                        dest1 = dest1.Replace("%20", " ");
                        AjouteDebug("gereExcel dest1 avant=" + dest1);
                        //S'assurer que c'est un jpg
                        var p5 = dest1.LastIndexOf('.');
                        if (p5 != -1)
                        {
                            var ext = dest1.Substring(p5 + 1);
                            AjouteDebug("gereExcel dest1 ext=" + ext);
                            // The extension test is case-sensitive, so 'JPG' is also replaced by
                            // 'jpg'.
                            if (ext != "jpg")
                            {
                                dest1 = dest1.Substring(0, p5) + ".jpg";
                            }
                        }
                        else
                        {
                            dest1 += ".jpg";
                        }


                        AjouteDebug("gereExcel dest1=" + dest1);
                        var dest2 = AppConfig.Configuration.mediasDir + "\\" + dest1;
                        AjouteDebug("gereExcel dest2=" + dest2);
                        // excelS1 and excelS2 are the two corners of the exported range, such as
                        // 'A1' and 'D12'; both are needed.
                        if (mi.excelS1 == "" || mi.excelS2 == "")
                        {
                            AjouteDebug("gereExcel start=" + mi.excelS1 + " end=" + mi.excelS2 + " : one is empty!!");
                            return;
                        }
                        AjouteDebug("MSEXcelToImage P1");
                        using (var workbook = new DevExpress.Spreadsheet.Workbook())
                        {
                            AjouteDebug("MSEXcelToImage P2");
                            workbook.LoadDocument(name1, DevExpress.Spreadsheet.DocumentFormat.Xlsx);

                            DevExpress.Spreadsheet.Worksheet sheet = null;
                            // The named sheet is used when found, with the last match winning;
                            // otherwise, or when no name is given, the active sheet is used.
                            if (mi.excelSheet != "")
                            {
                                if (workbook.Worksheets.Count > 0)
                                {
                                    for (var i = 0; i < workbook.Worksheets.Count; i++)
                                    {
                                        if (workbook.Worksheets[i].Name == mi.excelSheet)
                                        {
                                            sheet = workbook.Worksheets[i];
                                        }
                                    }
                                }
                                if (sheet == null)
                                {
                                    sheet = workbook.Worksheets.ActiveWorksheet;
                                }
                            }
                            else
                            {
                                sheet = workbook.Worksheets.ActiveWorksheet;
                            }
                            if (File.Exists(dest2))
                            {
                                try
                                {
                                    File.Delete(dest2);
                                }
                                catch
                                {
                                }
                            }
                            customIO.creeTousDirectory(dest2);
                            sheet.Range[mi.excelS1 + ":" + mi.excelS2].ExportToImage(dest2,
                                    DevExpress.Spreadsheet.ImageFileFormat.Png);
                            AjouteDebug("MSEXcelToImage P3");

                        }
                        MediaItems mei = null;

                        //Récupérer ce media ITem et mettre à jour le filer et son image
                        var idn = await getIDFromName(dest1);
                        AjouteDebug("gereExcel dest1=" + dest1 + " idn=" + idn);
                        if (idn == 0)
                        {
                            //Le créer un nouvel élément
                            var name = "";
                            var root = Path.GetDirectoryName(dest1);
                            name = Path.GetFileName(dest1);
                            idn = await getIDFromName(root);
                            AjouteDebug("gereExcel root=" + root + " idn=" + idn);
                            if (idn != 0)
                            {
                                var duration1 = 30;
                                mei = await CreateMediaItems(idn, 1, 0, "", name, duration1 * 1000, 0, myTVTUser.email);
                            }
                        }
                        else
                        {
                            mei = await _mediaItemRepository.GetByIdAsync(idn);
                        }

                        if (mei != null)
                        {
                            // The exported image gets its thumbnail and size like an upload; then
                            // the change is journalled and the playlists are notified.
                            await updateThumbnail(mei, dest2, myTVTUser.Compteur);
                            await _journalModifRepository.FinChangementPourMediaItemAsync(0, 2, 0, mei.compteur, 4, myTVTUser.email);
                            await cherchePlaylistsUtiliseesParMediaEtAvertiDiffuseurs(idn);
                        }


                        break;
                    }

                case 2:
                    {
                        //TVTCloud:/medias/misc/databases/all_chapitre.xml

                        var dest = mi.excelName;
                        AjouteDebug("gereExcel1 dest=" + dest);
                        var dest1 = dest.Replace("TVTCloud:/medias/", "");
                        dest1 = dest1.Replace("TVTCloud:/Medias/", "");
                        //Remplacer / par \
                        dest1 = dest1.Replace('/', '\\');
                        //Remplacer %20 par espace?
                        dest1 = dest1.Replace("%20", " ");
                        //S'assurer que c'est un xml
                        var p5 = dest1.LastIndexOf('.');
                        if (p5 != -1)
                        {
                            var ext = dest1.Substring(p5 + 1);
                            if (ext != "xml")
                            {
                                dest1 = dest1.Substring(0, p5) + ".xml";
                            }
                        }
                        else
                        {
                            dest1 += ".xml";
                        }

                        AjouteDebug("gereExcel1 dest1=" + dest1);
                        // Mode 2 target: a missing XML is first copied from
                        // databaseForExcelExport.xml in applicationDir; without that template
                        // nothing is written.
                        var dest2 = AppConfig.Configuration.mediasDir + "\\" + dest1;
                        AjouteDebug("gereExcel1 dest2=" + dest2);
                        if (!File.Exists(dest2))
                        {
                            var sourceFileName = AppConfig.Configuration.applicationDir + "\\databaseForExcelExport.xml";

                            AjouteDebug("gereExcel1 dest2 doesn't exist. defaultDatabase=" + sourceFileName);
                            if (File.Exists(sourceFileName))
                            {
                                customIO.creeTousDirectory(dest2);
                                File.Copy(sourceFileName, dest2);
                            }
                            else
                            {
                                AjouteDebug("gereExcel1 defaultDatabas doesn't exist");
                            }
                        }
                        if (File.Exists(dest2))
                        {
                            AjouteDebug("gereExcel1 P3");

                            var ss = new myXML();
                            ss = ss.loadMyXML(dest2);

                            // The database needs at least two fields. Existing records are cleared
                            // from every field when the first field holds any.
                            if (ss != null && ss.fields != null && ss.fields.Count >= 2)
                            {
                                AjouteDebug("gereExcel1 P4");
                                if (ss.fields[0].records.Count > 0)
                                {
                                    for (var i = 0; i < ss.fields.Count; i++)
                                    {
                                        ss.fields[i].records = new List<myRecord>();
                                    }
                                }

                                if (mi.excelS1 != "")
                                {

                                    using (var workbook = new DevExpress.Spreadsheet.Workbook())
                                    {
                                        AjouteDebug("gereExcel1 P5");
                                        workbook.LoadDocument(name1, DevExpress.Spreadsheet.DocumentFormat.Xlsx);
                                        DevExpress.Spreadsheet.Worksheet sheet = null;
                                        if (mi.excelSheet != "")
                                        {
                                            if (workbook.Worksheets.Count > 0)
                                            {
                                                for (var i = 0; i < workbook.Worksheets.Count; i++)
                                                {
                                                    if (workbook.Worksheets[i].Name == mi.excelSheet)
                                                    {
                                                        sheet = workbook.Worksheets[i];
                                                    }
                                                }
                                            }
                                            if (sheet == null)
                                            {
                                                sheet = workbook.Worksheets.ActiveWorksheet;
                                            }
                                        }
                                        else
                                        {
                                            sheet = workbook.Worksheets.ActiveWorksheet;
                                        }


                                        //Premier dimensionnemnt
                                        var cells = mi.excelS1.Split(';').ToList();
                                        if (cells != null && cells.Count > 0)
                                        {
                                            AjouteDebug("MSEXcelToValues cells.Count=" + cells.Count);
                                            for (var st = 0; st < cells.Count; st++)
                                            {
                                                AjouteDebug("MSEXcelToValues cells[" + st + "]=" + cells[st]);
                                                var cell = sheet.Cells[cells[st]];
                                                if (cell.Value.IsEmpty == false)
                                                {
                                                    var r = new myRecord();
                                                    r.val = (st + 1).ToString();
                                                    ss.fields[0].records.Add(r);
                                                    r = new myRecord();
                                                    r.val = (st + 1).ToString();
                                                    ss.fields[1].records.Add(r);
                                                    r = new myRecord();
                                                    r.val = cells[st];
                                                    ss.fields[2].records.Add(r);
                                                    r = new myRecord();
                                                    r.val = cell.DisplayText;
                                                    ss.fields[3].records.Add(r);
                                                }
                                            }
                                        }

                                    }
                                }
                                // The XML is saved even when excelS1 is empty, which leaves the
                                // records cleared.
                                ss.saveMyXML(dest2, false, false);
                            }


                            // dest12 is the path below mediasDir\\misc\\, such as
                            // 'databases\\stock.xml', so getIDFromName looks it up as type 5. A
                            // missing row is created as type 5 in its parent folder.
                            var dest12 = dest2.Substring((AppConfig.Configuration.mediasDir + "\\misc\\").Length);
                            var idn = await getIDFromName(dest12);
                            if (idn == 0)
                            {
                                //Le créer un nouvel élément
                                var root = Path.GetDirectoryName(dest12);
                                var name = Path.GetFileName(dest12);
                                idn = await getIDFromName(root);
                                AjouteDebug("gereExcel1 root=" + root + " idn=" + idn + " name=" + name);
                                if (idn != 0)
                                {
                                    await CreateMediaItems(idn, 5, 0, "", name, 0, 0, myTVTUser.email);
                                }
                            }
                        }





                        break;
                    }



                case 3:
                    {
                        //joli cas :le 5/03/2021
                        //en fait on remplit l'intégralité.
                        var dest = mi.excelName;


                        //ex1 : TVTCloud:/medias/test.jpg or TVTCloud:/Medias/test.jpg

                        var dest1 = dest.Replace("TVTCloud:/medias/", "");
                        dest1 = dest1.Replace("TVTCloud:/Medias/", "");
                        //Remplacer / par \
                        dest1 = dest1.Replace('/', '\\');
                        //Remplacer %20 par espace?
                        dest1 = dest1.Replace("%20", " ");
                        //S'assurer que c'est un xml
                        var p5 = dest1.LastIndexOf('.');
                        if (p5 != -1)
                        {
                            var ext = dest1.Substring(p5 + 1);
                            if (ext != "xml")
                            {
                                dest1 = dest1.Substring(0, p5) + ".xml";
                            }
                        }
                        else
                        {
                            dest1 += ".xml";
                        }


                        AjouteDebug("gereExcel2 dest1=" + dest1);
                        var dest2 = AppConfig.Configuration.mediasDir + "\\" + dest1;
                        AjouteDebug("gereExcel2 dest2=" + dest2);
                        if (!File.Exists(dest2))
                        {
                            var sourceFileName = AppConfig.Configuration.applicationDir + "\\databaseForExcelExport.xml";

                            AjouteDebug("gereExcel2 dest2 doesn't exist. defaultDatabase=" + sourceFileName);
                            if (File.Exists(sourceFileName))
                            {
                                customIO.creeTousDirectory(dest2);
                                File.Copy(sourceFileName, dest2);
                            }
                            else
                            {
                                AjouteDebug("gereExcel2 defaultDatabas doesn't exist");
                            }
                        }
                        if (File.Exists(dest2))
                        {
                            AjouteDebug("gereExcel2 P3");
                            var ss = new myXML();
                            ss = ss.loadMyXML(dest2);

                            if (ss == null || ss.fields == null || ss.fields.Count < 2)
                            {
                                if (ss == null)
                                {
                                    AjouteDebug("gereExcel2 P3 erreur null");
                                }
                                else
                                {
                                    AjouteDebug("gereExcel P3 erreur " + SerializationUtils.SerializeObject(ss));
                                }
                            }
                            else
                            {
                                AjouteDebug("gereExcel2 P4");
                                if (ss.fields[0].records.Count > 0)
                                {
                                    for (var i = 0; i < ss.fields.Count; i++)
                                    {

                                        ss.fields[i].records = new List<myRecord>();
                                    }
                                }

                                // Mode 3 keeps only the first two fields and rebuilds every other
                                // field from the range.
                                for (var i = ss.fields.Count - 1; i >= 2; i--)
                                {
                                    ss.fields.RemoveAt(i);
                                }

                                if (mi.excelS1 != "" && mi.excelS2 != "")
                                {
                                    AjouteDebug("gereExcel2 mi.excelS1="+mi.excelS1+" mi.excelS2="+mi.excelS2);
                                    using (var workbook = new DevExpress.Spreadsheet.Workbook())
                                    {
                                        AjouteDebug("gereExcel2 P5");
                                        workbook.LoadDocument(name1, DevExpress.Spreadsheet.DocumentFormat.Xlsx);
                                        DevExpress.Spreadsheet.Worksheet sheet = null;
                                        if (mi.excelSheet != "")
                                        {
                                            if (workbook.Worksheets.Count > 0)
                                            {
                                                for (var i = 0; i < workbook.Worksheets.Count; i++)
                                                {
                                                    if (workbook.Worksheets[i].Name == mi.excelSheet)
                                                    {
                                                        sheet = workbook.Worksheets[i];
                                                    }
                                                }
                                            }
                                            if (sheet == null)
                                            {
                                                sheet = workbook.Worksheets.ActiveWorksheet;
                                            }
                                        }
                                        else
                                        {
                                            sheet = workbook.Worksheets.ActiveWorksheet;
                                        }
                                        // A range such as 'A1:C4' gives nbreCols 3 and nbreRows 4.
                                        // Fields C1 to C3 are added, and each of the 4 rows puts
                                        // its 1-based index in fields 0 and 1 and each cell's
                                        // shown text in field 2 + column.
                                        var sheet1 = sheet[mi.excelS1 + ":" + mi.excelS2];


                                        AjouteDebug("gereExcel2 P6");
                                        //Premier dimensionnemnt

                                        var nbreCols=sheet1.ColumnCount;
                                        var nbreRows=sheet1.RowCount;
                                        AjouteDebug("gereExcel2 nbreCols="+nbreCols+" nbreRows="+nbreRows);
                                        //Ajout des champs supplémentaires
                                        for (var st = 0; st < nbreCols; st++)
                                        {
                                            var rr=new myField();
                                            rr.name = "C" + (st + 1);
                                            ss.fields.Add(rr);
                                        }

                                        for (var row = 0; row < nbreRows; row++)
                                        {
                                            var r = new myRecord();
                                            r.val = (row + 1).ToString();
                                            ss.fields[0].records.Add(r);
                                            r = new myRecord();
                                            r.val = (row + 1).ToString();
                                            ss.fields[1].records.Add(r);
                                            for (var st = 0; st < nbreCols; st++)
                                            {

                                                r = new myRecord();
                                                r.val = sheet1[row, st].DisplayText;
                                                ss.fields[2+st].records.Add(r);
                                            }
                                        }
                                        
                                    }
                                }
                                // The XML is saved even when a corner is empty, leaving only the
                                // two cleared fields.
                                ss.saveMyXML(dest2, false, false);
                            }

                            var dest12 = dest2.Substring((AppConfig.Configuration.mediasDir + "\\misc\\").Length);
                            var idn = await getIDFromName(dest12);
                            if (idn == 0)
                            {
                                //Le créer un nouvel élément
                                var root = Path.GetDirectoryName(dest12);
                                var name = Path.GetFileName(dest12);
                                idn = await getIDFromName(root);
                                AjouteDebug("gereExcel1 root=" + root + " idn=" + idn + " name=" + name);
                                if (idn != 0)
                                {
                                    await CreateMediaItems(idn, 5, 0, "", name, 0, 0, myTVTUser.email);
                                }
                            }
                            else
                            {
                                AjouteDebug("gereExcel idn=" + idn);
                            }
                        }


                        break;
                    }

            }
        }
        catch (Exception e)
        {

            AjouteDebug("gereExcel Exception error:" + e.Message);
            return;
        }
    }

    /// <summary>
    /// Returns true when rights slot 41 is non-zero and the email contains a given domain, or when
    /// the configured media URL contains a given host, whoever the user is. Returns false otherwise
    /// or on error.
    /// </summary>
    private bool testIfUserIsZenbeTecAdmin(TVTUser myTVTUser)
    {
        try
        {
            AjouteDebug("testIfUserIsZenbeTecAdmin right:" + myTVTUser.R.rights[41] + " email=" + myTVTUser.email);
            if (myTVTUser.R.rights[41] != 0 && myTVTUser.email.Contains("@portal-b.example"))
            {
                AjouteDebug("testIfUserIsZenbeTecAdmin return true");
                return true;
            }

            var uu = AppConfig.Configuration.mediasURL.ToLower();
            if (uu.Contains("media.portal-b.example"))
            {
                AjouteDebug("testIfUserIsZenbeTecAdmin return true même pour un utilisateur normal");
                return true;
            }
        }
        catch (Exception e)
        {
            if (e.Message != null)
            {
                AjouteDebug("testIfUserIsZenbeTecAdmin error:" + e.Message);
            }
        }
        return false;
    }

    /// <summary>
    /// Adds id to devices unless it is already there and returns the same list, which the caller
    /// assigns back; ids keep the order in which they first appear.
    /// </summary>
    private List<int> ajouteAListeMDB(int id, List<int> devices)
    {
        if (devices.Count == 0)
        {
            devices.Add(id);
        }
        else
        {
            var res = devices.Any(cus => cus == id);
            if (res == false)
            {
                devices.Add(id);
            }
        }
        return devices;
    }

    /// <summary>
    /// Collects the distinct database ids of the entries linked to mediaId, fetched with the
    /// repository arguments 0 and 1, and hands them to avertiDiffuseurDeChangementDansPlaylists.
    /// </summary>
    private async Task cherchePlaylistsUtiliseesParMediaEtAvertiDiffuseurs(int mediaId)
    {
        try
        {
            var sl = await _mediaItemDatabaseRepository.GetTVTMediasDatabasesAsync(mediaId, 0, 1);
            if (sl != null && sl.Count > 0)
            {
                AjouteDebug("cherchePlaylistsUtiliseesParMediaEtAvertiDiffuseurs must update playlists");
                var gg = new List<int>();
                for (var zz = 0; zz < sl.Count; zz++)
                {
                    gg = ajouteAListeMDB(sl[zz].dataBaseId, gg);
                }
                await avertiDiffuseurDeChangementDansPlaylists(gg);
            }


        }
        catch (Exception e)
        {
            AjouteDebug("cherchePlaylistsUtiliseesParMediaEtAvertiDiffuseurs error:" + e.Message);
        }
    }


    /// <summary>
    /// Permet d'avertir les diffuseurs des playlists qui ont été modifiées
    /// </summary>
    /// <param name="playlistIds"></param>
    private async Task avertiDiffuseurDeChangementDansPlaylists(List<int> playlistIds)
    {
        // For each non-zero playlist id, the database XML at mediasDir\\misc\\Databases\\<path> is
        // loaded and saved again. Its var5 value, parsed as an integer with 0 on failure, is
        // passed with the id to sendCommandEveryWhereMasterDbUpdateCounters. Missing files are
        // skipped.
        try
        {
            if (playlistIds == null || playlistIds.Count == 0)
            {
                return;
            }
            AjouteDebug("avertiDiffuseurDeChangementDansPlaylists count=" + playlistIds.Count);
            for (var i = 0; i < playlistIds.Count; i++)
            {
                var databaseID = playlistIds[i];
                {
                    if (databaseID != 0)
                    {


                        var origName = await getFullMediaItemName(databaseID, "");
                        origName = origName.TrimEnd('\\');

                        AjouteDebug("avertiDiffuseurDeChangementDansPlaylists name=" + origName);
                        var name1 = AppConfig.Configuration.mediasDir + "\\misc\\Databases\\" + origName;
                        if (File.Exists(name1))
                        {

                            var ss = new myXML();
                            ss = ss.loadMyXML(name1);
                            if (ss != null)
                            {
                                ss.saveMyXML(name1, false, false);

                                //j'enregistre dans le champ var5 de la ligne db en base
                                var i1 = 0;
                                try
                                {
                                    i1 = int.Parse(ss.var5);
                                }
                                catch
                                {
                                }

                                AjouteDebug("avertiDiffuseurDeChangementDansPlaylists count=" + i1);
                                await sendCommandEveryWhereMasterDbUpdateCounters(databaseID, i1, 0);
                            }

                        }
                    }

                }
            }

        }
        catch (Exception e)
        {
            AjouteDebug("avertiDiffuseurDeChangementDansPlaylists error:" + e.Message);
        }
    }

    /// <summary>
    /// Called once for each re-saved playlist, with the playlist id, the counter read from its
    /// var5, and 0.
    /// </summary>
    private async Task sendCommandEveryWhereMasterDbUpdateCounters(int id, int count, int firstId)
    {
    }

}
