/*
 * Exposes authorized department read, insert and update endpoints under api/Department. Each
 * action builds a new DepartmentModel with this controller's logger and passes it the
 * configuration and mapper. Writes also pass the caller's login id, the controller name and the
 * resolved language. Inserts and updates map the incoming DepartmentDto to the Dept entity before
 * the call.
 */
using RalvaZa.Resources.en;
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
    [ApiController]
    [Route("api/[controller]")]
    [Authorize]
    public class DepartmentController : ControllerBase
    {
        private readonly IConfiguration _configuration;
        private readonly IMapper _mapper;
        private readonly ILogger _logger;
        public DepartmentController(ILogger logger, IConfiguration configuration, IMapper mapper)
        {
            _logger = logger.ForContext<DepartmentController>();
            _configuration = configuration;
            _mapper = mapper;
        }

        /// <summary>
        /// The request header comes first, then the "DefaultLanguage" claim, then "en-US". This is
        /// the same order GlobalExceptionHandler uses.
        /// </summary>
        private string Language => Request.Headers["language"].FirstOrDefault() ?? User.FindFirst("DefaultLanguage")?.Value ?? "en-US";

        /// <summary>
        /// Reads the ClaimTypes.Name claim from the current user through ClaimsModel.
        /// </summary>
        private string LoginId => new ClaimsModel().GetClaimValue(HttpContext.User, ClaimTypes.Name);

        [HttpGet("getAll")]
        public async Task<IActionResult> GetAll()
        {
            _logger.Debug("Entering API: GetAll");
            _logger.Debug("Retrieved ");
            // A new DepartmentModel is created per request, so no model state is shared between
            // calls.
            var result = await new DepartmentModel(_logger).GetAllDeptAsync(_configuration, _mapper);
            _logger.Debug("Exiting API: GetAll - Departments: {@Departments}", result);
            return Ok(result);

        }

        [HttpGet("getById/{id}")]
        public async Task<IActionResult> GetById(int id)
        {
            _logger.Debug("Entering API: GetById - Parameters: Id = {Id}", id);
            _logger.Debug("Retrieved ");
            var result = await new DepartmentModel(_logger).GetDeptAsync(id, _configuration, _mapper);
            _logger.Debug("Exiting API: getById - Department: {@Department}", result);
            return Ok(result);
        }

        [HttpPost("insert")]
        public async Task<IActionResult> Insert([FromBody] DepartmentDto departmentDto)
        {
            _logger.Debug("Entering API: Insert - Parameters: Department = {@Department}", departmentDto);
            // The controller name passed here is "Department", taken from the action descriptor
            // and not hard-coded.
            var result = await new DepartmentModel(_logger).InsertDeptAsync(_configuration, LoginId, ControllerContext.ActionDescriptor.ControllerName, Language, _mapper.Map<Dept>(departmentDto));
            _logger.Debug("Exiting API: Insert - Result: {@Result}", result);
            // The HTTP status comes from the result itself, so a failed insert keeps its own code
            // instead of 200.
            return StatusCode(result.StatusCode, result);
        }

        [HttpPut("update")]
        public async Task<IActionResult> Update([FromBody] DepartmentDto departmentDto)
        {
            _logger.Debug("Entering API: Update - Parameters: Department = {@Department}", departmentDto);
            var result = await new DepartmentModel(_logger).UpdateDeptAsync(_configuration, LoginId, ControllerContext.ActionDescriptor.ControllerName, Language, _mapper.Map<Dept>(departmentDto));
            _logger.Debug("Exiting API: Update - Result: {@Result}", result);
            // As with Insert, the response status mirrors result.StatusCode.
            return StatusCode(result.StatusCode, result);
        }
    }
}
