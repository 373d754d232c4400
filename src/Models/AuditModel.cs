/*
 * Reads and writes audit log records. Each method builds a fresh DataContext<AuditLog> from the
 * passed configuration. The two readers map entities to AuditLogDto through the passed Mapster
 * mapper. InsertAudit appends a record whose Id the caller has already set; DepartmentModel sets
 * it to the highest existing Id plus one.
 */
using iDeal.Api.Common.DTO;
using iDeal.Api.Data.Access;
using iDeal.Api.Data.Entity;
using MapsterMapper;
using Microsoft.Extensions.Configuration;
using Serilog;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace iDeal.Api.Models;

public class AuditModel
{
    private readonly ILogger _logger;

    public AuditModel(ILogger logger)
    {
        _logger = logger.ForContext<AuditModel>();
    }

    public async Task<IEnumerable<AuditLogDto>> GetAllLogsAsync(IConfiguration configuration, IMapper mapper)
    {
        _logger.Debug("Inside GetAllLogsAsync method: ");
        
        var context = new DataContext<AuditLog>(_logger, configuration);
        IEnumerable<AuditLogDto>? auditLogDtos;
        List<AuditLog> auditLogs = await context.GetAllAsync();

        auditLogDtos = mapper.Map<IEnumerable<AuditLogDto>>(auditLogs);

        _logger.Debug("Exiting GetAllLogsAsync: returning {Count} AuditLogs", auditLogDtos.Count());

        return auditLogDtos;
    }

    public async Task<IEnumerable<AuditLogDto>> GetLogByModule(string moduleName, IConfiguration configuration, IMapper mapper)
    {
        _logger.Debug("Inside GetLogByModule moduleName={ModuleName},", moduleName);
        
        var context = new DataContext<AuditLog>(_logger, configuration);
        IEnumerable<AuditLogDto>? auditLogDtos;
        // Filters on the ModuleName attribute. DepartmentModel writes its controller name into
        // that field, so passing that name returns its entries.
        List<AuditLog> auditLogs = await context.GetByAttributeAsync("ModuleName", moduleName);

        auditLogDtos = mapper.Map<IEnumerable<AuditLogDto>>(auditLogs);

        _logger.Debug("Exiting GetAllLogsAsync: returning {Count} AuditLogs", auditLogDtos.Count());

        return auditLogDtos;
    }

    public async Task<bool> InsertAudit(IConfiguration configuration, AuditLog auditLog)
    {
        _logger.Debug("Inside InsertAudit method AuditLog: {@AuditLog}", auditLog);
        
        var context = new DataContext<AuditLog>(_logger, configuration);

        _logger.Debug("Attempting to insert AuditLog for T AuditLog: {@AuditLog}", auditLog);
        
        // The result is the append's own success flag. It is only logged here and passed back, and
        // nothing is retried.
        bool response = await context.AppendAsync(auditLog);
        
        if (response)
        {
            _logger.Information("Successfully inserted AuditLog .");
        }
        else
        {
            _logger.Warning("Failed to insert AuditLog .");
        }

        return response;
    }
}
