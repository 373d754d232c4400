/*
 * Authenticates any known login id whose password equals the one shared secret in
 * SecretKeyAuthSettings:SecretKey, not a per-user password.
 */
using iDeal.Api.Common.DTO;
using iDeal.Api.Data.Entity;
using iDeal.Api.Services.Contracts;
using System;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace iDeal.Api.Auth;

public class SecretKeyUserValidation : IUserValidation
{
    private readonly Serilog.ILogger _logger;
    private readonly IUserService _userService;
    private readonly Microsoft.Extensions.Configuration.IConfiguration _configuration;

    public SecretKeyUserValidation(Serilog.ILogger logger, IUserService userService, Microsoft.Extensions.Configuration.IConfiguration configuration)
    {
        _logger = logger.ForContext<SecretKeyUserValidation>();
        _userService = userService;
        _configuration = configuration;
    }

    public async Task<bool> ValidateUser(UserAuthenticationDto userAuthDto)
    {
        // Read expected secret key from SecretKeyAuthSettings section
        var secretKeyAuthSettings = _configuration.GetSection("SecretKeyAuthSettings");
        // An unset or empty key makes every login fail, because the check below requires a
        // non-empty key.
        string configuredSecretKey = secretKeyAuthSettings["SecretKey"] ?? string.Empty;

        // user stays null if the lookup throws, so a lookup failure is treated the same as an
        // unknown login id.
        User? user = null;
        try
        {
            // find user by login id; if found this may indicate the login party is known
            user = await _userService.FindByLoginId(userAuthDto.LoginId);
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "ValidateUser: Failed to find user for LoginId: {LoginId}", userAuthDto.LoginId);
        }

        // Validate by comparing provided secret key against configured value
        bool isAuthenticated = user != null && !string.IsNullOrEmpty(configuredSecretKey) &&
            CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(configuredSecretKey), Encoding.UTF8.GetBytes(userAuthDto.Password ?? string.Empty));
        // FixedTimeEquals compares the UTF-8 bytes without stopping at the first difference. A
        // null password is compared as an empty string, so it never matches the non-empty key.
        if (!isAuthenticated)
        {
            _logger.Warning("ValidateUser: Authentication failed. Wrong login id or secret key.");
            return false;
        }

        return true;
    }
}
