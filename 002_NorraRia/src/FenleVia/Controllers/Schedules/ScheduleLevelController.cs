using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using NorraRia.Datas.Databases.Scheduling.Interfaces;
using NorraRia.Datas.DatabasesDevices.Interfaces;
using System.ComponentModel.DataAnnotations;
using NorraRia.Models.ViewBag;
using NorraRia.Datas.Common.Services.Interfaces;
using NorraRia.Datas.Configuration.Interfaces;

namespace FenleVia.Controllers.Schedules
{
    /// <summary>
    /// API Controller pour la gestion des niveaux de planification (ScheduleLevels)
    /// 
    /// ENDPOINTS DISPONIBLES :
    /// GET    /api/schedulelevel                     -> Niveaux de planification accessibles à l'utilisateur connecté
    /// </summary>
    [ApiController]
    [Route("api/[controller]")]
    [Produces("application/json")]
    [Authorize]
    public class ScheduleLevelController : ControllerBase
    {
        private readonly ILogger<ScheduleLevelController> _logger;
        private readonly IScheduleLevelRepository _scheduleLevelRepository;
        private readonly IDeviceRepository _deviceRepository;
        private readonly IViewBagService _viewBagService;
        private readonly ITVToolsConfiguration _configuration;
        private readonly IScheduleLevelsService _scheduleLevelsService;

        public ScheduleLevelController(
            ILogger<ScheduleLevelController> logger,
            IScheduleLevelRepository scheduleLevelRepository,
            IDeviceRepository deviceRepository,
            IViewBagService viewBagService,
            ITVToolsConfiguration configuration,
            IScheduleLevelsService scheduleLevelsService)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _scheduleLevelRepository = scheduleLevelRepository ?? throw new ArgumentNullException(nameof(scheduleLevelRepository));
            _deviceRepository = deviceRepository ?? throw new ArgumentNullException(nameof(deviceRepository));
            _viewBagService = viewBagService ?? throw new ArgumentNullException(nameof(viewBagService));
            _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
            _scheduleLevelsService = scheduleLevelsService ?? throw new ArgumentNullException(nameof(scheduleLevelsService));
        }

        /// <summary>
        /// Récupérer tous les niveaux de planification (ScheduleLevels de l'utilisateur connecté)
        /// </summary>
        /// <returns>La liste des ScheduleLevels accessibles avec le niveau racine</returns>
        /// <response code="200">Liste des niveaux récupérée avec succès</response>
        /// <response code="401">Utilisateur non authentifié</response>
        /// <response code="404">Aucun niveau accessible</response>
        /// <response code="500">Erreur interne du serveur</response>
        [HttpGet]
        [ProducesResponseType(200)]
        [ProducesResponseType(401)]
        [ProducesResponseType(404)]
        [ProducesResponseType(500)]
        public async Task<IActionResult> GetScheduleLevels()
        {
            try
            {
                // Get user context 
                var viewBag = await _viewBagService.GetViewBagAsync();
                // A missing view bag and an empty e-mail both count as no signed-in user. A null
                // e-mail is not caught here, because it is compared with "" only.
                if (viewBag == null || viewBag.userEmail == "")
                {   
                    _logger.LogWarning("GetScheduleLevels: No user context found");
                    return Unauthorized(new { error = "User context not found" });
                }

                // An authenticated e-mail without a linked TVT user returns 404, not 401, so
                // callers can tell "not signed in" apart from "no account data".
                if (viewBag.tvtUser == null)
                {
                    _logger.LogWarning("GetScheduleLevels: No TVT user found for {Email}", viewBag.userEmail);
                    return NotFound(new { error = "No TVT user information found" });
                }

                // Call service to get schedule levels hierarchy asynchronously
                var scheduleLevelsData = await _scheduleLevelsService.GetUserScheduleLevelsHierarchyAsync(
                    _configuration.CompanyId, viewBag.tvtUser);

                // Check if any schedule levels exist
                if (scheduleLevelsData == null || scheduleLevelsData.Count == 0)
                {
                    return NotFound(new { error = "No schedule levels accessible for this user" });
                }

                // Convert to hierarchical JSON structure with first item as root
                var hierarchicalLevels = scheduleLevelsData.Select(level => new
                {
                    id = level.compteur,
                    compteur = level.compteur,
                    name = level.name,
                    level = level.level,
                    parentId = level.level > 0 ? (int?)level.level : null,
                    checked_ = true,
                    sessionParams = level.paramSL
                }).ToList();
                
                // Save first item as root
                var rootLevel = scheduleLevelsData.First();

                _logger.LogInformation("GetScheduleLevels: Returning {Count} levels for user {Email}", 
                    hierarchicalLevels.Count, viewBag.userEmail);

                return Ok(new 
                {
                    totalCount = hierarchicalLevels.Count,
                    levels = hierarchicalLevels,
                    rootId = rootLevel.compteur,
                    rootName = rootLevel.name
                });
            }
            catch (Exception ex)
            {
                // Only a generic message goes to the client; the exception details stay in the
                // log.
                _logger.LogError(ex, "Error in GetScheduleLevels: {Message}", ex.Message);
                return StatusCode(500, new { error = "An error occurred while retrieving schedule levels" });
            }
        }
    }   

    #region Request Models

    /// <summary>
    /// Modèle de demande pour créer un nouveau niveau de planification
    /// </summary>
    public class CreateScheduleLevelRequest
    {
        /// <summary>
        /// Nom du niveau de planification (obligatoire, max 100 caractères)
        /// </summary>
        [Required]
        [StringLength(100, MinimumLength = 1)]
        public string Name { get; set; }
        
        /// <summary>
        /// ID de l'entreprise à laquelle appartient le niveau (obligatoire)
        /// </summary>
        [Required]
        public int CompanyId { get; set; }
        
        /// <summary>
        /// ID du niveau parent (optionnel, null pour créer un niveau racine)
        /// </summary>
        public int? ParentId { get; set; }
    }

    /// <summary>
    /// Modèle de demande pour mettre à jour un niveau de planification
    /// </summary>
    public class UpdateScheduleLevelRequest
    {
        /// <summary>
        /// Nouveau nom du niveau de planification (obligatoire, max 100 caractères)
        /// </summary>
        [Required]
        [StringLength(100, MinimumLength = 1)]
        public string Name { get; set; }
    }

    #endregion
}
