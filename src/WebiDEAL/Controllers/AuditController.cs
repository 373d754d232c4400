using iDeal.Api.Models;
using MapsterMapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Serilog;

namespace WebiDEAL.Controllers
{
    /// <summary>
    /// Reads the audit log that the department and role writes leave.
    /// </summary>
    [ApiController]
    [Route("api/[controller]")]
    [Authorize]
    public class AuditController : ControllerBase
    {
        private readonly IConfiguration _configuration;
        private readonly IMapper _mapper;
        private readonly ILogger _logger;
        public AuditController(ILogger logger, IConfiguration configuration, IMapper mapper)
        {
            _logger = logger.ForContext<AuditController>();
            _configuration = configuration;
            _mapper = mapper;
        }

        [HttpGet("getAll")]
        public async Task<IActionResult> GetAll()
        {
            _logger.Debug("Entering API: GetAll");
            var result = await new AuditModel(_logger).GetAllLogsAsync(_configuration, _mapper);
            _logger.Debug("Exiting API: GetAll");
            return Ok(result);
        }

        [HttpGet("getByModule/{moduleName}")]
        public async Task<IActionResult> GetByModule(string moduleName)
        {
            _logger.Debug("Entering API: GetByModule - Parameters: ModuleName = {ModuleName}", moduleName);
            var result = await new AuditModel(_logger).GetLogByModule(moduleName, _configuration, _mapper);
            _logger.Debug("Exiting API: GetByModule");
            return Ok(result);
        }
    }
}
