using iDeal.Api.Common.DTO;
using iDeal.Api.Data.Entity;
using iDeal.Api.Models;
using MapsterMapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Serilog;
using System.Security.Claims;

namespace WebiDEAL.Controllers
{
    /// <summary>
    /// Roles; a delete is a soft delete done by the model.
    /// </summary>
    [ApiController]
    [Route("api/[controller]")]
    [Authorize]
    public class RoleController : ControllerBase
    {
        private readonly IConfiguration _configuration;
        private readonly IMapper _mapper;
        private readonly ILogger _logger;
        public RoleController(ILogger logger, IConfiguration configuration, IMapper mapper)
        {
            _logger = logger.ForContext<RoleController>();
            _configuration = configuration;
            _mapper = mapper;
        }

        private string Language => Request.Headers["language"].FirstOrDefault() ?? User.FindFirst("DefaultLanguage")?.Value ?? "en-US";

        private string LoginId => new ClaimsModel().GetClaimValue(HttpContext.User, ClaimTypes.Name);

        [HttpGet("getAll")]
        public async Task<IActionResult> GetAll()
        {
            _logger.Debug("Entering API: GetAll");
            var result = await new RoleModel(_logger).GetAllRolesAsync(_configuration, _mapper);
            _logger.Debug("Exiting API: GetAll - Roles: {@Roles}", result);
            return Ok(result);
        }

        [HttpGet("getById/{id}")]
        public async Task<IActionResult> GetById(int id)
        {
            _logger.Debug("Entering API: GetById - Parameters: Id = {Id}", id);
            var result = await new RoleModel(_logger).GetRoleAsync(id, _configuration, _mapper);
            _logger.Debug("Exiting API: GetById - Role: {@Role}", result);
            return Ok(result);
        }

        [HttpPost("insert")]
        public async Task<IActionResult> Insert([FromBody] RoleDto roleDto)
        {
            _logger.Debug("Entering API: Insert - Parameters: Role = {@Role}", roleDto);
            var result = await new RoleModel(_logger).InsertRoleAsync(_configuration, LoginId, ControllerContext.ActionDescriptor.ControllerName, Language, _mapper.Map<Role>(roleDto));
            _logger.Debug("Exiting API: Insert - Result: {@Result}", result);
            return StatusCode(result.StatusCode, result);
        }

        [HttpPut("update")]
        public async Task<IActionResult> Update([FromBody] RoleDto roleDto)
        {
            _logger.Debug("Entering API: Update - Parameters: Role = {@Role}", roleDto);
            var result = await new RoleModel(_logger).UpdateRoleAsync(_configuration, LoginId, ControllerContext.ActionDescriptor.ControllerName, Language, _mapper.Map<Role>(roleDto));
            _logger.Debug("Exiting API: Update - Result: {@Result}", result);
            return StatusCode(result.StatusCode, result);
        }

        [HttpDelete("delete/{id}")]
        public async Task<IActionResult> Delete(int id)
        {
            _logger.Debug("Entering API: Delete - Parameters: Id = {Id}", id);
            var result = await new RoleModel(_logger).DeleteRoleAsync(_configuration, id, LoginId, ControllerContext.ActionDescriptor.ControllerName, Language);
            _logger.Debug("Exiting API: Delete - Result: {@Result}", result);
            return StatusCode(result.StatusCode, result);
        }
    }
}
