using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Tokens;
using NorraRia.Datas.Databases.Authentication.Interfaces;
using NorraRia.Datas.Databases.Users.Interfaces;
using NorraRia.Models.Authentication;
using QuaviZo.sources;

namespace NorraRia.Datas.Common.Security.Login
{
    /// <summary>
    /// User JWTs signed with the RSA key of the certificate, with the issuer and audience of
    /// config.xml, so that the Bearer scheme accepts them. Each access token comes with a refresh
    /// token stored in UserRefreshTokens under the same jti; a refresh revokes the old one.
    /// </summary>
    public class LoginService : ILoginService
    {
        private const int DefaultExpirationMinutes = 60;
        private const int RefreshTokenExpirationDays = 30;

        private readonly ITVTUserRepository _userRepository;
        private readonly IUserRefreshTokenRepository _refreshTokenRepository;
        private readonly X509Certificate2 _certificate;
        private readonly ILogger<LoginService> _logger;

        public LoginService(
            ITVTUserRepository userRepository,
            IUserRefreshTokenRepository refreshTokenRepository,
            X509Certificate2 certificate,
            ILogger<LoginService> logger)
        {
            _userRepository = userRepository;
            _refreshTokenRepository = refreshTokenRepository;
            _certificate = certificate;
            _logger = logger;
        }

        public async Task<LoginDataResult> CreateTokensForUserAsync(int userId, string email, int expiresInMinutes, string? issuer = null)
        {
            try
            {
                int minutes = expiresInMinutes > 0 ? expiresInMinutes : DefaultExpirationMinutes;
                string jwtId = Guid.NewGuid().ToString();
                string accessToken = CreateAccessToken(userId, email, jwtId,
                    string.IsNullOrEmpty(issuer) ? AppConfig.Configuration.issuer : issuer, minutes);

                var refreshToken = new UserRefreshToken
                {
                    Token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(64)),
                    UserId = userId,
                    UserEmail = email,
                    IssuedAt = DateTime.UtcNow,
                    ExpiresAt = DateTime.UtcNow.AddDays(RefreshTokenExpirationDays),
                    JwtId = jwtId
                };
                if (!await _refreshTokenRepository.CreateAsync(refreshToken))
                    return Fail("Failed to store the refresh token");

                _logger.LogInformation("[LoginService] Tokens created for user {UserId}", userId);
                return new LoginDataResult
                {
                    Success = true,
                    token = new TokenResponse
                    {
                        Token = accessToken,
                        token_type = "Bearer",
                        expires_in = minutes * 60,
                        refresh_token = refreshToken.Token,
                        username = email
                    }
                };
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[LoginService] Error creating tokens for user {UserId}", userId);
                return Fail("Token creation failed");
            }
        }

        public async Task<LoginDataResult> RefreshTokenAsync(string refreshToken)
        {
            var existing = await _refreshTokenRepository.GetByTokenAsync(refreshToken);
            if (existing == null)
                return Fail("Invalid refresh token");
            if (!existing.IsValid)
                return Fail("Refresh token expired or revoked");

            if (!await _refreshTokenRepository.RevokeAsync(refreshToken))
                return Fail("Refresh token expired or revoked");

            var user = await _userRepository.GetUserByIdAsync(existing.UserId);
            if (user == null)
                return Fail("User not found");

            return await CreateTokensForUserAsync(user.Compteur, string.IsNullOrEmpty(user.email) ? existing.UserEmail : user.email, 0);
        }

        private string CreateAccessToken(int userId, string email, string jwtId, string issuer, int minutes)
        {
            var rsa = _certificate.GetRSAPrivateKey() ?? throw new InvalidOperationException("Cannot get RSA private key from certificate");
            var credentials = new SigningCredentials(new RsaSecurityKey(rsa), SecurityAlgorithms.RsaSha256);

            var claims = new[]
            {
                new Claim(ClaimTypes.NameIdentifier, userId.ToString()),
                new Claim(ClaimTypes.Email, email),
                new Claim(ClaimTypes.Name, email),
                new Claim(JwtRegisteredClaimNames.Jti, jwtId)
            };

            var token = new JwtSecurityToken(
                issuer: issuer,
                audience: AppConfig.Configuration.audience,
                claims: claims,
                notBefore: null,
                expires: DateTime.UtcNow.AddMinutes(minutes),
                signingCredentials: credentials);
            return new JwtSecurityTokenHandler().WriteToken(token);
        }

        private static LoginDataResult Fail(string error)
        {
            return new LoginDataResult { Success = false, Error = error };
        }
    }
}
