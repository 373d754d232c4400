/*
 * Reads and writes departments, and records an audit entry after each successful write. Reads
 * leave out departments whose Status is "2". Insert and update run under one static lock, check
 * the name with IsDeptAlreadyExistsAsync, write through DataContext<Dept>, and then build an
 * AuditLog with the next free id for AuditModel.InsertAudit. Results return as OperationResult:
 * 409 for a taken name, 400 for an unknown id on update, 500 for a failed write, and success once
 * the department is written, even if the audit fails.
 */
using iDeal.Api.Common;
using iDeal.Api.Common.DTO;
using iDeal.Api.Common.Exceptions;
using iDeal.Api.Common.Utils;
using iDeal.Api.Data.Access;
using iDeal.Api.Data.Entity;
using MapsterMapper;
using Microsoft.Extensions.Configuration;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace iDeal.Api.Models;

public class DepartmentModel
{
    private readonly ILogger _logger;
    // Department writes run one at a time: each reads the highest department and audit ids
    // before it appends the next, and checks the name before it is taken.
    private static readonly SemaphoreSlim _writeLock = new(1, 1);

    public DepartmentModel(ILogger logger)
    {
        _logger = logger.ForContext<DepartmentModel>();
    }

    /// <summary>
    /// Retrieves all dept from database
    /// </summary>
    /// <param name="configuration">IoC Configuration</param>
    /// <returns>List of dept</returns>
    public async Task<IEnumerable<DepartmentDto>> GetAllDeptAsync(IConfiguration configuration, IMapper mapper)
    {
        _logger.Debug("Inside GetAllDeptAsync method: ");
        
        var context = new DataContext<Dept>(_logger, configuration);
        IEnumerable<DepartmentDto>? deptDtos;
        List<Dept> departments = await context.GetAllAsync();
        // Status is compared as text, so only the exact string "2" is left out. Any other value,
        // including null, stays in the list.
        List<Dept> activeDepartments=departments.Where(dept => dept.Status != "2").ToList();

        deptDtos = mapper.Map<IEnumerable<DepartmentDto>>(activeDepartments);

        _logger.Debug("Exiting GetAllDeptAsync: returning {DepartmentCount} departments", deptDtos.Count());
        
        return deptDtos;
    }

    /// <summary>
    /// Retrieves a department based on the id
    /// </summary>
    /// <param name="id">Department ID</param>
    /// <param name="configuration">IoC Configuration</param>
    /// <returns>Department</returns>
    /// <exception cref="DepNotFoundException"></exception>
    public async Task<DepartmentDto> GetDeptAsync(int id, IConfiguration configuration, IMapper mapper)
    {
        _logger.Debug("Inside GetDeptAsync by ID: id={Id}", id);
        
        var deptContext = new DataContext<Dept>(_logger, configuration);
        // Looks up by the DeptId column. A department with Status "2" is reported as not found,
        // the same as a missing one.
        var returnValue = await deptContext.GetByIdAsync(id, "DeptId");
        if (returnValue == null || returnValue.Status == "2")
        {
            _logger.Error("Department for id {Id} not found", id);
            // The exception carries a resource key rather than translated text.
            throw new DepNotFoundException("EXCEP_DEP_NOT_FOUND");
        }

        DepartmentDto result = mapper.Map<DepartmentDto>(returnValue);
        _logger.Debug("Exiting GetDeptAsync by ID: returning department={Department}", result);
        return result;
    }

    /// <summary>
    /// Returns true when some department with this name has an id other than deptId, so a
    /// department keeping its own name is not a clash. For example, if id 4 is named Sales,
    /// checking Sales with deptId 4 gives false, while an insert with deptId -1 gives true.
    /// Departments with Status "2" are included in the match, so their names stay taken.
    /// </summary>
    public async Task<bool> IsDeptAlreadyExistsAsync(IConfiguration configuration, string departmentName, int deptId)
    {
        _logger.Debug("Inside IsDeptAlreadyExistsAsync:  departmentName={DepartmentName}, deptId={DeptId}", departmentName, deptId);
        
        var departmentContext = new DataContext<Dept>(_logger, configuration);
        var department = await departmentContext.GetByAttributeAsync("Name", departmentName);
        bool departmentExists = department.Exists(dept => dept.DeptId != deptId);

        _logger.Debug("Exiting IsDeptAlreadyExistsAsync: departmentExists={DepartmentExists}", departmentExists);

        return departmentExists;
    }

    public async Task<OperationResult> InsertDeptAsync(IConfiguration configuration, string loginId, string controllerName, string culture, Dept deptEntity)
    {
        _logger.Debug("Inside InsertDeptAsync:  loginId={LoginId}, controllerName={ControllerName}, culture={Culture}",
                       loginId, controllerName, culture);
        // As a static SemaphoreSlim, the lock is shared by every DepartmentModel in this process,
        // so an insert and an update never overlap here. The using scope keeps writeLock until the
        // method returns, on every path.
        using var writeLock = await _writeLock.LockAsync();
        
        var resourceHelper = new ResourceModel(culture);
        var departmentContext = new DataContext<Dept>(_logger, configuration);

        // Passing -1 makes any department with this name count as a clash, because this code only
        // assigns positive ids.
        bool departmentExists = await IsDeptAlreadyExistsAsync(configuration, deptEntity.Name, -1);
       
        _logger.Debug("Department exists check: DeptExists={DeptExists} for DepartmentName={DepartmentName}",
                      departmentExists, deptEntity.Name);
        
        if (departmentExists)
        {
            _logger.Warning("Department name already exists: {DepartmentName}", deptEntity.Name);
           return OperationResult.Failed(409, "InsertDept", resourceHelper.GetResourceMessage("DEPT_NAME_EXISTS"));
        }
        
        List<Dept> departments = await departmentContext.GetAllAsync();
        // The new id is one above the highest stored id, and Status "2" rows are included. For ids
        // 1, 3 and 7 the new id is 8, and an empty table gives 1. Gaps are never refilled.
        int maxDeptId = departments.Any() ? departments.Max(dep => dep.DeptId) : 0;
        int deptId = maxDeptId + 1;
        deptEntity.DeptId = deptId;
        
         bool isInserted = await departmentContext.AppendAsync(deptEntity);
        _logger.Debug("Insert operation result: IsInserted={IsInserted}", isInserted);
        
        if (isInserted)
        {
            _logger.Information("Department inserted successfully: {DepartmentId}", deptEntity.DeptId);

            var auditLogContext = new DataContext<AuditLog>(_logger, configuration);

            var lastauditlogs = await auditLogContext.GetAllAsync();
            // Audit ids follow the same rule over all stored audit records: if the highest is 41,
            // the new one is 42.
            int maxAuditId = lastauditlogs.Any() ? lastauditlogs.Max(log => log.Id) : 0;
            int AuditId = maxAuditId + 1;

            // Pipes in Forms and NXForms become commas only after the append, so the stored
            // department keeps its pipes. The caller's deptEntity object does change.
            deptEntity.Forms=deptEntity.Forms.Replace("|",",");
            deptEntity.NXForms=deptEntity.NXForms.Replace("|",",");

            string details = ActionDetail.InsertObject(deptEntity);
            var auditLog = new AuditLog
            {
                Id = AuditId,
                ModuleName = controllerName,
                DTC = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"),
                ActionType = "Insert",
                ActionBy = loginId,
                Comment = resourceHelper.GetResourceMessage("DEPT_INSERTED"),
                ActionDetails = details
            };

            bool auditLogged = await new AuditModel(_logger).InsertAudit(configuration, auditLog);

            // The department is already stored at this point, so a failed audit only logs an error
            // and the method still reports success.
            if (auditLogged)
            {
                _logger.Information("AuditLog inserted Successfully");
                return OperationResult.Successful();
            }
            else
            {
                _logger.Error("Failed to update AuditLog");
                return OperationResult.Successful();
            }
        }
        else
        {
            _logger.Error("Failed to insert department: {DepartmentName}", deptEntity.Name);
            return OperationResult.Failed(500, "InsertDept", resourceHelper.GetResourceMessage("DEPT_CREATION_ERROR"));
        }
    }

    public async Task<OperationResult> UpdateDeptAsync(IConfiguration configuration, string loginId, string controllerName, string language, Dept deptEntity)
    {
        _logger.Debug("Inside UpdateDeptAsync: LoginId={LoginId}, ControllerName={ControllerName}, Language={Language}",
                       loginId, controllerName, language);
        using var writeLock = await _writeLock.LockAsync();
        
        var resourceHelper = new ResourceModel(language);
        var departmentContext = new DataContext<Dept>(_logger, configuration);

        // Retrieve the existing department based on the provided id
        Dept department = await departmentContext.GetByIdAsync(deptEntity.DeptId, "DeptId");

        // Unlike GetDeptAsync, this lookup does not reject Status "2", so such a department can
        // still be updated. The stored copy is kept for the audit comparison.
        if (department == null)
        {
            _logger.Warning("Department not found for update: {DepartmentId}", deptEntity.DeptId);
            return OperationResult.Failed(400, "UpdateDept", resourceHelper.GetResourceMessage("DEPT_NOT_FOUND"));
        }
        _logger.Debug("Retrieved existing department for update: ExistingDeptEntity={DeptEntity}", department);
        
        // Passing the department's own id lets it keep its current name. Another department's use
        // of the name gives 409.
        bool departmentExists = await IsDeptAlreadyExistsAsync(configuration, deptEntity.Name, deptEntity.DeptId);

        if (departmentExists)
        {
            _logger.Warning("Failed to update department: Department name already exists. DepartmentName={DepartmentName}", deptEntity.Name);
            return OperationResult.Failed(409, "UpdateDept", resourceHelper.GetResourceMessage("DEPT_NAME_EXISTS"));
        }

        bool isUpdated = await departmentContext.UpdateAsync(deptEntity, "DeptId");

        if (isUpdated)
        {
            _logger.Information("Department updated successfully: DepartmentId={DepartmentId}, DepartmentName={DepartmentName}",
                                 deptEntity.DeptId, deptEntity.Name);

            var auditLogContext = new DataContext<AuditLog>(_logger, configuration);

            var lastauditlogs = await auditLogContext.GetAllAsync();
            int maxAuditId = lastauditlogs.Any() ? lastauditlogs.Max(log => log.Id) : 0;
            int AuditId = maxAuditId + 1;
            
            // Both the old and new copies get commas in place of pipes, so CompareObjects sees the
            // lists in the same form. This happens after UpdateAsync, so the stored row keeps its
            // pipes.
            deptEntity.Forms=deptEntity.Forms.Replace("|",",");
            deptEntity.NXForms=deptEntity.NXForms.Replace("|",",");
            department.Forms=department.Forms.Replace("|",",");
            department.NXForms=department.NXForms.Replace("|",",");

            string details = ActionDetail.CompareObjects(department,deptEntity);
            var auditLog = new AuditLog
            {
                Id = AuditId,                
                ModuleName = controllerName,
                DTC = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"),
                ActionType = "Update",
                ActionBy = loginId,
                Comment = resourceHelper.GetResourceMessage("DEPT_UPDATED"),
                ActionDetails = details
            };

            bool auditLogged = await new AuditModel(_logger).InsertAudit(configuration, auditLog);

            // As with insert, an audit failure after a successful update still returns success.
            if (auditLogged)
            {
                _logger.Information("AuditLog inserted Successfully");
                return OperationResult.Successful();
            }
            else
            {
                _logger.Error("Failed to update AuditLog");
                return OperationResult.Successful();
            }
        }
        else
        {
            _logger.Error("Failed to update department: DepartmentId={DepartmentId}, DepartmentName={DepartmentName}",
                          deptEntity.DeptId, deptEntity.Name);
            return OperationResult.Failed(500, "UpdateDept", resourceHelper.GetResourceMessage("DEPT_UPDATE_ERROR"));
        }
    }
}
