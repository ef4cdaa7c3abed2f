/*
 * Issues and manages user sessions, each made of an RSA-signed JWT access token and a random
 * refresh token stored through IUserRefreshTokenRepository. AuthenticateAsync finds the user by
 * email, checks the password against the stored bcrypt hash, then creates a token pair that shares
 * one jti value: the JWT carries it as a claim, and the stored refresh token records it as JwtId.
 * RefreshTokenAsync validates and revokes the presented refresh token before it builds a new pair
 * for the same user. LogoutAsync and LogoutAllDevicesAsync only revoke stored tokens. Public
 * methods catch exceptions and report failure through their return values.
 */
using NorraRia.Datas.Common.Security;
using NorraRia.Datas.Databases.Authentication.Interfaces;
using NorraRia.Datas.Databases.Users.Interfaces;
using NorraRia.Datas.Common.Services.Authentication.Interfaces;
using NorraRia.Models.Authentication;
using NorraRia.Models.Users;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Tokens;
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace NorraRia.Datas.Common.Services.Authentication.Implementations;

/// <summary>
/// Service d'authentification utilisateur avec JWT RSA et refresh tokens
/// </summary>
public class UserAuthenticationService : IUserAuthenticationService
{
    private readonly ITVTUserRepository _userRepository;
    private readonly IUserRefreshTokenRepository _refreshTokenRepository;
    private readonly ILogger<UserAuthenticationService> _logger;
    /// <summary>
    /// Its RSA private key signs every access token. The constructor rejects null, but a
    /// certificate without a private key fails only when a token is generated.
    /// </summary>
    private readonly X509Certificate2 _certificate;
    private readonly string _jwtIssuer;
    private readonly int _jwtExpirationMinutes;
    private readonly int _refreshTokenExpirationDays;

    public UserAuthenticationService(
        ITVTUserRepository userRepository,
        IUserRefreshTokenRepository refreshTokenRepository,
        ILogger<UserAuthenticationService> logger,
        X509Certificate2 certificate)
    {
        _userRepository = userRepository ?? throw new ArgumentNullException(nameof(userRepository));
        _refreshTokenRepository = refreshTokenRepository ?? throw new ArgumentNullException(nameof(refreshTokenRepository));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _certificate = certificate ?? throw new ArgumentNullException(nameof(certificate));

        // The issuer is read once from the shared AppConfig configuration when the service is
        // constructed.
        _jwtIssuer = AppConfig.Configuration.issuer;
        // Lifetimes are fixed here. ExpiresIn in the results is derived from
        // _jwtExpirationMinutes, so 60 minutes becomes 3600 seconds.
        _jwtExpirationMinutes = 60; // Access token valable 60 minutes
        _refreshTokenExpirationDays = 30; // Refresh token valable 30 jours
    }

    /// <summary>
    /// Authentifie un utilisateur par email + password
    /// </summary>
    public async Task<AuthenticationResult> AuthenticateAsync(string email, string password, string ipAddress, string deviceInfo)
    {
        try
        {
            _logger.LogInformation("[UserAuth] Authentication attempt for {Email}", email);

            // 1. Récupérer l'utilisateur par email
            var user = await _userRepository.GetUserAsync(email, 0, 0);
            // An unknown user and a wrong password return the same error text, so the response
            // does not reveal which check failed; only the logs tell them apart.
            if (user == null)
            {
                _logger.LogWarning("[UserAuth] User not found: {Email}", email);
                return new AuthenticationResult
                {
                    Success = false,
                    Error = "Invalid email or password"
                };
            }

            // 2. Vérifier le mot de passe
            if (!VerifyPasswordHash(password, user.Password))
            {
                _logger.LogWarning("[UserAuth] Invalid password for user {Email}", email);
                return new AuthenticationResult
                {
                    Success = false,
                    Error = "Invalid email or password"
                };
            }

            // 3. Générer le JWT access token
            var jwtId = Guid.NewGuid().ToString();
            // When the stored email or name is null, the email used to log in fills that claim
            // instead.
            var accessToken = GenerateJwtToken(user.Compteur, user.email ?? email, user.Name ?? email, jwtId);

            // 4. Générer le refresh token
            var refreshToken = new UserRefreshToken
            {
                Token = GenerateSecureToken(),
                UserId = user.Compteur,
                UserEmail = user.email ?? email,
                IssuedAt = DateTime.UtcNow,
                ExpiresAt = DateTime.UtcNow.AddDays(_refreshTokenExpirationDays),
                IsRevoked = false,
                DeviceInfo = deviceInfo,
                IpAddress = ipAddress,
                JwtId = jwtId
            };

            // 5. Sauvegarder le refresh token
            var tokenSaved = await _refreshTokenRepository.CreateAsync(refreshToken);
            // The access token has already been built but is dropped here; without a stored
            // refresh token, the login reports failure.
            if (!tokenSaved)
            {
                _logger.LogError("[UserAuth] Failed to store refresh token for user {UserId}", user.Compteur);
                return new AuthenticationResult
                {
                    Success = false,
                    Error = "Authentication failed"
                };
            }

            _logger.LogInformation("[UserAuth] Authentication successful for user {UserId} ({Email})", user.Compteur, email);

            // RefreshToken is the 88-character Base64 string from GenerateSecureToken, and the
            // client must send it back unchanged to refresh or log out.
            return new AuthenticationResult
            {
                Success = true,
                AccessToken = accessToken,
                RefreshToken = refreshToken.Token,
                ExpiresIn = _jwtExpirationMinutes * 60,
                UserId = user.Compteur,
                UserEmail = user.email ?? email
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[UserAuth] Error during authentication for {Email}", email);
            return new AuthenticationResult
            {
                Success = false,
                Error = "Authentication failed"
            };
        }
    }

    /// <summary>
    /// Rafraîchit un access token en utilisant un refresh token valide
    /// </summary>
    public async Task<AuthenticationResult> RefreshTokenAsync(string refreshToken, string ipAddress, string deviceInfo)
    {
        try
        {
            _logger.LogInformation("[UserAuth] Token refresh attempt");

            // 1. Récupérer et valider le refresh token
            var existingToken = await _refreshTokenRepository.GetByTokenAsync(refreshToken);
            if (existingToken == null)
            {
                _logger.LogWarning("[UserAuth] Refresh token not found");
                return new AuthenticationResult
                {
                    Success = false,
                    Error = "Invalid refresh token"
                };
            }

            // IsValid comes from the stored UserRefreshToken; a false value ends the refresh
            // before anything is revoked.
            if (!existingToken.IsValid)
            {
                _logger.LogWarning("[UserAuth] Refresh token is invalid (revoked or expired) for user {UserId}", existingToken.UserId);
                return new AuthenticationResult
                {
                    Success = false,
                    Error = "Refresh token expired or revoked"
                };
            }

            // 2. Révoquer l'ancien refresh token
            var revoked = await _refreshTokenRepository.RevokeAsync(refreshToken);
            // The old token is revoked before the new pair is built, and if RevokeAsync reports
            // failure, nothing is issued.
            if (!revoked)
            {
                _logger.LogWarning("[UserAuth] Refresh token could not be revoked for user {UserId}", existingToken.UserId);
                return new AuthenticationResult
                {
                    Success = false,
                    Error = "Refresh token expired or revoked"
                };
            }

            // 3. Récupérer l'utilisateur
            var user = await _userRepository.GetUserByIdAsync(existingToken.UserId);
            // From here on the old token is already revoked, so a missing user or a failed save
            // leaves the caller without a usable refresh token, and a new login is needed.
            if (user == null)
            {
                _logger.LogWarning("[UserAuth] User not found for refresh: {UserId}", existingToken.UserId);
                return new AuthenticationResult
                {
                    Success = false,
                    Error = "User not found"
                };
            }

            // 4. Générer de nouveaux tokens (rotation complète)
            var jwtId = Guid.NewGuid().ToString();
            // Null email or name now falls back to the email stored with the old token, since no
            // login email exists in this flow.
            var accessToken = GenerateJwtToken(user.Compteur, user.email ?? existingToken.UserEmail, user.Name ?? existingToken.UserEmail, jwtId);

            // The new token gets a fresh jti and a fresh 30-day expiry counted from now, not from
            // the old token's expiry. A null deviceInfo or ipAddress carries over the values
            // stored with the old token.
            var newRefreshToken = new UserRefreshToken
            {
                Token = GenerateSecureToken(),
                UserId = user.Compteur,
                UserEmail = user.email ?? existingToken.UserEmail,
                IssuedAt = DateTime.UtcNow,
                ExpiresAt = DateTime.UtcNow.AddDays(_refreshTokenExpirationDays),
                IsRevoked = false,
                DeviceInfo = deviceInfo ?? existingToken.DeviceInfo,
                IpAddress = ipAddress ?? existingToken.IpAddress,
                JwtId = jwtId
            };

            // 5. Sauvegarder le nouveau refresh token
            var tokenSaved = await _refreshTokenRepository.CreateAsync(newRefreshToken);
            if (!tokenSaved)
            {
                _logger.LogError("[UserAuth] Failed to store new refresh token for user {UserId}", user.Compteur);
                return new AuthenticationResult
                {
                    Success = false,
                    Error = "Token refresh failed"
                };
            }

            _logger.LogInformation("[UserAuth] Token refresh successful for user {UserId}", user.Compteur);

            return new AuthenticationResult
            {
                Success = true,
                AccessToken = accessToken,
                RefreshToken = newRefreshToken.Token,
                ExpiresIn = _jwtExpirationMinutes * 60,
                UserId = user.Compteur,
                UserEmail = user.email ?? existingToken.UserEmail
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[UserAuth] Error during token refresh");
            return new AuthenticationResult
            {
                Success = false,
                Error = "Token refresh failed"
            };
        }
    }

    /// <summary>
    /// Déconnecte l'utilisateur en révoquant le refresh token
    /// </summary>
    public async Task<bool> LogoutAsync(string refreshToken)
    {
        try
        {
            _logger.LogInformation("[UserAuth] Logout attempt");

            // Returns whatever RevokeAsync reports, and only a true result is logged as a
            // successful logout; access tokens already handed out are not touched here.
            var revoked = await _refreshTokenRepository.RevokeAsync(refreshToken);
            if (revoked)
            {
                _logger.LogInformation("[UserAuth] Logout successful");
            }

            return revoked;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[UserAuth] Error during logout");
            return false;
        }
    }

    /// <summary>
    /// Déconnecte l'utilisateur de tous les appareils
    /// </summary>
    public async Task<int> LogoutAllDevicesAsync(int userId)
    {
        try
        {
            _logger.LogInformation("[UserAuth] Logout all devices for user {UserId}", userId);

            // Revokes the user's stored refresh tokens through the repository and returns the
            // count it reports.
            var revokedCount = await _refreshTokenRepository.RevokeAllForUserAsync(userId);
            _logger.LogInformation("[UserAuth] Revoked {Count} tokens for user {UserId}", revokedCount, userId);

            return revokedCount;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[UserAuth] Error during logout all devices for user {UserId}", userId);
            // An exception yields 0, the same value as a user with nothing to revoke.
            return 0;
        }
    }

    /// <summary>
    /// Génère un JWT signé avec le certificat RSA
    /// </summary>
    private string GenerateJwtToken(int userId, string email, string name, string jwtId)
    {
        // GetRSAPrivateKey returns null when the certificate has no RSA private key. That becomes
        // an InvalidOperationException here and, through the callers' catch blocks, a failed
        // authentication or refresh.
        var rsa = _certificate.GetRSAPrivateKey() ?? throw new InvalidOperationException("Cannot get RSA private key from certificate");
        var key = new RsaSecurityKey(rsa);
        var credentials = new SigningCredentials(key, SecurityAlgorithms.RsaSha256);

        // NameIdentifier holds the numeric user id as text, Jti links the JWT to its refresh
        // token's JwtId, and auth_type is fixed to "user".
        var claims = new List<Claim>
        {
            new Claim(ClaimTypes.NameIdentifier, userId.ToString()),
            new Claim(ClaimTypes.Email, email),
            new Claim(ClaimTypes.Name, name),
            new Claim(JwtRegisteredClaimNames.Jti, jwtId), // Unique token ID pour tracking
            new Claim("auth_type", "user")
        };

        // The audience is the fixed string TVToolsUsers, and the expiry is now plus
        // _jwtExpirationMinutes, which matches the ExpiresIn returned to the client.
        var token = new JwtSecurityToken(
            issuer: _jwtIssuer,
            audience: "TVToolsUsers",
            claims: claims,
            notBefore: null,
            expires: DateTime.UtcNow.AddMinutes(_jwtExpirationMinutes),
            signingCredentials: credentials
        );

        var handler = new JwtSecurityTokenHandler();
        // WriteToken signs the token and serialises it in the compact header.payload.signature
        // form.
        return handler.WriteToken(token);
    }

    /// <summary>
    /// Génère un token cryptographiquement sécurisé pour refresh token
    /// </summary>
    private static string GenerateSecureToken()
    {
        // Générer 64 bytes aléatoires (512 bits)
        var randomBytes = new byte[64];
        using (var rng = RandomNumberGenerator.Create())
        {
            // Fills the 64-byte buffer from the cryptographic generator. Base64 turns 64 bytes
            // into 88 characters, the last two being '=' padding, because 64 is not a multiple of
            // 3.
            rng.GetBytes(randomBytes);
        }
        return Convert.ToBase64String(randomBytes);
    }

    /// <summary>
    /// Vérifie un password contre un hash bcrypt (Chilkat)
    /// </summary>
    private bool VerifyPasswordHash(string password, string hash)
    {
        // A null or empty stored hash fails without calling the library, so such accounts cannot
        // sign in by password.
        if (string.IsNullOrEmpty(hash))
        {
            _logger.LogWarning("[UserAuth] User has no password hash stored");
            return false;
        }

        try
        {
            // Vérification bcrypt avec Chilkat
            var crypt = new Chilkat.Crypt2();
            // BCryptVerify checks the plaintext against the stored bcrypt hash, and any exception
            // from the library is treated as a mismatch.
            return crypt.BCryptVerify(password, hash);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[UserAuth] Error verifying password hash");
            return false;
        }
    }
}
