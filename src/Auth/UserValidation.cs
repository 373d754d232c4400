using iDeal.Api.Common.DTO;
using iDeal.Api.Common.Exceptions;
using iDeal.Api.Data.Entity;
using iDeal.Api.Services;
using iDeal.Api.Services.Contracts;
using System;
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
        _userService = new UserService(logger, configuration);
    }

    public async Task<bool> ValidateUser(UserAuthenticationDto userAuthDto)
    {
        User? user = await _userService.FindByLoginId(userAuthDto.LoginId);
        bool IsAuthenticated = user != null && (user.Password?.Equals(userAuthDto.Password) ?? false);
        if(!IsAuthenticated)
            _logger.Warning("ValidateUser: Authentication failed. Wrong user name or password.");

        return IsAuthenticated;
    }
}
