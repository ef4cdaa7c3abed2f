using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using NorraRia.Datas.Common.Services.Interfaces;
using NorraRia.Datas.Configuration.Interfaces;
using NorraRia.Datas.Databases.Users.Interfaces;
using NorraRia.Models.ViewBag;

namespace NorraRia.Datas.Common.Services.Implementations
{
    /// <summary>
    /// Finds the calling user from the request's claims: the user id (NameIdentifier or "sub")
    /// first, else the e-mail or name.
    /// </summary>
    public class ViewBagService : IViewBagService
    {
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly ITVTUserRepository _userRepository;

        public ViewBagService(IHttpContextAccessor httpContextAccessor, ITVTUserRepository userRepository, ITVToolsConfiguration configuration)
        {
            _httpContextAccessor = httpContextAccessor;
            _userRepository = userRepository;
            Configuration = configuration;
        }

        public ITVToolsConfiguration Configuration { get; }

        public async Task<myViewBag?> GetViewBagAsync()
        {
            ClaimsPrincipal? principal = _httpContextAccessor.HttpContext?.User;
            if (principal?.Identity?.IsAuthenticated != true)
                return null;

            var user = int.TryParse(principal.FindFirstValue(ClaimTypes.NameIdentifier) ?? principal.FindFirstValue("sub"), out int userId)
                ? await _userRepository.GetUserByIdAsync(userId)
                : null;
            string? email = principal.FindFirstValue(ClaimTypes.Email) ?? principal.FindFirstValue("email") ?? principal.FindFirstValue(ClaimTypes.Name);
            if (user == null && !string.IsNullOrEmpty(email))
                user = await _userRepository.GetUserByNameAsync(email);
            // The web access rights are packed in the param strings, as the API-key handler unpacks them.
            user?.putArgument();

            return user == null ? null : new myViewBag { tvtUser = user, userEmail = user.email, IsAIAccess = principal.HasClaim("AIAccess", "true") };
        }
    }
}
