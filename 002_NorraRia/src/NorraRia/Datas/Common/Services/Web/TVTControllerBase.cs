using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using System;
using System.Threading.Tasks;
using NorraRia.Datas.Common.Services.Interfaces;
using NorraRia.Datas.Common.Utilities;
using NorraRia.Models.ViewBag;

namespace NorraRia.Datas.Common.Services.Web
{
    /// <summary>
    /// Classe de base pour tous les contrôleurs API du projet TVTools.
    /// Fournit les méthodes communes pour la gestion des utilisateurs, ViewBag, et les opérations courantes.
    /// Hérite de ControllerBase pour garder la flexibilité des attributs de routage.
    /// </summary>
    public abstract class TVTControllerBase : ControllerBase
    {
        /// <summary>
        /// Protected so derived controllers can use the same services directly.
        /// </summary>
        protected readonly IViewBagService _viewBagService;
        protected readonly ILogger _logger;

        /// <summary>
        /// Constructeur de la classe de base
        /// </summary>
        /// <param name="viewBagService">Service pour récupérer les ViewBag</param>
        /// <param name="logger">Logger pour la traçabilité</param>
        protected TVTControllerBase(
            IViewBagService viewBagService,
            ILogger logger)
        {
            _viewBagService = viewBagService ?? throw new ArgumentNullException(nameof(viewBagService));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Récupère le ViewBag pour l'utilisateur actuel de manière asynchrone
        /// </summary>
        /// <returns>Le ViewBag de l'utilisateur ou null si non trouvé</returns>
        protected async Task<myViewBag> GetViewBagAsync()
        {
            try
            {
                // Any exception from the service is logged and reported as null, so callers cannot
                // tell a failure from a missing ViewBag.
                var viewBag = await _viewBagService.GetViewBagAsync();

                if (viewBag == null)
                {
                    _logger.LogWarning("Impossible d'obtenir le ViewBag pour l'utilisateur");
                }

                return viewBag;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erreur lors de la récupération du ViewBag");
                return null;
            }
        }

        /// <summary>
        /// Vérifie l'accès à une fonctionnalité spécifique pour l'utilisateur
        /// </summary>
        /// <param name="viewBag">Le ViewBag de l'utilisateur</param>
        /// <param name="featureBitPosition">Le bit de droits d'accès à vérifier</param>
        /// <returns>True si l'utilisateur a accès, false sinon</returns>
        protected bool CheckAccess(myViewBag viewBag, int featureBitPosition)
        {
            // A missing ViewBag or user denies access instead of throwing.
            if (viewBag?.tvtUser == null)
            {
                return false;
            }
            return BitUtils.getBitFromValue(viewBag.tvtUser.webAccessRights, featureBitPosition);
        }

        /// <summary>
        /// Retourne un résultat d'erreur standardisé
        /// </summary>
        /// <param name="message">Message d'erreur</param>
        /// <param name="statusCode">Code de statut HTTP (par défaut 400)</param>
        /// <returns>Une réponse d'erreur formatée</returns>
        protected IActionResult ErrorResponse(string message, int statusCode = 400)
        {
            _logger.LogWarning("Erreur API: {Message}", message);
            // Error bodies have the shape { message }, while SuccessResponse uses { success, data
            // }; clients must handle both.
            return StatusCode(statusCode, new { message });
        }

        /// <summary>
        /// Retourne un résultat de succès standardisé
        /// </summary>
        /// <param name="data">Données à retourner (optionnel)</param>
        /// <returns>Une réponse de succès formatée</returns>
        protected IActionResult SuccessResponse(object data = null)
        {
            return Ok(new { success = true, data });
        }

        /// <summary>
        /// Exécute une action avec gestion automatique des exceptions
        /// </summary>
        /// <param name="action">Action à exécuter</param>
        /// <returns>Résultat de l'action ou erreur standardisée</returns>
        protected async Task<IActionResult> ExecuteWithExceptionHandlingAsync(Func<Task<IActionResult>> action)
        {
            try
            {
                // Only exceptions thrown while the action runs are mapped; the catch order matters
                // because ArgumentException and UnauthorizedAccessException must be tested before
                // the general Exception.
                return await action();
            }
            catch (UnauthorizedAccessException ex)
            {
                _logger.LogWarning(ex, "Accès non autorisé");
                return ErrorResponse(ex.Message, 403);
            }
            catch (ArgumentException ex)
            {
                _logger.LogWarning(ex, "Argument invalide");
                return ErrorResponse(ex.Message, 400);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erreur non gérée");
                // The exception message is not returned for unexpected errors; clients only get a
                // fixed text with status 500.
                return ErrorResponse("Une erreur interne s'est produite.", 500);
            }
        }

        /// <summary>
        /// Vérifie et retourne l'utilisateur authentifié avec validation de session
        /// </summary>
        /// <param name="viewBag">Le ViewBag de l'utilisateur</param>
        /// <param name="errorResult">Résultat d'erreur si l'utilisateur n'est pas authentifié</param>
        /// <returns>True si l'utilisateur est authentifié, false sinon</returns>
        protected bool IsUserAuthenticated(myViewBag viewBag, out IActionResult errorResult)
        {
            // On failure errorResult holds a 401 response ready to return; on success it is null.
            if (viewBag == null || viewBag.tvtUser == null)
            {
                errorResult = ErrorResponse("Utilisateur non authentifié ou session expirée", 401);
                return false;
            }

            errorResult = null;
            return true;
        }

        /// <summary>
        /// Nom du contrôleur pour les logs (peut être overridé)
        /// </summary>
        protected virtual string ControllerName
        {
            get
            {
                // The suffix check is case-sensitive: "MediaController" gives "Media",
                // "Mediacontroller" stays unchanged.
                var name = this.GetType().Name;
                if (name.EndsWith("Controller"))
                {
                    return name.Substring(0, name.Length - "Controller".Length);
                }
                return name;
            }
        }

        /// <summary>
        /// Méthode utilitaire pour ajouter des logs de debug
        /// </summary>
        /// <param name="msg">Message de debug</param>
        protected void AjouteDebug(string msg)
        {
            // Logged at Information level despite the method name, so these messages appear
            // wherever Information is enabled.
            _logger.LogInformation($"{ControllerName}:{msg}");
        }
    }
}
