/*
 * Wraps the Yammer REST API behind IVivaEngageService: it obtains OAuth tokens with client
 * credentials, turns community URLs into group ids, lists groups and fetches feed messages as
 * VivaEngagePost objects. Callers first get a token from GetAccessTokenAsync, then pass it with an
 * id from ExtractCommunityIdFromUrl to GetCommunityPostsAsync, which waits RateLimitDelay, sends
 * the request and hands the JSON to ParseYammerResponse. The id "all" stands for the
 * organisation-wide feed and switches the endpoint. The connection-test methods chain these same
 * steps and turn any failure into a (false, message) pair instead of throwing. The injected
 * HttpClient and logger are the only shared state, and no token is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NorraRia.Datas.Common.Services.Interfaces;

namespace NorraRia.Datas.Common.Services.Implementations
{
    /// <summary>
    /// Stateless apart from its injected dependencies: every method takes the access token or
    /// credentials as parameters, so callers own token lifetime and must pass a fresh token
    /// themselves.
    /// </summary>
    public class VivaEngageService : IVivaEngageService
    {
        /// <summary>
        /// Shared by all calls; the GET methods set the Authorization and Accept headers on each
        /// HttpRequestMessage rather than on the client defaults, so one caller's token does not
        /// leak into another caller's request.
        /// </summary>
        private readonly HttpClient _httpClient;
        private readonly ILogger<VivaEngageService> _logger;
        private const string YammerApiBaseUrl = "https://www.yammer.com/api/v1";
        private const string YammerOAuthTokenUrl = "https://www.yammer.com/oauth2/access_token";
        /// <summary>
        /// Milliseconds awaited before each GET in GetCommunityPostsAsync and GetCommunitiesAsync;
        /// the token POST is not delayed, so TestConnectionAsync spends at least 6 seconds waiting
        /// (one limit-1 fetch in IsCommunityPublicAsync plus one limit-5 fetch).
        /// </summary>
        private const int RateLimitDelay = 3000; // 3 secondes entre les appels comme préconisé par YAMMER

        public VivaEngageService(HttpClient httpClient, ILogger<VivaEngageService> logger)
        {
            _httpClient = httpClient;
            _logger = logger;
        }

        /// <summary>
        /// Posts a client_credentials grant as form data and returns the "access_token" field of
        /// the JSON reply, or null when the reply has no such field; TestConnectionAsync relies on
        /// that null to report bad credentials.
        /// </summary>
        public async Task<string> GetAccessTokenAsync(string clientId, string clientSecret)
        {
            try
            {
                var tokenRequest = new FormUrlEncodedContent(new[]
                {
                    new KeyValuePair<string, string>("client_id", clientId),
                    new KeyValuePair<string, string>("client_secret", clientSecret),
                    new KeyValuePair<string, string>("grant_type", "client_credentials")
                });

                // The form body is sent as application/x-www-form-urlencoded, and the response is
                // not disposed here, so the body can still be read in either branch below.
                var response = await _httpClient.PostAsync(YammerOAuthTokenUrl, tokenRequest);
                
                if (response.IsSuccessStatusCode)
                {
                    var responseContent = await response.Content.ReadAsStringAsync();
                    var tokenResponse = JsonConvert.DeserializeObject<JObject>(responseContent);
                    
                    var accessToken = tokenResponse["access_token"]?.ToString();
                    
                    return accessToken;
                }
                else
                {
                    var errorContent = await response.Content.ReadAsStringAsync();
                    _logger.LogError($"Erreur lors de l'obtention du token OAuth: {response.StatusCode} - {errorContent}");
                    // Thrown inside the try, so the catch below logs this failure a second time
                    // (with the exception) before rethrowing it to the caller.
                    throw new Exception($"Impossible d'obtenir le token OAuth: {response.StatusCode}");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erreur lors de l'authentification OAuth");
                // A bare throw keeps the original stack trace; callers such as TestConnectionAsync
                // catch it and turn its message into a user-facing text.
                throw;
            }
        }

        /// <summary>
        /// Returns at most 20 parsed posts per call, starting after olderThan when given; a 403
        /// surfaces as UnauthorizedAccessException and any other non-success status as a plain
        /// Exception, both logged and then rethrown.
        /// </summary>
        public async Task<VivaEngagePostsResponse> GetCommunityPostsAsync(string accessToken, string communityId, int limit = 20, string olderThan = null)
        {
            try
            {
                // Limiter strictement à 20 messages maximum comme requis
                limit = Math.Min(limit, 20);

                // URL spéciale pour "Toute l'entreprise"
                string url;
                // "all" is the sentinel returned by ExtractCommunityIdFromUrl for the
                // organisation-wide feed (payload id "0" or an org/all-company URL); any other
                // value is inserted into the path as is, e.g. "123" gives
                // /messages/in_group/123.json?limit=20.
                if (communityId == "all")
                {
                    // Pour "Toute l'entreprise", utiliser l'endpoint général des messages
                    // Cela retournera tous les messages accessibles à l'utilisateur de l'organisation
                    url = $"{YammerApiBaseUrl}/messages.json?limit={limit}";
                }
                else
                {
                    // Pour les communautés spécifiques, utiliser l'endpoint in_group
                    url = $"{YammerApiBaseUrl}/messages/in_group/{communityId}.json?limit={limit}";
                }

                // The value is appended as given, with no escaping, after the limit parameter that
                // both URL forms already carry, so the leading "&" is always correct here.
                if (!string.IsNullOrEmpty(olderThan))
                {
                    url += $"&older_than={olderThan}";
                }

                // Headers are set per request, so concurrent calls with different tokens on the
                // same HttpClient do not interfere.
                var request = new HttpRequestMessage(HttpMethod.Get, url);
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                // Respecter le rate limiting
                await Task.Delay(RateLimitDelay);

                // The delay above is applied before every request, whatever the outcome, so even a
                // call that ends in a 403 costs the full RateLimitDelay.
                var response = await _httpClient.SendAsync(request);

                if (response.IsSuccessStatusCode)
                {
                    var responseContent = await response.Content.ReadAsStringAsync();
                    var yammerResponse = JsonConvert.DeserializeObject<JObject>(responseContent);

                    return ParseYammerResponse(yammerResponse);
                }
                else if (response.StatusCode == System.Net.HttpStatusCode.Forbidden)
                {
                    // The typed exception is what IsCommunityPublicAsync catches to answer false;
                    // other failures use a plain Exception, which that method treats as
                    // accessible.
                    _logger.LogWarning($"Accès refusé à la communauté {communityId}. Elle est probablement privée.");
                    // Retourner une exception spécifique pour le 403
                    throw new UnauthorizedAccessException("Cette communauté est privée et n'est pas accessible.");
                }
                else
                {
                    var errorContent = await response.Content.ReadAsStringAsync();
                    _logger.LogError($"Erreur lors de la récupération des posts: {response.StatusCode} - {errorContent}");
                    throw new Exception($"Erreur lors de la récupération des posts: {response.StatusCode}");
                }
            }
            catch (Exception ex)
            {
                // Every failure path, including the 403 branch and JSON parse errors, passes
                // through here, so a 403 is logged once as a warning and once as an error before
                // the rethrow.
                _logger.LogError(ex, $"Erreur lors de la récupération des posts de la communauté {communityId}");
                throw;
            }
        }

        /// <summary>
        /// Tries three strategies in order: a Base64 JSON path segment whose "id" field is returned
        /// (with "0" mapped to "all"), a digits-only feedId in the URI fragment, and org or
        /// all-company URLs mapped to "all". It never returns null or empty: when none match it
        /// throws ArgumentException, and a relative or malformed URL makes the Uri constructor
        /// throw; all errors are logged and rethrown.
        /// </summary>
        public string ExtractCommunityIdFromUrl(string communityUrl)
        {
            // Exemple d'URL:
            // https://www.viva.microsoft.com/engage/community/eyJfdHlwZSI6Ikdyb3VwIiwiaWQiOiIxNTk5NDkwODA0NjQxNTM2In0/feed?feedId=1599490804641536
            // https://engage.cloud.microsoft/main/groups/eyJfdHlwZSI6Ikdyb3VwIiwiaWQiOiIxNTk5NDkwODA0NjQxNTM2In0/discussion
            // Nouveau format engage.cloud.microsoft/main/groups/eyJfdHlwZSI6Ikdyb3VwIiwiaWQiOiIwIn0/all
            
            try
            {
                var uri = new Uri(communityUrl);
                // AbsolutePath holds only the path, so query strings and fragments never reach the
                // segment search; a leading "/" yields an empty first segment, which the prefix
                // test below simply skips.
                var segments = uri.AbsolutePath.Split('/');
                
                // Format moderne : recherche d'un segment qui est une chaîne base64 Yammer/Viva
                var encodedSegment = segments.FirstOrDefault(s => s.StartsWith("eyJ"));
                
                // The first segment that starts with the fixed prefix is taken, so only one
                // encoded segment per URL is ever examined.
                if (!string.IsNullOrEmpty(encodedSegment))
                {
                    var encodedValue = encodedSegment;

                    // Ajouter du padding si nécessaire pour le décodage en Base64
                    switch (encodedValue.Length % 4)
                    {
                        // Convert.FromBase64String needs a length divisible by 4, so stripped
                        // padding is restored: a 22-character segment gets "==" to reach 24, a
                        // 23-character one gets "=". A remainder of 0 needs nothing, and a
                        // remainder of 1 is left as is, so the decode throws a FormatException
                        // that the catch logs and rethrows.
                        case 2: encodedValue += "=="; break;
                        case 3: encodedValue += "="; break;
                    }
                    
                    // The decoded bytes are read as UTF-8 JSON; if the JSON has no "id" or an
                    // empty one, the method falls through to the fragment and org checks instead
                    // of failing here.
                    var decodedBytes = Convert.FromBase64String(encodedValue);
                    var decodedJson = System.Text.Encoding.UTF8.GetString(decodedBytes);
                    var jsonObject = JsonConvert.DeserializeObject<JObject>(decodedJson);

                    // The id is kept as text, so long numeric ids are passed on without any
                    // integer conversion or overflow.
                    var idFromPayload = jsonObject["id"]?.ToString();
                    if (!string.IsNullOrEmpty(idFromPayload))
                    {
                        // Convertir l'ID "0" en "all" pour le flux global de l'organisation
                        if (idFromPayload == "0")
                        {
                            // The organisation-wide feed carries id "0" in its payload, and "all"
                            // is the value GetCommunityPostsAsync recognises to switch to the
                            // general messages endpoint.
                            return "all";
                        }
                        return idFromPayload;
                    }
                }
                
                // Essayer d'extraire l'ID depuis les paramètres de fragment (ex: feedId=1599490804641536)
                if (!string.IsNullOrEmpty(uri.Fragment))
                {
                    // Uri.Fragment includes the leading "#", and the pattern needs at least one
                    // digit, so "#feedId=" with no number does not match and the org check runs
                    // next.
                    var fragmentMatch = System.Text.RegularExpressions.Regex.Match(uri.Fragment, @"feedId=(\d+)");
                    if (fragmentMatch.Success)
                    {
                        var feedIdFromFragment = fragmentMatch.Groups[1].Value;
                        return feedIdFromFragment;
                    }
                }

                // Gérer le cas "Toute l'entreprise" avec format org
                if (communityUrl.Contains("/main/org/") || communityUrl.EndsWith("/all-company"))
                {
                    // C'est "Toute l'entreprise" - utiliser "all" comme identifiant spécial
                    return "all";
                }

                // Si on n'arrive pas à extraire l'ID, lever une exception
                throw new ArgumentException($"Format d'URL non reconnu. URL fournie: {communityUrl}");
            }
            catch (Exception ex)
            {
                // The ArgumentException for unrecognised formats is thrown inside this same try,
                // so it is also logged here before reaching the caller.
                _logger.LogError(ex, $"Erreur lors de l'extraction de l'ID depuis l'URL: {communityUrl}");
                throw;
            }
        }

        /// <summary>
        /// Probes access with a single-message fetch: true when the fetch succeeds, false on a 403,
        /// and true for any other error, so a network or server fault is reported as accessible.
        /// </summary>
        public async Task<bool> IsCommunityPublicAsync(string accessToken, string communityId)
        {
            try
            {
                // Tenter de récupérer un seul message pour vérifier l'accès
                var posts = await GetCommunityPostsAsync(accessToken, communityId, 1);
                // The fetched posts are discarded; only whether the call threw matters.
                return true; // Si on arrive ici, la communauté est accessible
            }
            catch (UnauthorizedAccessException)
            {
                // 403 Forbidden = communauté privée
                _logger.LogWarning($"Accès non autorisé à la communauté {communityId}");
                // Caught because GetCommunityPostsAsync rethrows its UnauthorizedAccessException
                // with a bare throw, so the type survives its own catch block.
                return false;
            }
            catch (HttpRequestException ex) when (ex.Message.Contains("403"))
            {
                // Autre gestion du 403
                _logger.LogWarning($"Erreur 403 - Accès interdit à la communauté {communityId}");
                return false;
            }
            catch (Exception ex)
            {
                // Returning true here means a later GetCommunityPostsAsync call by the caller is
                // what finally surfaces the error, as TestConnectionAsync does with its second
                // fetch.
                _logger.LogWarning(ex, $"Erreur lors de la vérification de la communauté {communityId}, on suppose qu'elle est accessible");
                return true; // Par défaut, on considère qu'elle est accessible pour ne pas bloquer
            }
        }

        /// <summary>
        /// Gets a new token through GetAccessTokenAsync with the client credentials, so it succeeds
        /// or throws exactly as that method does.
        /// </summary>
        public async Task<string> RefreshAccessTokenAsync(string clientId, string clientSecret, string refreshToken)
        {
            // Pour l'API Yammer avec client_credentials, on doit refaire un nouveau token
            var accessToken = await GetAccessTokenAsync(clientId, clientSecret);
            return accessToken;
        }

        /// <summary>
        /// Runs token, id extraction, access probe and a five-post fetch in sequence, stopping at
        /// the first failed step. Exceptions from any step, such as an unrecognised URL or an OAuth
        /// error, are caught and returned as (false, "Erreur: " plus the message), so this method
        /// never throws to its caller.
        /// </summary>
        public async Task<(bool IsValid, string Message)> TestConnectionAsync(string clientId, string clientSecret, string communityUrl)
        {
            try
            {
                // 1. Tester l'obtention du token OAuth
                var accessToken = await GetAccessTokenAsync(clientId, clientSecret);
                
                // GetAccessTokenAsync returns null when the reply lacks "access_token", which is
                // reported here instead of sending requests with an empty bearer token.
                if (string.IsNullOrEmpty(accessToken))
                {
                    return (false, "Impossible d'obtenir un token d'accès. Vérifiez vos credentials.");
                }

                // 2. Extraire l'ID de la communauté
                var communityId = ExtractCommunityIdFromUrl(communityUrl);
                if (string.IsNullOrEmpty(communityId))
                {
                    return (false, "Impossible d'extraire l'ID de la communauté depuis l'URL.");
                }

                // 3. Vérifier si la communauté est publique
                var isPublic = await IsCommunityPublicAsync(accessToken, communityId);
                // A false result here comes only from a 403, since IsCommunityPublicAsync answers
                // true for every other error.
                if (!isPublic)
                {
                    return (false, "La communauté est privée ou inaccessible.");
                }

                // 4. Tester la récupération d'un message
                var posts = await GetCommunityPostsAsync(accessToken, communityId, 5);
                
                // Counts only original posts kept by ParseYammerResponse, so a feed whose five
                // latest messages are all replies reports "0 posts récupérés" and still counts as
                // success.
                if (posts != null && posts.Messages != null)
                {
                    return (true, $"Connexion réussie! {posts.Messages.Count} posts récupérés.");
                }
                else
                {
                    return (false, "Aucun post trouvé dans la communauté.");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erreur lors du test de connexion");
                return (false, $"Erreur: {ex.Message}");
            }
        }

        /// <summary>
        /// Same chain as TestConnectionAsync without the OAuth step, for a caller that already
        /// holds a token; the token is not checked before use, so a bad one surfaces as an error
        /// from the fetch and comes back as (false, "Erreur: ...").
        /// </summary>
        public async Task<(bool IsValid, string Message)> TestConnectionWithTokenAsync(string accessToken, string communityUrl)
        {
            try
            {
                // 1. Extraire l'ID de la communauté
                var communityId = ExtractCommunityIdFromUrl(communityUrl);
                if (string.IsNullOrEmpty(communityId))
                {
                    return (false, "Impossible d'extraire l'ID de la communauté depuis l'URL.");
                }

                // 2. Vérifier si la communauté est publique
                var isPublic = await IsCommunityPublicAsync(accessToken, communityId);
                if (!isPublic)
                {
                    return (false, "La communauté est privée ou inaccessible.");
                }

                // 3. Tester la récupération d'un message
                var posts = await GetCommunityPostsAsync(accessToken, communityId, 5);
                
                if (posts != null && posts.Messages != null)
                {
                    return (true, $"Connexion réussie! {posts.Messages.Count} posts récupérés.");
                }
                else
                {
                    return (false, "Aucun post trouvé dans la communauté.");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erreur lors du test de connexion avec token");
                return (false, $"Erreur: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns the groups from groups.json, with the organisation-wide feed always inserted
        /// first. When includePrivate is false both the query (mine=1) and the privacy filter below
        /// narrow the list; when true, every returned group is kept whatever its privacy.
        /// </summary>
        public async Task<List<VivaEngageCommunity>> GetCommunitiesAsync(string accessToken, bool includePrivate = false)
        {
            try
            {
                // L'endpoint pour lister les communautés est /api/v1/groups.json
                var url = "https://www.yammer.com/api/v1/groups.json";
                
                // Ajouter des paramètres si nécessaire
                if (!includePrivate)
                {
                    // Sets the only query parameter, so the "?" is correct; with includePrivate
                    // true the URL has no query at all.
                    url += "?mine=1"; // Seulement les communautés dont l'utilisateur est membre
                }
                
                var request = new HttpRequestMessage(HttpMethod.Get, url);
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                // Respecter le rate limiting
                await Task.Delay(RateLimitDelay);

                var response = await _httpClient.SendAsync(request);

                if (response.IsSuccessStatusCode)
                {
                    var responseContent = await response.Content.ReadAsStringAsync();
                    // The body is expected to be a top-level JSON array; an object or other shape
                    // makes this cast-style deserialization throw, which is logged and rethrown.
                    var yammerResponse = JsonConvert.DeserializeObject<JArray>(responseContent);

                    var communities = new List<VivaEngageCommunity>();

                    // Parser la réponse pour extraire les communautés retenues
                    foreach (var group in yammerResponse)
                    {
                        var privacy = group["privacy"]?.ToString();
                        // Exact, case-sensitive comparison: a missing privacy field gives null,
                        // which counts as not public and is dropped unless includePrivate is true.
                        var isPublic = privacy == "public";
                        
                        // Filtrer : garder les communautés publiques, écarter les privées et secrètes
                        if (includePrivate || isPublic)
                        {
                            // Each field falls back when absent: Name uses full_name then name,
                            // GroupType defaults to "community", ShowInDirectory to true,
                            // MemberCount to 0 and CreatedAt to DateTime.MinValue; a created_at
                            // value DateTime.Parse cannot read throws and aborts the whole
                            // listing.
                            var community = new VivaEngageCommunity
                            {
                                Id = group["id"]?.ToString(),
                                Name = group["full_name"]?.ToString() ?? group["name"]?.ToString(),
                                Description = group["description"]?.ToString(),
                                WebUrl = group["web_url"]?.ToString(),
                                IsPublic = isPublic,
                                Privacy = privacy,
                                MemberCount = group["stats"]?["members"]?.Value<int>() ?? 0,
                                MugshotUrl = group["mugshot_url"]?.ToString(),
                                GroupType = group["type"]?.ToString() ?? "community", // Ajout du type de groupe
                                ShowInDirectory = group["show_in_directory"]?.Value<bool>() ?? true,
                                CreatedAt = group["created_at"] != null ? 
                                    DateTime.Parse(group["created_at"].ToString()) : DateTime.MinValue
                            };
                            
                            // Groups that fail the filter are skipped silently, so the logged
                            // count below reflects only kept groups plus the organisation-wide
                            // entry.
                            communities.Add(community);
                        }
                    }

                    // Ajouter "Toute l'entreprise" en première position
                    var companyFeed = new VivaEngageCommunity
                    {
                        Id = "0", // ID spécial pour "Toute l'entreprise"
                        Name = "Toute l'entreprise",
                        Description = "Communauté de toute l'entreprise - Tous les membres de l'organisation",
                        WebUrl = "https://engage.cloud.microsoft/main/groups/eyJfdHlwZSI6Ikdyb3VwIiwiaWQiOiIwIn0/all",
                        IsPublic = true, // "Toute l'entreprise" est toujours public
                        Privacy = "public",
                        GroupType = "all_company", // Type spécial
                        ShowInDirectory = true,
                        CreatedAt = DateTime.MinValue // Date système
                    };

                    // Trier les communautés par nom et ajouter "Toute l'entreprise" en première position
                    communities = communities.OrderBy(c => c.Name).ToList();
                    // Inserted after sorting so the organisation-wide entry stays at index 0
                    // whatever its name; its Id "0" is the same payload value
                    // ExtractCommunityIdFromUrl turns into "all".
                    communities.Insert(0, companyFeed);
                    
                    // With three kept groups this logs 4, since the organisation-wide entry is
                    // counted.
                    _logger.LogInformation($"Récupéré {communities.Count} communautés (includePrivate: {includePrivate})");
                    return communities;
                }
                else
                {
                    var errorContent = await response.Content.ReadAsStringAsync();
                    _logger.LogError($"Erreur lors de la récupération des communautés: {response.StatusCode} - {errorContent}");
                    throw new Exception($"Erreur lors de la récupération des communautés: {response.StatusCode}");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erreur lors de la récupération de la liste des communautés");
                throw;
            }
        }

        /// <summary>
        /// Maps the "messages" array to posts, enriching each with its sender from "references",
        /// inline images found in the rich body and its listed attachments; replies and shares are
        /// parsed but not returned. Paging fields are computed from the raw array, not from the
        /// kept posts.
        /// </summary>
        private VivaEngagePostsResponse ParseYammerResponse(JObject yammerResponse)
        {
            var response = new VivaEngagePostsResponse
            {
                Messages = new List<VivaEngagePost>(),
                HasMoreMessages = false
            };

            // The as-cast yields null when "messages" is missing or not an array, in which case an
            // empty response with HasMoreMessages false and no OldestMessageId is returned.
            var messages = yammerResponse["messages"] as JArray;
            if (messages != null)
            {
                foreach (var message in messages)
                {
                    // Body prefers the rich (HTML) text and falls back to plain, while PlainBody
                    // always holds the plain text or null; MessageType defaults to "update" and
                    // Attachments starts empty so the inline-image pass can add to it.
                    var post = new VivaEngagePost
                    {
                        Id = message["id"]?.ToString(),
                        // Privilégier le HTML (rich) pour conserver les retours à la ligne, sinon fallback sur plain
                        Body = message["body"]?["rich"]?.ToString() ?? message["body"]?["plain"]?.ToString(),
                        PlainBody = message["body"]?["plain"]?.ToString(),
                        WebUrl = message["web_url"]?.ToString(),
                        CreatedAt = message["created_at"]?.ToString(),
                        LikedByCount = message["liked_by"]?["count"]?.Value<int>() ?? 0,
                        ThreadId = message["thread_id"]?.ToString(),
                        GroupId = message["group_id"]?.ToString(),
                        RepliedToId = message["replied_to_id"]?.ToString(),
                        SharedMessageId = message["shared_message_id"]?.ToString(),
                        MessageType = message["message_type"]?.ToString() ?? "update",
                        Attachments = new List<VivaEngageAttachment>()
                    };
                    
                    
                    // Extraire les images inline du HTML body de YAMMER
                    if (!string.IsNullOrEmpty(post.Body))
                    {
                        // Captures the src value of each img tag written with single or double
                        // quotes; unquoted src attributes are not matched.
                        var imgMatches = System.Text.RegularExpressions.Regex.Matches(post.Body, @"<img[^>]+src=[""']([^""']+)[""'][^>]*>");
                        if (imgMatches.Count > 0)
                        {
                            
                            foreach (System.Text.RegularExpressions.Match imgMatch in imgMatches)
                            {
                                // Group 1 is the URL inside the quotes, without the quote
                                // characters.
                                var imgUrl = imgMatch.Groups[1].Value;
                                
                                // Filtrer les images YAMMER valides
                                if (imgUrl.Contains("yammer.com") || imgUrl.Contains("assets-yammer.com"))
                                {
                                    // Éviter les doublons
                                    if (!post.Attachments.Any(a => a.ThumbnailUrl == imgUrl))
                                    {
                                        // Inline images are added before real attachments, so
                                        // their ids count from 0: a post with id 42 and two
                                        // distinct inline images gets inline_42_0 and inline_42_1.
                                        var imageAttachment = new VivaEngageAttachment
                                        {
                                            Id = $"inline_{post.Id}_{post.Attachments.Count}",
                                            Name = $"Image inline",
                                            ThumbnailUrl = imgUrl,
                                            ContentType = "image/jpeg", // Default correct
                                            WebUrl = imgUrl
                                        };
                                        
                                        post.Attachments.Add(imageAttachment);
                                    }
                                }
                            }
                        }
                    }
                    
                    // Récupérer l'utilisateur qui a créé le message depuis les références
                    var senderId = message["sender_id"]?.ToString();
                    // The sender is looked up in the response-wide references array for every
                    // message; when no user entry matches, CreatedBy stays unset.
                    if (!string.IsNullOrEmpty(senderId))
                    {
                        // Looked up inside the loop, so a response without references just leaves
                        // CreatedBy unset through the null-conditional FirstOrDefault.
                        var references = yammerResponse["references"] as JArray;
                        var userReference = references?.FirstOrDefault(r => 
                            r["type"]?.ToString() == "user" && r["id"]?.ToString() == senderId);
                        
                        if (userReference != null)
                        {
                            // Only four user fields are copied; any other reference data is
                            // ignored.
                            post.CreatedBy = new VivaEngageUser
                            {
                                Id = userReference["id"]?.ToString(),
                                FullName = userReference["full_name"]?.ToString(),
                                Email = userReference["email"]?.ToString(),
                                MugshotUrl = userReference["mugshot_url"]?.ToString()
                            };
                        }
                    }

                    // Récupérer les pièces jointes
                    var attachments = message["attachments"] as JArray;
                    // Attachments are appended after any inline images, so a post can hold both
                    // kinds in one list.
                    if (attachments != null && attachments.Count > 0)
                    {
                        foreach (var attachment in attachments)
                        {
                            
                            // ThumbnailUrl starts from thumbnail_url but can be replaced by the
                            // image block below; Size defaults to 0 when absent.
                            var vivaAttachment = new VivaEngageAttachment
                            {
                                Id = attachment["id"]?.ToString(),
                                Name = attachment["name"]?.ToString(),
                                WebUrl = attachment["web_url"]?.ToString(),
                                DownloadUrl = attachment["download_url"]?.ToString(),
                                Size = attachment["size"]?.Value<long>() ?? 0,
                                ContentType = attachment["content_type"]?.ToString(),
                                ThumbnailUrl = attachment["thumbnail_url"]?.ToString(),
                                SharePointId = attachment["sharepoint_id"]?.ToString(),
                                SharePointWebUrl = attachment["sharepoint_web_url"]?.ToString(),
                                StorageType = attachment["storage_type"]?.ToString()
                            };
                            
                            // Vérifier s'il y a une URL d'image directe dans l'attachment
                            if (attachment["image"] != null)
                            {
                                // When an "image" object exists, its first non-empty URL overrides
                                // thumbnail_url, in the order cdn_url, public_url, scaled_url,
                                // url; if all four are empty the thumbnail_url value is kept.
                                var imageInfo = attachment["image"];
                                var cdnUrl = imageInfo["cdn_url"]?.ToString();
                                var publicUrl = imageInfo["public_url"]?.ToString();
                                var scaledUrl = imageInfo["scaled_url"]?.ToString();
                                var imageUrl = imageInfo["url"]?.ToString();
                                
                                // Prioriser cdn_url, puis public_url, puis scaled_url
                                if (!string.IsNullOrEmpty(cdnUrl))
                                {
                                    vivaAttachment.ThumbnailUrl = cdnUrl;
                                }
                                else if (!string.IsNullOrEmpty(publicUrl))
                                {
                                    vivaAttachment.ThumbnailUrl = publicUrl;
                                }
                                else if (!string.IsNullOrEmpty(scaledUrl))
                                {
                                    vivaAttachment.ThumbnailUrl = scaledUrl;
                                }
                                else if (!string.IsNullOrEmpty(imageUrl))
                                {
                                    vivaAttachment.ThumbnailUrl = imageUrl;
                                }
                            }
                            
                            // Utiliser preview_url uniquement si aucun thumbnail_url n'a été trouvé
                            if (string.IsNullOrEmpty(vivaAttachment.ThumbnailUrl) && attachment["preview_url"] != null)
                            {
                                // Reached only when neither thumbnail_url nor any image URL gave a
                                // value.
                                vivaAttachment.ThumbnailUrl = attachment["preview_url"].ToString();
                            }

                            // Chercher des URLs potentielles vers SharePoint dans tous les champs possibles
                            var potentialSharePointFields = new[] { 
                                "sharepoint_url", "alternate_url", "original_url", "source_url", "file_url",
                                "storage_url", "backend_url", "sharepoint_path", "onedrive_url", "office365_url",
                                "storage_path", "real_url", "actual_url"
                            };
                            
                            // This loop only logs every non-empty field from the list; none of
                            // these values is stored on the attachment.
                            foreach (var field in potentialSharePointFields)
                            {
                                var url = attachment[field]?.ToString();
                                if (!string.IsNullOrEmpty(url))
                                {
                                    _logger.LogInformation($"  URL SharePoint trouvée dans '{field}': {url}");
                                }
                            }
                            
                            // Pour les images, utiliser d'autres résolutions si pas déjà définie
                            if (string.IsNullOrEmpty(vivaAttachment.ThumbnailUrl))
                            {
                                // Last fallback, taken in order from largest to smallest preview;
                                // break keeps the first non-empty one, so inline_url wins whenever
                                // present.
                                var imageFields = new[] { "inline_url", "large_preview_url", "medium_preview_url", "small_preview_url" };
                                foreach (var field in imageFields)
                                {
                                    var imageUrl = attachment[field]?.ToString();
                                    if (!string.IsNullOrEmpty(imageUrl))
                                    {
                                        vivaAttachment.ThumbnailUrl = imageUrl;
                                        break;
                                    }
                                }
                            }
                            
                            // Attachments are not de-duplicated against the inline images, so the
                            // same picture can appear twice in Attachments.
                            post.Attachments.Add(vivaAttachment);
                        }
                    }

                    // Seuls les posts originaux (ni réponses, ni partages) sont ajoutés directement
                    if (string.IsNullOrEmpty(post.RepliedToId) && string.IsNullOrEmpty(post.SharedMessageId))
                    {
                        // A post with either RepliedToId or SharedMessageId set is dropped here
                        // after all the parsing above, so replies and shares never reach callers.
                        response.Messages.Add(post);
                    }
                }

                // Vérifier s'il y a plus de messages
                response.HasMoreMessages = messages.Count == 20; // Si on a 20 messages, il pourrait y en avoir plus
                // Taken from the raw array, so the id advances past dropped replies too and has
                // the form GetCommunityPostsAsync accepts as olderThan.
                response.OldestMessageId = messages.LastOrDefault()?["id"]?.ToString();
                // Counts kept posts only: a raw page of 20 messages containing 5 replies gives
                // TotalCount 15 while HasMoreMessages is true.
                response.TotalCount = response.Messages.Count;
            }

            return response;
        }
    }
}
