using iDeal.Api.Common;
using iDeal.Api.Common.DTO;
using iDeal.Api.Common.Utils;
using iDeal.Api.Models;
using iDeal.Api.Services.Contracts;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Serilog;

namespace WebiDEAL.Controllers
{
    /// <summary>
    /// Signs users in and refreshes their tokens. Both actions are open to anonymous callers.
    /// </summary>
    [ApiController]
    [Route("api/[controller]")]
    [Authorize]
    public class AuthenticationController : ControllerBase
    {
        private readonly IConfiguration _configuration;
        private readonly ILogger _logger;
        private readonly IServiceManager _serviceManager;
        private readonly IAuthenticationService _authenticationService;
        public AuthenticationController(ILogger logger, IConfiguration configuration, IServiceManager serviceManager, IAuthenticationService authenticationService)
        {
            _logger = logger.ForContext<AuthenticationController>();
            _configuration = configuration;
            _serviceManager = serviceManager;
            _authenticationService = authenticationService;
        }

        private string Language => Request.Headers["language"].FirstOrDefault() ?? User.FindFirst("DefaultLanguage")?.Value ?? "en-US";

        [HttpPost("login")]
        [AllowAnonymous]
        public async Task<IActionResult> Login([FromBody] UserAuthenticationDto user)
        {
            _logger.Debug("Entering API: Login - Parameters: LoginId = {LoginId}", user.LoginId);
            if (!await _authenticationService.ValidateUser(user))
            {
                var message = new ResourceModel(Language).GetResourceMessage("LOGIN_INVALID_CREDENTIALS");
                return StatusCode(401, OperationResult.Failed(401, "Login", message ?? string.Empty));
            }

            await new UserActivityModel(_logger, _configuration).UserLoginLog(user);
            var token = await _authenticationService.CreateToken(true, Language);
            await _serviceManager.UserService.UpdateLastLoginAsync(user.LoginId ?? string.Empty);
            _logger.Debug("Exiting API: Login - LoginId = {LoginId}", user.LoginId);
            return Ok(token);
        }

        [HttpPost("refresh")]
        [AllowAnonymous]
        public async Task<IActionResult> Refresh([FromBody] TokenDto tokenDto)
        {
            _logger.Debug("Entering API: Refresh");
            var token = await _authenticationService.RefreshToken(tokenDto);
            _logger.Debug("Exiting API: Refresh");
            return Ok(token);
        }
    }
}
