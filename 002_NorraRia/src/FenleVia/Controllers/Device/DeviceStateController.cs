/*
 * An ASP.NET Core API controller for signed-in users with two GET endpoints that take device IDs
 * from the query string and report device connectivity. Each endpoint runs the same steps: check
 * the user context, validate and deduplicate the IDs, load the devices, and keep only those on the
 * user's schedule levels. It then reads each device's state record one at a time. The first
 * endpoint sorts devices into Green, Orange or Red and adds per-colour counts, while the second
 * returns the raw state object with a simple online flag. Both endpoints turn any exception into a
 * generic 500.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using FenleVia.Models;
using NorraRia.Datas.Common.Services.Interfaces;
using NorraRia.Datas.DatabasesDevices.Interfaces;
using NorraRia.Models.Devices;
using QuaviZo.sources;

namespace FenleVia.Controllers.Device
{
    /// <summary>
    /// Contrôleur pour la gestion des états des diffuseurs (Device State Management)
    /// </summary>
    [ApiController]
    [Route("api/[controller]")]
    [Authorize]
    public class DeviceStateController : ControllerBase
    {
        /// <summary>
        /// Used for the per-request view bag and for the company id that scopes the schedule-level
        /// lookup.
        /// </summary>
        private readonly IViewBagService _viewBagService;
        private readonly ILogger<DeviceStateController> _logger;
        private readonly IDeviceRepository _deviceRepository;
        private readonly IDeviceStateRepository _deviceStateRepository;
        /// <summary>
        /// Supplies the user's schedule-level hierarchy, which decides which devices a caller may
        /// see.
        /// </summary>
        private readonly IScheduleLevelsService _scheduleLevelsService;

        public DeviceStateController(
            IViewBagService viewBagService,
            ILogger<DeviceStateController> logger,
            IDeviceRepository deviceRepository,
            IDeviceStateRepository deviceStateRepository,
            IScheduleLevelsService scheduleLevelsService)
        {
            _viewBagService = viewBagService;
            _logger = logger;
            _deviceRepository = deviceRepository;
            _deviceStateRepository = deviceStateRepository;
            _scheduleLevelsService = scheduleLevelsService;
        }

        /// <summary>
        /// Keeps only the devices placed on a schedule level that the user can see.
        /// </summary>
        private async Task<List<NorraRia.Models.Devices.Device>> KeepUserDevicesAsync(List<NorraRia.Models.Devices.Device> devices, NorraRia.Models.Users.TVTUser user)
        {
            // Collects the compteur of every level in the user's hierarchy for the configured
            // company into a set, so each device's Level is a constant-time lookup. For example,
            // levels {3, 7} and devices on levels 3 and 5 leave only the level-3 device, in input
            // order.
            var levels = (await _scheduleLevelsService.GetUserScheduleLevelsHierarchyAsync(_viewBagService.Configuration.CompanyId, user)).Select(l => l.compteur).ToHashSet();
            return devices.Where(d => levels.Contains(d.Level)).ToList();
        }

        /// <summary>
        /// Obtient l'état de connectivité des diffuseurs spécifiés
        /// </summary>
        /// <param name="ids">Liste des IDs des diffuseurs dont on veut l'état</param>
        /// <returns>États de connectivité des diffuseurs avec statut coloré</returns>
        [HttpGet("GetDeviceStateFromDeviceIds")]
        [ProducesResponseType(typeof(DeviceStatesResponse), 200)]
        [ProducesResponseType(typeof(ErrorResponse), 400)]
        [ProducesResponseType(typeof(ErrorResponse), 401)]
        [ProducesResponseType(typeof(ErrorResponse), 500)]
        public async Task<IActionResult> GetDeviceStateFromDeviceIds([FromQuery] List<int> ids)
        {
            try
            {
                // 1. Get user context
                var viewBag = await _viewBagService.GetViewBagAsync();
                // An empty email counts as having no user context and gives 401 before any device
                // work.
                if(viewBag == null || viewBag.userEmail == "")
                {
                    _logger.LogWarning("GetDeviceStateFromDeviceIds: No user context found");
                    return Unauthorized(new { message = "User context not found" });
                }

                // A known email with no matching TVT user gives 404 rather than 401.
                if( viewBag.tvtUser == null)
                {
                    _logger.LogWarning("GetDeviceStateFromDeviceIds: No TVT user found for {Email}", viewBag.userEmail);
                    return NotFound(new { message = "No TVT user information found" });
                }

                // 3. Validate input
                if (ids == null || !ids.Any())
                {
                    _logger.LogWarning("GetDeviceStateFromDeviceIds: No device IDs provided");
                    return BadRequest(new { message = "At least one valid device ID must be provided" });
                }

                // The cap is checked on the raw list, before zero or negative IDs and duplicates
                // are removed, so 101 entries are rejected even if most repeat.
                if (ids.Count > 100) // Limit for device state queries
                {
                    _logger.LogWarning("GetDeviceStateFromDeviceIds: Too many device IDs requested: {Count}", ids.Count);
                    return BadRequest(new { message = "Maximum 100 device IDs can be requested at once" });
                }

                // Filter out invalid IDs
                var validIds = ids.Where(id => id > 0).Distinct().ToList();
                // Only positive IDs survive, so a request such as [0, -3] ends here with 400.
                if (!validIds.Any())
                {
                    _logger.LogWarning("GetDeviceStateFromDeviceIds: No valid device IDs after filtering");
                    return BadRequest(new { message = "No valid device IDs provided" });
                }

                _logger.LogInformation("GetDeviceStateFromDeviceIds: Processing {Count} device IDs", validIds.Count);

                // 4. Get device states
                var devices = await KeepUserDevicesAsync(await _deviceRepository.FindByIdsAsync(validIds), viewBag.tvtUser);

                // Devices outside the user's levels are removed before this check, so they are
                // counted in notFound exactly like IDs that do not exist.
                if (devices == null || !devices.Any())
                {
                    _logger.LogInformation("GetDeviceStateFromDeviceIds: No devices found for provided IDs");
                    return Ok(new
                    {
                        devices = new List<DeviceStateDto>(),
                        summary = new { total = 0, green = 0, orange = 0, red = 0, notFound = validIds.Count },
                        retrievedAt = DateTime.UtcNow,
                        message = "No devices found for the provided IDs"
                    });
                }

                // 5. Build response objects
                var foundDeviceIds = devices.Select(d => d.Id).ToList();
                // This is a set difference between requested and kept IDs. For example, valid [4,
                // 9, 12] and found [4, 12] give [9], whether 9 is absent or out of the user's
                // scope.
                var notFoundIds = validIds.Except(foundDeviceIds).ToList();

                if (notFoundIds.Any())
                {
                    _logger.LogInformation("GetDeviceStateFromDeviceIds: Devices not found for IDs: {NotFoundIds}",
                        string.Join(", ", notFoundIds));
                }

                _logger.LogInformation("GetDeviceStateFromDeviceIds: Found {Count} devices", devices.Count);

                var deviceStates = new List<DeviceStateDto>();

                // 6. Convert to state DTOs
                foreach (var device in devices)
                {
                    // Each device's state is fetched with its own sequential call, so up to 100
                    // repository calls run per request.
                    var deviceState = await _deviceStateRepository.GetDeviceStateFullAsync(device.Id);

                    // These defaults stand when the device has no state record: Red, "not
                    // connected", and SecondsSinceLastUpdate left at 0.
                    var stateDto = new DeviceStateDto
                    {
                        DeviceId = device.Id,
                        DeviceName = device.Name,
                        DeviceType = deviceState?.Extra?.DeviceType ?? 0,
                        LastUpdateTime = deviceState?.LastUpdateTime,
                        SecondsSinceLastUpdate = 0,
                        Status = "Red",
                        StatusReason = "Diffuseur non connecté"
                    };

                    if (deviceState != null)
                    {
                        // The elapsed time is measured against UtcNow and truncated to whole
                        // seconds, so it is only meaningful when LastUpdateTime is stored in UTC.
                        // A timestamp in the future gives a negative value, which falls through to
                        // Green.
                        var secondsSinceUpdate = (int)(DateTime.UtcNow - deviceState.LastUpdateTime).TotalSeconds;
                        stateDto.SecondsSinceLastUpdate = secondsSinceUpdate;

                        // Determine status with colors
                        if (!string.IsNullOrEmpty(deviceState.ErrorState) && deviceState.ErrorState != "OK")
                        {
                            // The error state is tested before age, so a device that reported a
                            // few seconds ago is still Red if ErrorState is anything other than
                            // empty or "OK".
                            stateDto.Status = "Red";
                            stateDto.StatusReason = $"Erreur: {deviceState.ErrorState}";
                        }
                        else if (secondsSinceUpdate > 300) // 5 minutes
                        {
                            stateDto.Status = "Red";
                            stateDto.StatusReason = "Hors ligne depuis plus de 5 minutes";
                        }
                        else if (secondsSinceUpdate > 30) // 30 seconds
                        {
                            // The age bands are ≤30 s Green, 31–300 s Orange, and >300 s Red. For
                            // example, 45 s gives Orange, exactly 300 s is still Orange, and 301 s
                            // gives Red.
                            stateDto.Status = "Orange";
                            stateDto.StatusReason = "Connexion intermittente";
                        }
                        else
                        {
                            stateDto.Status = "Green";
                            stateDto.StatusReason = "En ligne";
                        }
                    }

                    deviceStates.Add(stateDto);
                }

                // 7. Create summary
                var summary = new
                {
                    total = deviceStates.Count,
                    green = deviceStates.Count(d => d.Status == "Green"),
                    orange = deviceStates.Count(d => d.Status == "Orange"),
                    red = deviceStates.Count(d => d.Status == "Red"),
                    notFound = notFoundIds.Count
                };

                // The Red list mixes three cases: devices with an error state, stale devices, and
                // devices without any state record. All of them are logged together as offline.
                var offlineDevices = deviceStates.Where(d => d.Status == "Red").ToList();
                if (offlineDevices.Any())
                {
                    _logger.LogWarning("GetDeviceStateFromDeviceIds: Devices offline: {DeviceIds}",
                        string.Join(", ", offlineDevices.Select(d => d.DeviceId)));
                }

                _logger.LogInformation("GetDeviceStateFromDeviceIds: Successfully retrieved state for {Count} devices. Green: {Green}, Orange: {Orange}, Red: {Red}, NotFound: {NotFound}",
                    deviceStates.Count, summary.green, summary.orange, summary.red, summary.notFound);

                // requestedIds holds the filtered, deduplicated IDs rather than the raw query, and
                // missingIds holds the same list counted in summary.notFound.
                return Ok(new
                {
                    devices = deviceStates,
                    summary = summary,
                    retrievedAt = DateTime.UtcNow,
                    requestedIds = validIds,
                    missingIds = notFoundIds
                });
            }
            catch (Exception ex)
            {
                // Any exception, including one from a repository or the level lookup, reaches the
                // client only as a generic message; the details go only to the log.
                _logger.LogError(ex, "Error in GetDeviceStateFromDeviceIds: {Message}", ex.Message);
                return StatusCode(500, new { message = "An error occurred while retrieving device states" });
            }
        }

        /// <summary>
        /// Obtient les détails complets des diffuseurs incluant l'état de connectivité
        /// </summary>
        /// <param name="ids">Liste des IDs des diffuseurs dont on veut les détails</param>
        /// <returns>Informations détaillées des diffuseurs avec état de connectivité</returns>
        [HttpGet("GetDeviceDetails")]
        [ProducesResponseType(typeof(object), 200)]
        [ProducesResponseType(typeof(ErrorResponse), 400)]
        [ProducesResponseType(typeof(ErrorResponse), 401)]
        [ProducesResponseType(typeof(ErrorResponse), 500)]
        public async Task<IActionResult> GetDeviceDetails([FromQuery] List<int> ids)
        {
            try
            {
                // 1. Get user context
                var viewBag = await _viewBagService.GetViewBagAsync();
                // These are the same user-context rules as the state endpoint: an empty email
                // gives 401 and a missing TVT user gives 404.
                if(viewBag == null || viewBag.userEmail == "")
                {
                    _logger.LogWarning("GetDeviceDetails: No user context found");
                    return Unauthorized(new { message = "User context not found" });
                }

                if (viewBag.tvtUser == null)
                {
                    _logger.LogWarning("GetDeviceDetails: No TVT user found for {Email}", viewBag.userEmail);
                    return NotFound(new { message = "No TVT user information found" });
                }

                // 2. Validate input
                if (ids == null || !ids.Any())
                {
                    _logger.LogWarning("GetDeviceDetails: No device IDs provided");
                    return BadRequest(new { message = "At least one valid device ID must be provided" });
                }

                // Detailed queries have a lower cap of 50 raw entries, again counted before
                // filtering and deduplication.
                if (ids.Count > 50) // Limit for detailed queries
                {
                    _logger.LogWarning("GetDeviceDetails: Too many device IDs requested: {Count}", ids.Count);
                    return BadRequest(new { message = "Maximum 50 device IDs can be requested at once for detailed information" });
                }

                // Unlike the state endpoint, there is no empty check after filtering, so an
                // all-invalid list goes straight on to the repository lookup.
                var validIds = ids.Where(id => id > 0).Distinct().ToList();

                // 3. Get device details and states
                var devices = await KeepUserDevicesAsync(await _deviceRepository.FindByIdsAsync(validIds), viewBag.tvtUser);

                if (devices == null || !devices.Any())
                {
                    // This empty response carries no summary or missing-ID list, so callers cannot
                    // tell unknown IDs from IDs outside their levels.
                    return Ok(new
                    {
                        devices = new List<object>(),
                        retrievedAt = DateTime.UtcNow,
                        message = "No devices found for the provided IDs"
                    });
                }

                // 4. Combine device info with state
                var detailedDevices = new List<object>();

                foreach (var device in devices)
                {
                    // The state is fetched sequentially per device, as in the state endpoint.
                    var deviceState = await _deviceStateRepository.GetDeviceStateFullAsync(device.Id);

                    // The full state object is returned as-is next to the device fields. isOnline
                    // uses a strict 300-second cutoff and ignores ErrorState. As a result, a
                    // device in error can show isOnline true here while the other endpoint marks
                    // it Red, and at exactly 300 s it is offline here but Orange there.
                    detailedDevices.Add(new
                    {
                        id = device.Id,
                        name = device.Name,
                        level = device.Level,
                        scheduleLevel = device.ScheduleLevel,
                        lastCommunication = device.ConnectionInfo,
                        state = deviceState,
                        isOnline = deviceState != null && (DateTime.UtcNow - deviceState.LastUpdateTime).TotalSeconds < 300 // 5 minutes
                    });
                }

                return Ok(new
                {
                    devices = detailedDevices,
                    retrievedAt = DateTime.UtcNow
                });
            }
            catch (Exception ex)
            {
                // Failures are handled as in the state endpoint: logged with the exception and
                // returned as a generic 500.
                _logger.LogError(ex, "Error in GetDeviceDetails: {Message}", ex.Message);
                return StatusCode(500, new { message = "An error occurred while retrieving device details" });
            }
        }
    }
}
