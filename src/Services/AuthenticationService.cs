using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using iDeal.Api.Auth;
using iDeal.Api.Common.DTO;
using iDeal.Api.Common.Enums;
using iDeal.Api.Common.Exceptions;
using iDeal.Api.Data.Entity;
using iDeal.Api.Services.Contracts;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;
using Serilog;

namespace iDeal.Api.Services;

/// <summary>
/// Checks credentials through the validation that AuthOption picks and issues the JWT access
/// token with a refresh token kept on the user.
/// </summary>
public class AuthenticationService : IAuthenticationService
{
    private readonly ILogger _logger;
    private readonly IConfiguration _configuration;
    private readonly IUserService _userService;
    private readonly IOptionsMonitor<JwtBearerOptions> _jwtBearerOptions;
    private User? _user;

    public AuthenticationService(ILogger logger, IConfiguration configuration, IServiceManager serviceManager, IOptionsMonitor<JwtBearerOptions> jwtBearerOptions)
    {
        _logger = logger.ForContext<AuthenticationService>();
        _configuration = configuration;
        _userService = serviceManager.UserService;
        _jwtBearerOptions = jwtBearerOptions;
    }

    public async Task<bool> ValidateUser(UserAuthenticationDto userAuthDto)
    {
        var option = (AuthOptions)Convert.ToInt32(_configuration["AuthOption"]);
        IUserValidation validation = option switch
        {
            AuthOptions.Internal => new UserValidation(_logger, _userService, _configuration),
            AuthOptions.Ldap => new LdapUserValidation(_logger, _userService, _configuration),
            AuthOptions.SecretKey => new SecretKeyUserValidation(_logger, _userService, _configuration),
            _ => throw new NotImplementableException("EXCP_NOT_SUPPORTED")
        };

        bool isValid = await validation.ValidateUser(userAuthDto);
        _user = isValid ? await _userService.FindByLoginId(userAuthDto.LoginId ?? string.Empty) : null;
        return _user != null;
    }

    public async Task<TokenDto> CreateToken(bool populateExp, string? language)
    {
        if (_user == null)
        {
            throw new CreateTokenException("EXCP_USER_NULL");
        }

        var jwtSettings = _configuration.GetSection("JwtSettings");
        var claims = new List<Claim>
        {
            new Claim(ClaimTypes.Name, _user.LoginId ?? string.Empty),
            new Claim("DefaultLanguage", language ?? "en-US")
        };
        var credentials = new SigningCredentials(
            new SymmetricSecurityKey(Encoding.UTF8.GetBytes(jwtSettings["SecretKey"] ?? string.Empty)),
            SecurityAlgorithms.HmacSha256);
        var token = new JwtSecurityToken(
            issuer: jwtSettings["ValidIssuer"],
            audience: jwtSettings["ValidAudience"],
            claims: claims,
            expires: DateTime.UtcNow.AddMinutes(Convert.ToDouble(jwtSettings["Expires"] ?? "60")),
            signingCredentials: credentials);

        _user.RefreshToken = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        if (populateExp)
        {
            _user.RefreshTokenExpiryTime = DateTime.UtcNow.AddDays(7).ToString("yyyy-MM-dd HH:mm:ss");
        }
        await _userService.UpdateUser(_user);

        return new TokenDto(new JwtSecurityTokenHandler().WriteToken(token), _user.RefreshToken);
    }

    public async Task<TokenDto> RefreshToken(TokenDto tokenDto)
    {
        ClaimsPrincipal principal = GetPrincipalFromExpiredToken(tokenDto.AccessToken);
        User? user = await _userService.FindByLoginId(principal.Identity?.Name ?? string.Empty);
        if (user == null || user.RefreshToken != tokenDto.RefreshToken ||
            !DateTime.TryParse(user.RefreshTokenExpiryTime, out DateTime expiry) || expiry <= DateTime.UtcNow)
        {
            _logger.Warning("RefreshToken: refresh token does not match or has expired.");
            throw new RefreshTokenException("EXCP_REFRESH_TOKEN_FAILED");
        }

        _user = user;
        return await CreateToken(false, principal.FindFirst("DefaultLanguage")?.Value);
    }

    /// <summary>
    /// The bearer scheme's own checks (signature, issuer and audience) apply; the lifetime is not
    /// checked, since the access token may have expired.
    /// </summary>
    private ClaimsPrincipal GetPrincipalFromExpiredToken(string token)
    {
        var validationParameters = _jwtBearerOptions.Get(JwtBearerDefaults.AuthenticationScheme).TokenValidationParameters.Clone();
        validationParameters.ValidateLifetime = false;

        try
        {
            var principal = new JwtSecurityTokenHandler().ValidateToken(token, validationParameters, out SecurityToken securityToken);
            if (securityToken is JwtSecurityToken jwtSecurityToken &&
                jwtSecurityToken.Header.Alg.Equals(SecurityAlgorithms.HmacSha256, StringComparison.InvariantCultureIgnoreCase))
            {
                return principal;
            }
        }
        catch (Exception ex) when (ex is SecurityTokenException or ArgumentException)
        {
            _logger.Warning(ex, "RefreshToken: access token could not be read.");
        }
        throw new InvalidTokenException("EXCP_INVALID_TOKEN");
    }
}
