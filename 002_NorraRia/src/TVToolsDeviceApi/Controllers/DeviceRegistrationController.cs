/*
 * Exposes authorized JSON endpoints for device registration codes: listing pending registrations,
 * validating a code to register a named device at a schedule level, and removing expired codes.
 * Each action delegates to the registration-code service inside a try/catch. On an exception it
 * logs the error and returns a 500 with a fixed message rather than the exception text. Also
 * declares the request models, of which DeviceValidationRequest is the body bound by the Validate
 * action.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Logging;
using NorraRia.Datas.Common.Services.Interfaces;
using NorraRia.Datas.DatabasesDevices.Interfaces;
using NorraRia.Models.Devices;

namespace TVToolsDeviceApi.Controllers
{
    /// <summary>
    /// Controller para gerenciamento de registro de dispositivos
    /// </summary>
    [ApiController]
    [Route("[controller]")]
    [Produces("application/json")]
    [Authorize] // Requires API authentication
    public class DeviceRegistrationController : ControllerBase
    {
        private readonly ILogger<DeviceRegistrationController> _logger;
        private readonly IDeviceRegistrationCodeService _registrationService;
        private readonly IDeviceRepository _deviceRepository;
        private readonly IDeviceAuthenticationService _authService;

        /// <summary>
        /// Construtor do controller
        /// </summary>
        public DeviceRegistrationController(
            ILogger<DeviceRegistrationController> logger,
            IDeviceRegistrationCodeService registrationService,
            IDeviceRepository deviceRepository,
            IDeviceAuthenticationService authService)
        {
            // Every dependency is required, so a null one throws ArgumentNullException at
            // construction and the actions can call them without null checks.
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _registrationService = registrationService ?? throw new ArgumentNullException(nameof(registrationService));
            _deviceRepository = deviceRepository ?? throw new ArgumentNullException(nameof(deviceRepository));
            _authService = authService ?? throw new ArgumentNullException(nameof(authService));
        }

        /// <summary>
        /// Obtém registros pendentes de dispositivos
        /// </summary>
        [HttpGet("Pending")]
        [ProducesResponseType(200)]
        [ProducesResponseType(401)]
        [ProducesResponseType(500)]
        public async Task<IActionResult> GetPendingRegistrations()
        {
        	try
        	{
        		var pendingRegistrations = await _registrationService.GetPendingDeviceRegistrationsAsync();
        		// The count field repeats the list length so clients need not compute it. For
        		// example, three pending entries give count 3 alongside the three registrations.
        		return Ok(new
        		{
        			count = pendingRegistrations.Count,
        			registrations = pendingRegistrations
        		});
        	}
        	catch (Exception ex)
        	{
        		_logger.LogError(ex, "Error in GetPendingRegistrations: {Message}", ex.Message);
        		return StatusCode(500, new { error = "An error occurred while retrieving pending registrations" });
        	}
        }

        /// <summary>
        /// Valida código de registro e processa solicitação de dispositivo
        /// </summary>
        [HttpPost("Validate")]
        [ProducesResponseType(200)]
        [ProducesResponseType(400)]
        [ProducesResponseType(401)]
        [ProducesResponseType(500)]
        public async Task<IActionResult> ValidateRegistration([FromBody] DeviceValidationRequest request)
        {
        	try
        	{
        		// A null body, an empty code or name, or a ScheduleLevelId of 0 or below returns
        		// 400 before the service is called. CompanyId in the request is not checked here.
        		if (request == null || 
        		    string.IsNullOrEmpty(request.RegistrationCode) || 
        		    string.IsNullOrEmpty(request.DeviceName) ||
        		    request.ScheduleLevelId <= 0)
        		{
        			return BadRequest(new { error = "Registration code, device name, and schedule level ID are required" });
        		}

        		// The request's CompanyId is not read, so the service always receives 0 as the
        		// company id.
        		int companyId = 0; // Use 0 as a placeholder since device is being registered

        		// The returned result's Success flag decides between the two response shapes
        		// below.
        		DeviceRegistrationResult result = await _registrationService.ValidateDeviceRegistrationAsync(
        			request.RegistrationCode, 
        			companyId, 
        			request.DeviceName,
        			request.ScheduleLevelId);

        		// A failed validation is answered with 200 and success false, not with 400. The
        		// service's ErrorMessage is passed through, with a fixed text used when it is
        		// null.
        		if (!result.Success)
        		{
        			return Ok(new { success = false, error = result.ErrorMessage ?? "Failed to validate registration code. Code might be expired or already validated." });
        		}

        		// On success, the device fields from the result are echoed back, giving the caller
        		// the id, type, name and levels the service returned.
        		return Ok(new 
        		{ 
        			success = true, 
        			message = "Registration code validated successfully",
        			deviceId = result.DeviceId,
        			deviceType = result.DeviceType,
        			deviceName = result.DeviceName,
        			level = result.Level,
        			scheduleLevel = result.ScheduleLevel
        		});
        	}
        	catch (Exception ex)
        	{
        		_logger.LogError(ex, "Error in ValidateRegistration: {Message}", ex.Message);
        		return StatusCode(500, new { error = "An error occurred while validating the registration" });
        	}
        }

        /// <summary>
        /// Remove códigos de registro expirados
        /// </summary>
        [HttpPost("Cleanup")]
        [ProducesResponseType(200)]
        [ProducesResponseType(401)]
        [ProducesResponseType(403)]
        [ProducesResponseType(500)]
        public async Task<IActionResult> CleanupExpiredCodes()
        {
        	try
        	{
        		// Which codes count as expired, and how they are removed, is left entirely to the
        		// service. The response does not report how many were removed.
        		await _registrationService.CleanupExpiredRegistrationCodesAsync();
        		return Ok(new { success = true, message = "Expired registration codes cleaned up successfully" });
        	}
        	catch (Exception ex)
        	{
        		// This follows the same pattern as the other actions: log with the exception
        		// attached, then answer 500 without its details.
        		_logger.LogError(ex, "Error in CleanupExpiredCodes: {Message}", ex.Message);
        		return StatusCode(500, new { error = "An error occurred while cleaning up expired codes" });
        	}
        }
    }

    /// <summary>
    /// Request model for device registration
    /// </summary>
    public class DeviceRegistrationRequest
    {
        /// <summary>
        /// Name of the device
        /// </summary>
        [Required]
        public string DeviceName { get; set; }

        /// <summary>
        /// Machine name or code
        /// </summary>
        [Required]
        public string MachineCode { get; set; }

        /// <summary>
        /// Type of device
        /// </summary>
        [Required]
        public int DeviceType { get; set; }

        /// <summary>
        /// IP address of the device
        /// </summary>
        public string? IPAddress { get; set; }
    }

    /// <summary>
    /// Request model for device registration validation
    /// </summary>
    public class DeviceValidationRequest
    {
        /// <summary>
        /// Registration code from InitCode
        /// </summary>
        [Required]
        public string RegistrationCode { get; set; }

        /// <summary>
        /// Company ID for validation
        /// </summary>
        [Required]
        public int CompanyId { get; set; }
        
        /// <summary>
        /// Schedule level ID - defines proper crosscheck rules
        /// </summary>
        [Required]
        public int ScheduleLevelId { get; set; }

        /// <summary>
        /// Name of the device
        /// </summary>
        [Required]
        public string DeviceName { get; set; }
    }
}
