/*
 * Converts media and database items between numeric ids, backslash-separated names and
 * slash-separated web paths, and decides whether a user may read or write a given name. Lookups go
 * through the media item repository. GetFullPathAsync and GetIdFromPathAsync each run
 * VerifyIfUserCanAccessMediaAsync before giving a result, so a denied check becomes null or 0. The
 * access check builds a list of permitted folders from the user's rights and then walks the name
 * segment by segment from the type's root until it meets one of them. Most methods catch
 * exceptions, log them through AjouteDebug and return null, 0, an empty string or the given file
 * name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using NorraRia.Datas.Common.Middleware.Caching;
using NorraRia.Datas.Common.Middleware.Medias.Interfaces;
using NorraRia.Datas.Common.Utilities;
using NorraRia.Datas.Configuration.Interfaces;
using NorraRia.Datas.Databases.Medias.Interfaces;
using NorraRia.Datas.Databases.Users.Interfaces;
using NorraRia.Models.Medias;
using NorraRia.Models.Users;
using QuaviZo.sources;

namespace NorraRia.Datas.Common.Middleware.Medias.Implementations
{
    public class MediaLibraryService : IMediaLibraryService
    {
        private readonly IMediaItemRepository _mediaItemRepository;
        private readonly ITVToolsConfiguration _configuration;
        private readonly ITVTUserRepository _userRepo;
        private readonly ILogger<MediaLibraryService> _logger;
        private readonly ICacheService _cacheService;

        /// <summary>
        /// One cache region holds every directory's path, keyed by the directory id alone.
        /// </summary>
        private const string CacheName = "MediaPaths";

        public MediaLibraryService(
            IMediaItemRepository mediaItemRepository,
            ITVToolsConfiguration configuration,
            ITVTUserRepository userRepo,
            ICacheService cacheService,
            ILogger<MediaLibraryService> logger)
        {
            _mediaItemRepository = mediaItemRepository;
            _configuration = configuration;
            _userRepo = userRepo;
            _cacheService = cacheService;
            _logger = logger;
        }

        /// <summary>
        /// Goes straight to the repository with no cache and no access check; GetFullPathAsync is
        /// the route that checks rights first.
        /// </summary>
        public async Task<string> GetMediaFullPathAsync(int mediaId)
        {
            var res = await _mediaItemRepository.GetMediaFullPathSQLAsync(mediaId);
            return res;
        }

        /// <summary>
        /// The first segment of the name picks the item type for the repository lookup: designs
        /// gives 0, databases 5, commands 3, and videos or any other segment gives 1. Empty input,
        /// a name without a backslash, a not-found result and an error all return 0.
        /// </summary>
        public async Task<int> GetIDFromNameAsync(string name)
        {
            int res = 0;

            AjouteDebug("getIDFromName name=" + name);

            if (string.IsNullOrEmpty(name))
            {
                return 0;
            }

            // The repository receives the lowercased name, and nameO keeps this lowercased form
            // for the log line even after a videos prefix is rewritten.
            name = name.ToLower();
            string nameO = name;

            try
            {
                var ls = name.Split('\\').ToList();
                if (ls?.Count > 1)
                {
                    // An unrecognised first segment keeps type 1, so "shop\clip" is looked up as a
                    // media item, the same as a videos name.
                    int type = 1;
                    if (string.Compare(ls[0], "designs", true) == 0) type = 0;
                    if (string.Compare(ls[0], "databases", true) == 0) type = 5;
                    if (string.Compare(ls[0], "commands", true) == 0) type = 3;
                    // A leading videos segment is rewritten to medias before the lookup, and the
                    // type stays 1.
                    if (string.Compare(ls[0], "videos", true) == 0)
                    {
                        name = name.Substring(6);
                        name = "medias\\" + name;
                        type = 1;
                    }

                    if (type == -1)
                    {
                        AjouteDebug("getIDFromName type=-1!");
                    }
                    else
                    {
                        res = await _mediaItemRepository.GetIDFromNameSQLAsync(name, type);
                        // A -1 from the repository is folded into 0, so callers see a single
                        // not-found value.
                        if (res == -1) res = 0;
                        AjouteDebug("getIDFromName return id=" + res + " for " + name + " nameO=" + nameO);
                        return res;
                    }
                }
                else
                {
                    AjouteDebug("getIDFromName ls<2!");
                }
            }
            catch (Exception ex)
            {
                AjouteDebug("getIDFromName error: " + ex.Message);
            }
            return 0;
        }

        /// <summary>
        /// Builds the directory's stored path plus a backslash plus the file, then strips one known
        /// root prefix. A dirID of 0 returns the file unchanged, and an empty or failing path
        /// lookup also falls back to the file.
        /// </summary>
        private async Task<string> GetFullMediaItemName1Async(int dirID, string file)
        {
            string res = "";
            try
            {
                if (dirID == 0) return file;

                //load base:
                var d = await _mediaItemRepository.GetMediaFullPathSQLAsync(dirID);
                string s = d;
                // Doubled backslashes in the stored path are collapsed: "Medias\\\\Videos" becomes
                // "Medias\\Videos". A null path throws here, and the catch below returns the file
                // name, the same result as the empty-path branch.
                s = s.Replace("\\\\", "\\");

                if (string.IsNullOrEmpty(s))
                {
                    AjouteDebug($"getFullMediaItemName1: Impossible d'obtenir le chemin pour dirID={dirID}, file={file}");
                    return file;
                }

                if (s != "") { res = s + "\\" + file; }
                else res = file;

                //Replace files starting with Medias at the beginning
                if (res.ToLower().StartsWith(@"medias\databases\"))
                {
                    // Only the first matching prefix is removed, and the longer prefixes are
                    // tested before "medias\". With the path "Medias\Videos\Shop" and file
                    // "a.mp4", the joined "Medias\Videos\Shop\a.mp4" loses its 14-character
                    // "medias\videos\" prefix and becomes "Shop\a.mp4". "Medias\Databases\x" loses
                    // 17 characters, not just "Medias\".
                    res = res.Substring(17);
                }
                else if (res.ToLower().StartsWith(@"databases\"))
                {
                    res = res.Substring(10);
                }
                else if (res.ToLower().StartsWith(@"medias\videos\"))
                {
                    res = res.Substring(14);
                }
                else if (res.ToLower().StartsWith(@"medias\"))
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
        /// A non-empty file bypasses the cache. Only the directory's own path, built with an empty
        /// file, is cached. Such a result ends with a backslash, for example "Shop\", because the
        /// empty file is still joined after a separator.
        /// </summary>
        public async Task<string> GetFullMediaItemNameAsync(int dirID, string file)
        {
            string res = "";
            if (!string.IsNullOrEmpty(file))
            {
                string r3 = await GetFullMediaItemName1Async(dirID, file);
                return r3;
            }


            try
            {
                string cachedPath;
                // The cache key is the directory id only, so a cached entry always holds the path
                // built with an empty file name.
                if (_cacheService.TryGetValue(CacheName, dirID, out cachedPath))
                {
                    return cachedPath;
                }
                res = await GetFullMediaItemName1Async(dirID, file);
                // An empty result is not cached, so a later call queries the repository again.
                if (!string.IsNullOrEmpty(res))
                {
                    _cacheService.Set(CacheName, dirID, res);
                }
            }
            catch (Exception ex)
            {
                AjouteDebug($"getFullMediaItemName error: {ex.Message} for dirID={dirID}, res={res}");
                return file;
            }
            return res;
        }

        /// <summary>
        /// Returns a web path prefixed by item type, or null when the item is missing, the access
        /// check fails, or an error occurs. Types other than 1 and 5 skip both the check and the
        /// prefix.
        /// </summary>
        public async Task<string> GetFullPathAsync(TVTUser user, int id)
        {
            try
            {
                var mi = await _mediaItemRepository.GetByIdAsync(id);

                if (mi != null)
                {
                    mi.putArgument();
                    string root = "";
                    // An item at level 0 uses its own id as the directory. Otherwise the name is
                    // built from the parent (level) plus the item's own name and a trailing
                    // backslash.
                    if (mi.level == 0)
                    {
                        root = await GetFullMediaItemNameAsync(id, "");
                    }
                    else
                    {
                        root = await GetFullMediaItemNameAsync(mi.level, mi.name + "\\");
                    }

                    // Item type 1 is checked under the media rules (type 0) and item type 5 under
                    // the database rules. For example, item "Clip" with type 1 under parent 12,
                    // whose path is "Medias\Videos\Shop", gives "Shop\Clip\", which is checked and
                    // then turned into "videos/Shop/Clip".
                    switch (mi.type)
                    {
                        case 1:
                            var lsAll = await VerifyIfUserCanAccessMediaAsync(user, root, 0, false, null);
                            if (lsAll is null) { return null; }
                            break;

                        case 5:
                            var lsAll2 = await VerifyIfUserCanAccessMediaAsync(user, root, 5, false, null);
                            if (lsAll2 is null) { return null; }
                            break;
                    }

                    // The trailing backslash left by the name building is dropped before the
                    // separators are swapped to slashes.
                    if (root.EndsWith("\\")) root = root.TrimEnd('\\');
                    root = root.Replace("\\", "/");

                    switch (mi.type)
                    {
                        case 1:
                            root = "videos/" + root;
                            break;

                        case 5:
                            root = "misc/databases/" + root;
                            break;
                    }

                    return root;
                }
            }
            catch (Exception ex)
            {
                AjouteDebug($"getFullPath error: {ex.Message} for Id={id}");
            }
            return null;
        }


        /// <summary>
        /// Reverses GetFullPathAsync: it checks access for the path and then resolves the path to
        /// an id. Only paths under "videos/" or "misc/databases/" can resolve, and any other start,
        /// a path with no separator, or a denied check returns 0.
        /// </summary>
        public async Task<int> GetIdFromPathAsync(TVTUser user, string path)
        {
            try
            {
                // The name used for lookups gets backslashes and its %20 decoded, as the logged
                // path does.
                string name = path.Replace("/", "\\").Replace("%20", " ");
                // The original path keeps its slashes and is only used in the log lines.
                path = path.Replace("%20", " ");

                string firstDir = "";
                int i = name.IndexOf('\\');
                // A path with no separator has no first directory, so it is rejected at once.
                if (i == -1)
                {
                    AjouteDebug("GetIdFromPath not authorized2 for " + path);
                    return 0;
                }
                firstDir = name.Substring(0, i).ToLower();
                bool ok = false;
                // "videos/Shop/Clip%20A" becomes the name "Shop\Clip A", which is checked under
                // the media rules and then passed to GetIDFromNameAsync. There its first segment
                // "shop" falls to type 1.
                if (firstDir == "videos")
                {
                    name = name.Substring(firstDir.Length + 1);
                    AjouteDebug("GetIdFromPath:media " + name);
                    var ls = await VerifyIfUserCanAccessMediaAsync(user, name, 0, false, null);
                    if (ls is null)
                    {
                        AjouteDebug("GetIdFromPath verifyIfUserCanAccessMedia not authorize! for " + path);
                        return 0;
                    }
                    ok = true;
                }
                if (!ok && firstDir == "misc")
                {
                    //Docs
                    string firstSDir = name.Substring(5).ToLower();
                    // Substring(5) removes "misc\", and the rest is lowercased, so later lookups
                    // use lowercase names.
                    AjouteDebug("GetIdFromPath:firstSDir " + firstSDir);
                    i = firstSDir.IndexOf('\\');
                    if (i != -1 && firstSDir.StartsWith("databases"))
                    {
                        // "misc/databases/Sales/x.xml" becomes "sales\x.xml" for the check under
                        // the database rules. The databases prefix is then put back, so
                        // GetIDFromNameAsync looks it up as type 5.
                        name = firstSDir.Substring(10);
                        AjouteDebug("GetIdFromPath:database " + name);
                        var ls = await VerifyIfUserCanAccessMediaAsync(user, name, 5, false, null);
                        if (ls is null)
                        {
                            AjouteDebug("GetIdFromPath verifyIfUserCanAccessMedia not authorize! for " + path);
                            return 0;
                        }
                        name = "databases\\" + name;
                        ok = true;
                    }
                }
                if (ok)
                {
                    int res = await GetIDFromNameAsync(name);
                    return res;
                }
            }
            catch (Exception v)
            {
                AjouteDebug("GetIdFromPath error: " + v.Message + " for path=" + path);
            }

            return 0;
        }

        /// <summary>
        /// Returns the ids of the item's ancestors, joined by ';' and nearest first. A user with a
        /// starting video folder gets an empty string unless that folder is among them.
        /// </summary>
        public async Task<string> GetMediaItemDirectoriesAsync(TVTUser user, int id)
        {
            string res = "";
            try
            {
                int dirID = user.startingLevelVideos;
                // The user's starting folder is passed as the stop point, so the walk ends once it
                // reaches that folder. For example, if 12 is the start, "50;120" is still rejected
                // even though its text contains 12.
                res = await GetMediaItemDirectories1Async(id, "", dirID);
                // Each of the joined ids is compared whole.
                if (dirID != 0 && !res.Split(';').Contains(dirID.ToString()))
                {
                    AjouteDebug("getMediaItemDirectories " + dirID + " not in result: " + res);
                    res = "";
                }
            }
            catch (Exception ex)
            {
                AjouteDebug("getMediaItemDirectories Exception error:" + ex.Message);
            }
            AjouteDebug("getMediaItemDirectories res=" + res);
            return res;
        }

        /// <summary>
        /// Recursive upward walk. It adds each item's parent id, then recurses on that parent until
        /// it finds a top-level item (level 0), a missing item, or the stop id. The stop id itself
        /// is added before the walk halts. With item 900 under 50, 50 under 12, and a stop id of
        /// 12, the result is "50;12".
        /// </summary>
        private async Task<string> GetMediaItemDirectories1Async(int dirID, string res, int headID)
        {
            var mi = await _mediaItemRepository.GetByIdAsync(dirID);
            if (mi is null)
            {
                AjouteDebug("mi=null!");
            }
            else
            {
                if (mi.level != 0)
                {
                    if (res == "") res = mi.level.ToString();
                    else res = res + ";" + mi.level.ToString();
                    bool doIt = true;
                    // A headID of 0 means no stop point, so the walk continues up to the top
                    // level.
                    if (headID != 0)
                    {
                        if (mi.level == headID) doIt = false;
                    }
                    if (doIt) res = await GetMediaItemDirectories1Async(mi.level, res, headID);
                }
            }

            return res;
        }

        /// <summary>
        /// Returns null to deny. Any list, even an empty one, means access is allowed. The list
        /// holds the items passed in the name walk before a granted folder was reached. The admin
        /// flag only matters for the database types.
        /// </summary>
        public async Task<List<MediaItems>> VerifyIfUserCanAccessMediaAsync(TVTUser myTELREVEXUser, string name, int type, bool modeWrite, MediaItems mis, bool admin = false)
        {
            // Dropping the trailing backslash keeps the split below from producing an empty last
            // segment.
            name = name.TrimEnd('\\');
            AjouteDebug("verifyIfUserCanAccessMedia searching name=" + name + " type=" + type + " modeWrite=" + modeWrite + " user:" + myTELREVEXUser.Name + " " + myTELREVEXUser.email);
            var res = new List<MediaItems>();

            var UserDirs = new List<UserDir>();
            int startRight = 0;


            try
            {

                bool right = false;
                int mediaType = 0;
                int mediaRootID = 0;
                bool done = false;
                int dirID = 0;

                // Type 0 uses the media rules, and types 5, 15, 16, 17 and 28 share the database
                // rules. Any other type adds no folders and leaves done false.
                switch (type)
                {
                    case 0:
                        // The flag at position 20 of webAccessRights is required for any media
                        // access.
                        right = BitUtils.getBitFromValue(myTELREVEXUser.webAccessRights, 20);
                        if (right == false)
                        {
                            AjouteDebug("verifyIfUserCanAccessMedia user cannot use media " + name + " for user " + myTELREVEXUser.email);
                            return null;
                        }

                        //si medias non editablr et modewrite return null!
                        right = BitUtils.getBitFromValue(myTELREVEXUser.webAccessRights, 21);
                        // When the flag at position 21 is set, media is read-only for this user,
                        // and every write request is denied here.
                        if (right == true)
                        {
                            if (modeWrite == true)
                            {
                                AjouteDebug("verifyIfUserCanAccessMedia user cannot modify media " + name + " for user " + myTELREVEXUser.email);
                                return null;
                            }
                        }

                        //web da:
                        right = BitUtils.getBitFromValue(myTELREVEXUser.webAccessRights, 1);
                        AjouteDebug("verifyIfUserCanAccessMedia P1");

                        AjouteDebug("verifyIfUserCanAccessMedia P2");
                        // Names under _default, EVAL and DEMO follow one rule. Reads are always
                        // allowed. Writes are allowed only when the user's starting video folder
                        // is the id of that folder, looked up through GetIDFromNameAsync.
                        if (name.ToLower().StartsWith(@"_default\"))
                        {
                            if (modeWrite)
                            {
                                dirID = await GetIDFromNameAsync(@"videos\_default");
                                AjouteDebug("v.telrevexUser.startingLevelVideos=" + myTELREVEXUser.startingLevelVideos.ToString() + "   videos\\_default level=" + dirID.ToString());
                                if (myTELREVEXUser.startingLevelVideos != dirID)
                                {
                                    return null;
                                }
                            }

                            return res;
                        }
                        else if (name.ToLower().StartsWith(@"_users\") && !modeWrite)
                        {
                            // The "_users" tree can be read without any folder check. Writing
                            // falls through to the folder check, so a user writes only under
                            // the folders granted to him.
                            return res;
                        }
                        else
                        {
                            AjouteDebug("verifyIfUserCanAccessMedia P3");
                            // The EVAL and DEMO prefixes are compared case-insensitively, while
                            // the _default and _users prefixes are compared after lowercasing.
                            if (name.StartsWith(@"EVAL\", StringComparison.OrdinalIgnoreCase))
                            {
                                AjouteDebug("trouvé EVAL\\");
                                if (modeWrite == true)
                                {
                                    dirID = await GetIDFromNameAsync(@"videos\Eval");
                                    AjouteDebug("v.telrevexUser.startingLevelVideos=" + myTELREVEXUser.startingLevelVideos.ToString() + "   videos\\Eval=" + dirID.ToString());
                                    if (myTELREVEXUser.startingLevelVideos != dirID)
                                    {
                                        return null;
                                    }
                                }

                                return res;
                            }
                            AjouteDebug("verifyIfUserCanAccessMedia P4");
                            if (name.StartsWith(@"DEMO\", StringComparison.OrdinalIgnoreCase))
                            {
                                if (modeWrite)
                                {
                                    dirID = await GetIDFromNameAsync(@"videos\DEMO");
                                    AjouteDebug("v.telrevexUser.startingLevelVideos=" + myTELREVEXUser.startingLevelVideos.ToString() + "   videos\\DEMO=" + dirID.ToString());
                                    if (myTELREVEXUser.startingLevelVideos != dirID)
                                    {
                                        return null;
                                    }
                                }
                                return res;
                            }

                            AjouteDebug("verifyIfUserCanAccessMedia P5");
                            // "GD" and "Dalletor" are readable by all and are not writable through
                            // these shortcuts, so write requests fall through to the folder check.
                            if (name.StartsWith(@"GD\", StringComparison.OrdinalIgnoreCase) && !modeWrite)
                            {
                                return res;
                            }

                            AjouteDebug("verifyIfUserCanAccessMedia P6");
                            if (name.StartsWith(@"Dalletor\", StringComparison.OrdinalIgnoreCase) && !modeWrite)
                            {
                                return res;
                            }

                            // Past the shortcuts, the folder check applies. The user's starting
                            // video folder is a granted folder with write access, and a user
                            // without one (0) is denied.
                            mediaType = 1;
                            dirID = myTELREVEXUser.startingLevelVideos;
                            if (dirID == 0) return null;
                            // When the configured media URL contains this host, users whose start
                            // folder is not one of the two listed ids get extra name rules. These
                            // rules either allow a read at once or deny outright.
                            string url = AppConfig.Configuration.mediasURL.ToLower();
                            if (url.Contains("client1.mediaserver.example"))
                            {
                                if (dirID != 55459 && dirID != 422989)
                                {
                                    AjouteDebug("verifyIfUserCanAccessMedia A1 name=" + name);
                                    if (name.StartsWith(@"NORVANIX\000 - NORVANIX_National", StringComparison.OrdinalIgnoreCase) && !modeWrite)
                                    {
                                        return res;
                                    }
                                    else if (name.StartsWith(@"NORVANIX\_docs_admin", StringComparison.OrdinalIgnoreCase))
                                    {
                                        AjouteDebug("verifyIfUserCanAccessMedia A2");
                                        // Only the three listed addresses may read this admin
                                        // folder. A write from them falls to the return null
                                        // below, without the folder check.
                                        if (myTELREVEXUser.email.ToLower() == "user1@client1.example" || myTELREVEXUser.email.ToLower() == "user2@client1.example" || myTELREVEXUser.email.ToLower() == "user3@client1.example")
                                        {
                                            AjouteDebug("verifyIfUserCanAccessMedia A3");
                                            if (!modeWrite)
                                            {
                                                AjouteDebug("verifyIfUserCanAccessMedia A4");
                                                return res;
                                            }
                                        }
                                        else
                                        {
                                            AjouteDebug("verifyIfUserCanAccessMedia A5");
                                            // Other users whose rights slot 41 is non-zero may
                                            // read only the "_docs" subfolder. Everything else
                                            // under the admin folder is denied.
                                            if (myTELREVEXUser.R.rights[41] != 0)
                                            {
                                                AjouteDebug("verifyIfUserCanAccessMedia A6");
                                                if (name.StartsWith(@"NORVANIX\_docs_admin\_docs", StringComparison.OrdinalIgnoreCase))
                                                {
                                                    AjouteDebug("verifyIfUserCanAccessMedia A7");
                                                    if (!modeWrite)
                                                    {
                                                        AjouteDebug("verifyIfUserCanAccessMedia A8");
                                                        return res;
                                                    }
                                                }
                                            }
                                            AjouteDebug("verifyIfUserCanAccessMedia A9");
                                        }
                                        return null;
                                    }
                                    else if (name.ToLower().StartsWith(@"NORVANIX-DANEMARK\IKEADM__National".ToLower()) && !modeWrite)
                                    {
                                        return res;
                                    }
                                }
                            }

                            // The starting folder goes first in UserDirs, so the later rights
                            // slots can only add folders to it.
                            var ud = new UserDir();
                            ud.Id = dirID;
                            ud.WriteAccess = true;
                            UserDirs.Add(ud);
                            startRight = 480;
                            // Rights slots 480, 482, 484, 486 and 488 hold extra folder ids, and
                            // the odd slots in between are skipped. A zero slot adds nothing. Each
                            // folder is read-only unless its item data grants writing.
                            for (int n = 0; n < 10; n += 2)
                            {
                                int did = myTELREVEXUser.R.rights[startRight + n];
                                if (did != 0)
                                {
                                    ud = new UserDir();
                                    ud.Id = did;
                                    ud.WriteAccess = false;
                                    var mi = await _mediaItemRepository.GetByIdAsync(did);
                                    if (mi != null)
                                    {
                                        mi.putArgument();
                                        // If the folder item's var1 has the 0x1000 bit set, the
                                        // folder becomes writable for every user it is granted to.
                                        if ((mi.var1 & 0x1000) == 0x1000)
                                        {
                                            ud.WriteAccess = true;
                                        }
                                        // A per-user entry overrides that bit. The entry is
                                        // matched against the user's familyCounter when that is
                                        // non-zero, or against Compteur otherwise. A _right of 0
                                        // grants writing and any other value makes the folder
                                        // read-only. When several entries match, the last one
                                        // wins.
                                        if (mi._slRightL != null && mi._slRightL.Count() > 0)
                                        {
                                            int fc = myTELREVEXUser.Compteur;
                                            if (myTELREVEXUser.familyCounter != 0) fc = myTELREVEXUser.familyCounter;
                                            for (int x = 0; x < mi._slRightL.Count(); x++)
                                            {
                                                if (mi._slRightL[x]._userID == fc)
                                                {
                                                    if (mi._slRightL[x]._right == 0)
                                                    {
                                                        ud.WriteAccess = true;
                                                    }
                                                    else
                                                    {
                                                        ud.WriteAccess = false;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    UserDirs.Add(ud);
                                }
                            }

                            //Ajoute dossier herité:
                            if (myTELREVEXUser.authorizeMediasDirectoryId1Herited != 0)
                            {
                                // Each non-zero inherited folder id is added read-only. Unlike the
                                // rights slots, it does not read item flags or per-user entries.
                                ud = new UserDir();
                                ud.Id = myTELREVEXUser.authorizeMediasDirectoryId1Herited;
                                ud.WriteAccess = false;
                                UserDirs.Add(ud);
                            }
                            if (myTELREVEXUser.authorizeMediasDirectoryId2Herited != 0)
                            {
                                ud = new UserDir();
                                ud.Id = myTELREVEXUser.authorizeMediasDirectoryId2Herited;
                                ud.WriteAccess = false;
                                UserDirs.Add(ud);
                            }
                            if (myTELREVEXUser.authorizeMediasDirectoryId3Herited != 0)
                            {
                                ud = new UserDir();
                                ud.Id = myTELREVEXUser.authorizeMediasDirectoryId3Herited;
                                ud.WriteAccess = false;
                                UserDirs.Add(ud);
                            }

                            done = true;

                        }
                        break;

                    case 5:
                    case 15:
                    case 16:
                    case 17:
                    case 28:
                        // An admin request is denied unless the low four bits of webAccessval1 are
                        // 0 or 1. For example, 0x25 has the low bits 5 and is denied.
                        if (admin)
                        {
                            if ((myTELREVEXUser.webAccessval1 & 0xf) != 0x1)
                            {
                                if ((myTELREVEXUser.webAccessval1 & 0xf) != 0)
                                {
                                    AjouteDebug("verifyIfUserCanAccessMedia user cannot get admin access to database for user " + myTELREVEXUser.email);
                                    return null;
                                }
                            }
                        }

                        //web da:
                        right = BitUtils.getBitFromValue(myTELREVEXUser.webAccessRights, 1);
                        // The flag at position 1 is required for any database access, whether
                        // admin or not.
                        if (right == false)
                        {
                            AjouteDebug("verifyIfUserCanAccessMedia user cannot access database for user " + myTELREVEXUser.email);
                            return null;
                        }

                        // This is the same _default rule as for media, but it compares the user's
                        // starting database folder with the id of "databases\_default".
                        if (name.ToLower().StartsWith(@"_default\"))
                        {
                            if (modeWrite)
                            {
                                dirID = await GetIDFromNameAsync(@"databases\_default");
                                AjouteDebug("verifyIfUserCanAccessMedia  v.telrevexUser.startingLevelDatabase=" + myTELREVEXUser.startingLevelDatabase.ToString() + "   databases\\_default=" + dirID.ToString());
                                if (myTELREVEXUser.startingLevelDatabase != dirID)
                                {
                                    return null;
                                }
                            }
                            return res;
                        }

                        if (name.ToLower().Contains("_rubriques") && !modeWrite)
                        {
                            // These read shortcuts match the fragment anywhere in the name, not
                            // only at its start, and none of them applies to writing.
                            return res;
                        }

                        if (name.ToLower().Contains(@"DIFFUSIONS_BURALISTES".ToLower()) && !modeWrite)
                        {
                            return res;
                        }
                        if (name.ToLower().Contains(@"Diffusions_Automatiques".ToLower()) && !modeWrite)
                        {
                            return res;
                        }
                        //base off days
                        if (name.ToLower().Contains(@"_misc\offdays\") && !modeWrite)
                        {
                            return res;
                        }

                        //Modele importés:
                        if (name.ToLower().Contains(@"_modeles\") && !modeWrite)
                        {
                            return res;
                        }
                        // A low nibble of 5 needs the flag at position 19 for any access. A nibble
                        // of 4 needs that flag only to write.
                        if ((myTELREVEXUser.webAccessval1 & 0xf) == 0x05)
                        {
                            right = BitUtils.getBitFromValue(myTELREVEXUser.webAccessRights, 19);
                            if (right == false)
                            {
                                AjouteDebug("verifyIfUserCanAccessMedia user cannot access database1 for user " + myTELREVEXUser.email);
                                return null;
                            }
                        }

                        if ((myTELREVEXUser.webAccessval1 & 0xf) == 0x04)
                        {
                            if (modeWrite == true)
                            {
                                right = BitUtils.getBitFromValue(myTELREVEXUser.webAccessRights, 19);
                                if (right == false)
                                {
                                    AjouteDebug("verifyIfUserCanAccessMedia user cannot access database2 for user " + myTELREVEXUser.email);
                                    return null;
                                }
                            }
                        }

                        mediaType = 5;
                        // The starting database folder is required and writable. A non-zero
                        // startingLevelMD is added as a second writable folder.
                        dirID = myTELREVEXUser.startingLevelDatabase;
                        if (dirID == 0) return null;

                        var ud1 = new UserDir();
                        ud1.Id = dirID;
                        ud1.WriteAccess = true;
                        UserDirs.Add(ud1);

                        if (myTELREVEXUser.startingLevelMD != 0)
                        {
                            ud1 = new UserDir();
                            ud1.Id = myTELREVEXUser.startingLevelMD;
                            ud1.WriteAccess = true;
                            UserDirs.Add(ud1);
                        }

                        //add rights acces
                        startRight = 520;
                        // With n = 0, 2 and 4, slots 520, 522 and 524 add writable folders. The
                        // loop below reads slots 525, 527 and 529 as read-only folders.
                        for (int n = 0; n < 5; n += 2)
                        {
                            int did = myTELREVEXUser.R.rights[startRight + n];
                            if (did != 0)
                            {
                                ud1 = new UserDir();
                                ud1.Id = did;
                                ud1.WriteAccess = true;
                                UserDirs.Add(ud1);
                            }
                        }

                        startRight = 525;
                        for (int n = 0; n < 5; n += 2)
                        {
                            int did = myTELREVEXUser.R.rights[startRight + n];
                            if (did != 0)
                            {
                                ud1 = new UserDir();
                                ud1.Id = did;
                                ud1.WriteAccess = false;
                                UserDirs.Add(ud1);
                            }
                        }

                        done = true;
                        break;
                }

                // When an item is supplied and its id is granted for the requested mode, the name
                // walk is skipped and the list holds just that item. Otherwise the name walk still
                // runs.
                if (mis is not null)
                {
                    if (UserDirs.ContainsId(mis.compteur, modeWrite))
                    {
                        res.Add(mis);
                        return res;
                    }
                }

                AjouteDebug("verifyIfUserCanAccessMedia UserDirs=" + SerializationUtils.SerializeObject(UserDirs));

                AjouteDebug("verifyIfUserCanAccessMedia name=" + name + "   mediaType=" + mediaType + " done=" + done);
                // Types outside the switch arrive here with done still false and are denied.
                if (done == false)
                {
                    return null;
                }

                // The walk starts at the root item for the media type, and a missing root (0)
                // denies access.
                int root = await _mediaItemRepository.GetRootIdByTypeAsync(mediaType);
                if (root == 0)
                {
                    AjouteDebug("verifyIfUserCanAccessMedia root not found for type=" + mediaType + " for name=" + name);
                    return null;
                }

                AjouteDebug("verifyIfUserCanAccessMedia looking for name=" + name + " UserDirs=" + SerializationUtils.SerializeObject(UserDirs));

                // The name is split on backslashes, or on slashes when it contains any, so a name
                // that mixes both is split only on its slashes.
                var ls = name.Split('\\').ToList();
                if (name.Contains('/'))
                {
                    ls = name.Split('/').ToList();
                }

                // Each segment is looked up under the item found for the previous one. The first
                // item whose id is granted ends the walk with access allowed. For "Shop\Clip" with
                // granted folder 12: if Shop is 12 the result is empty, and if Clip is 12 the
                // result holds Shop. A missing segment denies access.
                for (int i = 0; i < ls.Count; i++)
                {
                    AjouteDebug("verifyIfUserCanAccessMedia looking for " + ls[i] + " in " + root);

                    var mi = await _mediaItemRepository.FindByNameAsync(ls[i], root, mediaType);

                    if (mi == null)
                    {
                        AjouteDebug("verifyIfUserCanAccessMedia MediaItem not found (1)  for " + ls[i] + " in " + root);
                        return null;
                    }
                    root = mi.compteur;

                    AjouteDebug("verifyIfUserCanAccessMedia mi name=" + mi.name + " dirType=" + mi.dirType + " id=" + mi.compteur);
                    // The granted item itself is not added to the result, only the items walked
                    // before it.
                    if (UserDirs.ContainsId(mi.compteur, modeWrite))
                    {
                        AjouteDebug("verifyIfUserCanAccessMedia found root level " + mi.compteur + " name=" + mi.name);
                        return res;
                    }
                    res.Add(mi);
                }

                AjouteDebug("verifyIfUserCanAccessMedia not found res.Count=" + res.Count);

                //pour DB, pas besoin de droits, ils sign, voir hérité de lecture seule:
                if (mediaType == 5 && !modeWrite)
                {
                    // When the walk meets no granted folder, a database read can still pass if its
                    // file under mediasDir/misc/Databases loads with at least two fields and bit
                    // 16 set in flag1. The result then holds every item that was walked.
                    string f = Path.Combine(AppConfig.Configuration.mediasDir, "misc", "Databases", name.Replace('\\', Path.DirectorySeparatorChar));
                    if (System.IO.File.Exists(f))
                    {
                        var xml = new myXML();
                        xml = xml.loadMyXML(f);
                        if (xml != null)
                        {
                            if (xml.fields != null)
                            {
                                if (xml.fields.Count >= 2)
                                {
                                    if ((xml.flag1 & 16) != 0)
                                    {
                                        AjouteDebug("verifyIfUserCanAccessMedia " + name + " can used by everyone!");
                                        return res;
                                    }
                                }
                            }
                        }
                    }
                }

                AjouteDebug("verifyIfUserCanAccessMedia name=" + name + " not Authorized!!");
                return null;
            }
            catch (Exception ex)
            {
                // Any exception denies access: the error is logged and the method returns null.
                AjouteDebug("verifyIfUserCanAccessMedia Exception error:" + ex.Message);
            }

            return null;
        }

        public async Task<List<TvtAngMediaItem>> GetMediasFromUserIdAsync(TVTUser user, int id, int type, int notBase64, int specialParameter = 0)
        {

            var res = new List<TvtAngMediaItem>();
            return res;
        }

        /// <summary>
        /// Every message is logged at Information level with the class name as a prefix, including
        /// the access denials and caught errors.
        /// </summary>
        private void AjouteDebug(string message)
        {
            _logger.LogInformation($"MediaLibraryService: {message}");
        }

    }
}
