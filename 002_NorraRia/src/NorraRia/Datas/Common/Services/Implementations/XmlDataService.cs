/*
 * Edits column-oriented XML data files under the configured media directory, appends per-user
 * stats lines, and returns a short user summary from the user repository. A file loaded through
 * myXML exposes `fields` as named columns, each holding `records` by row index. Row i of every
 * column belongs to the same record, and column 0 holds the record id. The two update methods map
 * the caller's path through ResolveTVTCloudPath, and the stats writer builds its own path; all
 * three then require IsInsideMediasDir to accept the result. Each public method catches exceptions
 * and reports failure through its return value ("Error: ..." text, false or "error") instead of
 * throwing.
 */
using Microsoft.Extensions.Logging;
using System;
using System.IO;
using System.Threading.Tasks;
using NorraRia.Datas.Common.Services.Interfaces;
using NorraRia.Datas.Configuration.Interfaces;
using NorraRia.Datas.Databases.Users.Interfaces;
using NorraRia.Datas.Common.Utilities;
using QuaviZo.sources;

namespace NorraRia.Datas.Common.Services.Implementations
{
    /// <summary>
    /// Service implementation for XML data operations
    /// </summary>
    public class XmlDataService : IXmlDataService
    {
        private readonly ILogger<XmlDataService> _logger;
        /// <summary>
        /// Supplies MediasDir, the root under which every resolved or built file path must stay.
        /// </summary>
        private readonly ITVToolsConfiguration _configuration;
        /// <summary>
        /// Used only by GetUserInfoAsync.
        /// </summary>
        private readonly ITVTUserRepository _userRepository;

        public XmlDataService(
            ILogger<XmlDataService> logger,
            ITVToolsConfiguration configuration,
            ITVTUserRepository userRepository)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
            _userRepository = userRepository ?? throw new ArgumentNullException(nameof(userRepository));
        }

        /// <summary>
        /// Updates a specific property in an XML file for a record
        /// </summary>
        public async Task<string> UpdateXmlPropertyAsync(string filePath, int recordId, string property, string value)
        {
            // Any exception below, including an out-of-range column or row index, becomes an
            // "Error: <message>" result rather than propagating.
            try
            {
                // Resolve the file path (convert "tvtcloud:/medias/..." to actual path)
                string fullPath = ResolveTVTCloudPath(filePath);
                
                _logger.LogInformation("UpdateXmlPropertyAsync: path={Path}, recordId={RecordId}, property={Property}",
                    fullPath, recordId, property);

                // An empty result means the input was null or empty, or that the resolved path
                // left the media directory.
                if (string.IsNullOrEmpty(fullPath))
                {
                    _logger.LogWarning("Invalid file path: {Path}", filePath);
                    return "Error: Invalid file path";
                }

                if (!File.Exists(fullPath))
                {
                    _logger.LogWarning("File not found: {Path}", fullPath);
                    return $"Error: File {fullPath} doesn't exist";
                }

                // Load the XML file
                myXML xmlDocument = new myXML();
                // loadMyXML returns the loaded document, which replaces the empty instance; the
                // checks below treat a null result as a load failure.
                xmlDocument = xmlDocument.loadMyXML(fullPath);

                // Column 0 must exist and have rows, because it is the id column that the search
                // below walks.
                if (xmlDocument == null || xmlDocument.fields == null || 
                    xmlDocument.fields.Count == 0 || xmlDocument.fields[0].records == null || 
                    xmlDocument.fields[0].records.Count == 0)
                {
                    _logger.LogWarning("Cannot load XML file: {Path}", fullPath);
                    return $"Error: Cannot load {fullPath}";
                }

                bool fieldFound = false;
                bool recordFound = false;
                bool wasModified = false;

                // Find the record by ID (first field)
                for (int i = 0; i < xmlDocument.fields[0].records.Count; i++)
                {
                    // A cell that fails to parse leaves recId at 0, so a row whose id cell is
                    // "abc" matches when recordId is 0.
                    int recId = 0;
                    try
                    {
                        recId = int.Parse(xmlDocument.fields[0].records[i].val);
                    }
                    catch { }

                    if (recId == recordId)
                    {
                        recordFound = true;
                        
                        // Find the field to update
                        for (int j = 0; j < xmlDocument.fields.Count; j++)
                        {
                            // Column names match case-insensitively, so "Status" finds a column
                            // named "status"; the first matching column wins.
                            if (string.Compare(xmlDocument.fields[j].name, property, StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                fieldFound = true;
                                // Assumes column j has a cell at the same row index i as the id
                                // column.
                                xmlDocument.fields[j].records[i].val = value;
                                wasModified = true;
                                _logger.LogInformation("Updated field {Field} for record {RecordId} to {Value}", 
                                    property, recordId, value);
                                break;
                            }
                        }
                        // Only the first row with a matching id is considered, so duplicate ids
                        // leave the later rows untouched.
                        break;
                    }
                }

                // The record is checked before the field, so an unknown id is reported even when
                // the property name is also wrong; both messages quote the caller's path, not the
                // resolved one.
                if (!recordFound)
                {
                    _logger.LogWarning("Record not found: {RecordId}", recordId);
                    return $"Error: Cannot find id={recordId} in {filePath}";
                }

                if (!fieldFound)
                {
                    _logger.LogWarning("Field not found: {Field}", property);
                    return $"Error: Cannot find field {property} in {filePath}";
                }

                // Save the file
                if (wasModified)
                {
                    // saveMyXML runs synchronously, so it is pushed onto the thread pool to keep
                    // the caller's thread free.
                    await Task.Run(() => xmlDocument.saveMyXML(fullPath, false, false));
                    return "OK";
                }

                return "No changes made";
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error updating XML property: {Message}", ex.Message);
                return $"Error: {ex.Message}";
            }
        }

        /// <summary>
        /// Updates attendance data in an XML file and its corresponding bis.xml file
        /// </summary>
        public async Task<string> UpdateAttendanceDataAsync(string filePath, int recordId, int actionType, string value = "")
        {
            try
            {
                // Resolve the file path (convert "tvtcloud:/medias/..." to actual path)
                string fullPath = ResolveTVTCloudPath(filePath);
                
                _logger.LogInformation("UpdateAttendanceDataAsync: path={Path}, recordId={RecordId}, actionType={ActionType}",
                    fullPath, recordId, actionType);

                if (string.IsNullOrEmpty(fullPath))
                {
                    _logger.LogWarning("Invalid file path: {Path}", filePath);
                    return "Error: Invalid file path";
                }

                if (!File.Exists(fullPath))
                {
                    _logger.LogWarning("File not found: {Path}", fullPath);
                    return $"Error: File {fullPath} doesn't exist";
                }

                // The companion file sits next to the main one with "bis" inserted before the
                // extension: "class.xml" becomes "classbis.xml". Replace acts on every ".xml" in
                // the path, not only the last one.
                string bispath = fullPath.Replace(".xml", "bis.xml");
                // Column 12 of the main file holds each record's presence flag, stored as "True"
                // or "False".
                int v2Field = 12;
                
                // Check if it's a V2 file
                if (fullPath.Contains("V2", StringComparison.OrdinalIgnoreCase) || 
                    fullPath.Contains("v2", StringComparison.OrdinalIgnoreCase))
                {
                    v2Field = 12;
                }

                // Load the XML file
                myXML xmlDocument = new myXML();
                xmlDocument = xmlDocument.loadMyXML(fullPath);

                // Besides the id column, the code below reads columns 7, 8 and 12 of the main
                // file. Indexes beyond what is loaded fall through to the catch.
                if (xmlDocument == null || xmlDocument.fields == null || 
                    xmlDocument.fields.Count < 2 || xmlDocument.fields[0].records == null || 
                    xmlDocument.fields[0].records.Count == 0)
                {
                    _logger.LogWarning("Cannot load XML file: {Path}", fullPath);
                    return $"Error: Cannot load {fullPath}";
                }

                // Load the bis XML file
                myXML xmlDocumentBis = new myXML();
                // Row 0 of the bis file is a single summary row: field 2 holds the selected SST
                // id, field 3 the selected ESEI id, field 4 the SST count and field 5 the ESEI
                // count.
                xmlDocumentBis = xmlDocumentBis.loadMyXML(bispath);

                if (xmlDocumentBis == null || xmlDocumentBis.fields == null || 
                    xmlDocumentBis.fields.Count < 2 || xmlDocumentBis.fields[0].records == null || 
                    xmlDocumentBis.fields[0].records.Count == 0)
                {
                    _logger.LogWarning("Cannot load XML bis file: {Path}", bispath);
                    return $"Error: Cannot load {bispath}";
                }

                bool wasModified = false;

                // Only actions 1 to 4 can set wasModified. Any other value falls through to the
                // final return and reports the id as not found.
                switch (actionType)
                {
                    // Marks every row absent and zeroes both selections and both counts; the
                    // recount after saving then also yields 0 and 0.
                    case 4: // Reset all
                        for (int i = 0; i < xmlDocument.fields[0].records.Count; i++)
                        {
                            xmlDocument.fields[v2Field].records[i].val = "False";
                        }
                        xmlDocumentBis.fields[2].records[0].val = "0";
                        xmlDocumentBis.fields[3].records[0].val = "0";
                        xmlDocumentBis.fields[4].records[0].val = "0";
                        xmlDocumentBis.fields[5].records[0].val = "0";
                        wasModified = true;
                        break;

                    // Only the four exact spellings "True", "true", "False" and "false" are
                    // accepted. Any other value returns an error before anything is saved.
                    case 1: // Update attendance status
                        for (int i = 0; i < xmlDocument.fields[0].records.Count; i++)
                        {
                            int recId = 0;
                            try
                            {
                                recId = int.Parse(xmlDocument.fields[0].records[i].val);
                            }
                            catch { }

                            if (recId == recordId)
                            {
                                if (value == "False" || value == "True" || value == "false" || value == "true")
                                {
                                    xmlDocument.fields[v2Field].records[i].val = value;
                                    
                                    // When a record is marked absent, any SST or ESEI selection
                                    // that points to it is cleared. The match compares the stored
                                    // id text with the row's raw id cell.
                                    if (value == "False" || value == "false")
                                    {
                                        // Reset SST and ESEI if this record was selected
                                        if (xmlDocumentBis.fields[2].records[0].val == xmlDocument.fields[0].records[i].val)
                                        {
                                            xmlDocumentBis.fields[2].records[0].val = "0";
                                        }
                                        if (xmlDocumentBis.fields[3].records[0].val == xmlDocument.fields[0].records[i].val)
                                        {
                                            xmlDocumentBis.fields[3].records[0].val = "0";
                                        }
                                    }
                                    
                                    wasModified = true;
                                    // This break leaves only the row loop; the case's own break
                                    // follows.
                                    break;
                                }
                                else
                                {
                                    return $"Error: value must be True or False";
                                }
                            }
                        }
                        break;

                    // Marks the record present and makes it the SST selection. A previously
                    // selected record keeps its presence flag.
                    case 2: // Set SST
                        for (int i = 0; i < xmlDocument.fields[0].records.Count; i++)
                        {
                            int recId = 0;
                            try
                            {
                                recId = int.Parse(xmlDocument.fields[0].records[i].val);
                            }
                            catch { }

                            if (recId == recordId)
                            {
                                xmlDocument.fields[v2Field].records[i].val = "True";
                                xmlDocumentBis.fields[2].records[0].val = recordId.ToString();
                                wasModified = true;
                                break;
                            }
                        }
                        break;

                    // Same as action 2, but the selection is stored in the ESEI slot (bis field
                    // 3).
                    case 3: // Set ESEI
                        for (int i = 0; i < xmlDocument.fields[0].records.Count; i++)
                        {
                            int recId = 0;
                            try
                            {
                                recId = int.Parse(xmlDocument.fields[0].records[i].val);
                            }
                            catch { }

                            if (recId == recordId)
                            {
                                xmlDocument.fields[v2Field].records[i].val = "True";
                                xmlDocumentBis.fields[3].records[0].val = recordId.ToString();
                                wasModified = true;
                                break;
                            }
                        }
                        break;
                }

                // The main file is saved before the counts are recomputed and the bis file is
                // written. If the bis save throws, the main file keeps its change and the caller
                // gets an error.
                if (wasModified)
                {
                    // Save the main file
                    await Task.Run(() => xmlDocument.saveMyXML(fullPath, false, false));

                    // Update counts in the bis file
                    int eseiCount = 0;
                    int sstCount = 0;
                    
                    // Counts present rows only. For example, three present rows with column 8 set
                    // to "True" on two of them and column 7 set on one give SST=2 and ESEI=1.
                    // Absent rows are ignored whatever their flags.
                    for (int i = 0; i < xmlDocument.fields[0].records.Count; i++)
                    {
                        bool isPresent = false;
                        
                        // Check if marked as present
                        if (xmlDocument.fields[v2Field].records[i].val == "True" || 
                            xmlDocument.fields[v2Field].records[i].val == "true")
                        {
                            isPresent = true;
                        }
                        
                        if (isPresent)
                        {
                            // Count ESEI (field 7)
                            if (xmlDocument.fields[7].records[i].val == "True" || 
                                xmlDocument.fields[7].records[i].val == "true")
                            {
                                eseiCount++;
                            }
                            
                            // Count SST (field 8)
                            if (xmlDocument.fields[8].records[i].val == "True" || 
                                xmlDocument.fields[8].records[i].val == "true")
                            {
                                sstCount++;
                            }
                        }
                    }

                    _logger.LogInformation("Updated counts: SST={SSTCount}, ESEI={ESEICount}", sstCount, eseiCount);

                    // Both counts are rewritten on every successful action, not only on the action
                    // that changed a selection.
                    xmlDocumentBis.fields[4].records[0].val = sstCount.ToString();
                    xmlDocumentBis.fields[5].records[0].val = eseiCount.ToString();
                    
                    // Save the bis file
                    await Task.Run(() => xmlDocumentBis.saveMyXML(bispath, false, false));

                    return "OK";
                }

                // Reached when nothing was modified: the id matched no row, or actionType was
                // outside 1 to 4.
                return actionType == 4 ? "No changes made" : $"Error: Cannot find id={recordId} in {filePath}";
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error updating attendance data: {Message}", ex.Message);
                return $"Error: {ex.Message}";
            }
        }

        /// <summary>
        /// Saves user statistics to a file
        /// </summary>
        public async Task<bool> SaveUserStatsAsync(string userId, string statsData)
        {
            try
            {
                // Both values are required, and nothing is written when either is null or empty.
                if (string.IsNullOrEmpty(userId) || string.IsNullOrEmpty(statsData))
                {
                    _logger.LogWarning("Invalid parameters: userId={UserId}, statsData={StatsData}",
                        userId, statsData);
                    return false;
                }

                string filePath = System.IO.Path.Combine(_configuration.MediasDir, "misc", "usersStats", userId);
                filePath = FileUtils.SanitizeFilename(filePath);

                // Done after sanitizing, on the final path. A userId containing ".." segments, or
                // a rooted one that makes Path.Combine discard the base, is rejected when the
                // result falls outside MediasDir.
                if (!IsInsideMediasDir(filePath))
                {
                    _logger.LogWarning("Invalid user stats path: userId={UserId}", userId);
                    return false;
                }
                
                _logger.LogInformation("Saving user stats: userId={UserId}, filePath={FilePath}",
                    userId, filePath);
                
                // Create directory if needed
                customIO.creeTousDirectory(filePath);

                // Open or create and append to the file
                using (StreamWriter writer = File.Exists(filePath) ? 
                    new StreamWriter(filePath, true) : 
                    new StreamWriter(filePath, false))
                {
                    await writer.WriteLineAsync(statsData);
                    writer.Flush();
                    writer.Close();
                }

                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error saving user stats: {Message}", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Gets user information by user ID
        /// </summary>
        public async Task<string> GetUserInfoAsync(int userId)
        {
            try
            {
                _logger.LogInformation("Getting user info: userId={UserId}", userId);

                // Ids of zero or below are rejected without a repository call. "error" is the same
                // result for every failure path, so callers cannot tell the causes apart.
                if (userId <= 0)
                {
                    _logger.LogWarning("Invalid user ID: {UserId}", userId);
                    return "error";
                }

                var user = await _userRepository.GetUserByIdAsync(userId);
                
                if (user == null)
                {
                    _logger.LogWarning("User not found: {UserId}", userId);
                    return "error";
                }

                // Produces "user:<Name>;email=<email>", with a colon after "user" and an equals
                // sign after "email".
                string result = $"user:{user.Name};email={user.email}";
                
                _logger.LogInformation("Retrieved user info: {UserInfo}", result);
                return result;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting user info: {Message}", ex.Message);
                return "error";
            }
        }

        /// <summary>
        /// Resolves a tvtcloud:/ path to an actual file system path
        /// </summary>
        private string ResolveTVTCloudPath(string path)
        {
            // Null or empty input yields an empty string, which callers treat as an invalid path.
            if (string.IsNullOrEmpty(path))
            {
                return string.Empty;
            }

            // Support simple URL-style paths: tvtcloud:/medias/...
            path = path.ToLowerInvariant();

            // Replace the prefix with the actual media directory path
            string resolvedPath = path.Replace("tvtcloud:/medias/", "");
            // The whole path was lowercased first, so both prefix spellings match in any case and
            // the result is lowercase. Replace removes the prefix wherever it appears, not only at
            // the start. Slashes then become backslashes and only %20 is unescaped, so
            // "TVTCloud:/medias/Classes/A%20B.xml" becomes "classes\a b.xml" under MediasDir.
            resolvedPath = resolvedPath.Replace("tvtcloud:medias/", "");
            
            // Normalize path separators
            resolvedPath = resolvedPath.Replace("/", "\\");

            // Handle URL escapes
            resolvedPath = resolvedPath.Replace("%20", " ");

            // Combine with the base directory
            resolvedPath = Path.Combine(_configuration.MediasDir, resolvedPath);

            // Use FileUtils to sanitize the filename
            resolvedPath = FileUtils.SanitizeFilename(resolvedPath);

            // The resolved path must stay inside the media directory
            if (!IsInsideMediasDir(resolvedPath))
            {
                // Returning empty here makes the callers report "Invalid file path", the same as
                // for empty input.
                return string.Empty;
            }

            return resolvedPath;
        }

        /// <summary>
        /// Checks that a path lies inside the configured media directory
        /// </summary>
        private bool IsInsideMediasDir(string path)
        {
            string baseDir = _configuration.MediasDir;
            // An unset MediasDir falls back to the current working directory as the root.
            string root = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir);
            // The trailing separator makes the prefix test end at a directory boundary. A root of
            // "C:\media" then accepts "C:\media\x" but not "C:\media2\x". The root itself, with no
            // trailing separator, is rejected.
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()) &&
                !root.EndsWith(Path.AltDirectorySeparatorChar.ToString()))
            {
                root += Path.DirectorySeparatorChar;
            }

            // GetFullPath collapses ".." segments before the comparison, so "media\a\..\..\x"
            // resolves outside the root and fails.
            string full = Path.GetFullPath(path);
            // The prefix comparison ignores case, matching the lowercased paths that
            // ResolveTVTCloudPath produces.
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }
    }
}
