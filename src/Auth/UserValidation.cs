/*
 * Authenticates a user by comparing the given password with the password text stored on the user
 * record found by login id.
 */
using iDeal.Api.Common.DTO;
using iDeal.Api.Common.Exceptions;
using iDeal.Api.Data.Entity;
using iDeal.Api.Services.Contracts;
using System;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace iDeal.Api.Auth;

public class UserValidation : IUserValidation
{
    private readonly Serilog.ILogger _logger;
    private readonly IUserService _userService;
    private readonly Microsoft.Extensions.Configuration.IConfiguration _configuration;

    public UserValidation(Serilog.ILogger logger, IUserService userService, Microsoft.Extensions.Configuration.IConfiguration configuration)
    {
        _logger = logger.ForContext<UserValidation>();
        _configuration = configuration;
        _userService = userService;
    }

    public async Task<bool> ValidateUser(UserAuthenticationDto userAuthDto)
    {
        // A missing user leaves user null, so user?.Password is null and the check below fails
        // without an exception.
        User? user = await _userService.FindByLoginId(userAuthDto.LoginId);
        // An empty stored password (a user made under another AuthOption) matches nothing; the
        // comparison takes the same time wherever the texts differ.
        bool IsAuthenticated = !string.IsNullOrEmpty(user?.Password) &&
            CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(user.Password), Encoding.UTF8.GetBytes(userAuthDto.Password ?? string.Empty));
        // An unknown user and a wrong password log the same warning, so the log does not tell them
        // apart.
        if(!IsAuthenticated)
            _logger.Warning("ValidateUser: Authentication failed. Wrong user name or password.");

        return IsAuthenticated;
    }
}
