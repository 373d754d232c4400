/*
 * Reads and changes roles. Each call opens its own DataContext<Role> from the configuration passed
 * in. A role whose Status is "2" counts as deleted: reads skip it, lookups treat it as missing,
 * and delete sets it instead of removing the row. Each successful write then appends an AuditLog
 * row through AuditModel, with messages in the caller's language from ResourceModel. New role ids
 * and audit ids are both the highest stored id plus one, taken from a full read just before the
 * write.
 */
using iDeal.Api.Common;
using iDeal.Api.Common.DTO;
using iDeal.Api.Common.Exceptions;
using iDeal.Api.Common.Utils;
using iDeal.Api.Data.Access;
using iDeal.Api.Data.Entity;
using MapsterMapper;
using Serilog;

namespace iDeal.Api.Models
{
    public class RoleModel
    {
        private readonly ILogger _logger;

        public RoleModel(ILogger logger)
        {
            // ForContext tags every log event from this instance with RoleModel as its source
            // context.
            _logger = logger.ForContext<RoleModel>();
        }

        public async Task<IEnumerable<RoleDto>> GetAllRolesAsync(IConfiguration configuration, IMapper mapper)
        {
            _logger.Debug("Inside GetAllRolesAsync method:");

            var dataContext = new DataContext<Role>(_logger, configuration);
            List<Role> roles = await dataContext.GetAllAsync();
            // Drops soft-deleted roles, the ones DeleteRoleAsync marks with Status "2", so they
            // never reach the caller.
            var filteredRoles = roles.Where(role => role.Status != "2").ToList();
            var roleDto = mapper.Map<IEnumerable<RoleDto>>(filteredRoles);

            _logger.Debug("Exiting GetAllRolesAsync method: Total Roles Retrieved: {RoleCount}", roleDto.Count());
            return roleDto;
        }

        public async Task<RoleDto> GetRoleAsync(int id, IConfiguration configuration, IMapper mapper)
        {
            _logger.Debug("Inside GetRoleAsync method: ParamRoleId: {ParamRoleId}", id);
            var dataContext = new DataContext<Role>(_logger, configuration);
            // "RoleId" names the key column that GetByIdAsync matches the id against.
            var role = await dataContext.GetByIdAsync(id, "RoleId");

            // A soft-deleted role is reported as not found. This method throws, while the update
            // and delete paths return a failed OperationResult instead.
            if (role == null || role.Status == "2" )
            {
                _logger.Error("Role for id {Id} not found", id);
                throw new RoleNotFoundException("EXCP_ROLE_NOT_FOUND");
            }
            var roleDto = mapper.Map<RoleDto>(role);

            _logger.Debug("Exiting GetRoleAsync method: Role Retrieved: {RoleName}", roleDto.Name);
            return roleDto;
        }

        public async Task<bool> IsRoleExistAsync(IConfiguration configuration, string roleName, int roleId)
        {
            _logger.Debug("Inside GetRoleExistAsync method:  RoleName: {RoleName}, RoleId: {RoleId}", roleName, roleId);

            var dataContext = new DataContext<Role>(_logger, configuration);
            // Fetches every stored role with this exact Name, deleted ones included; the next line
            // filters them.
            var dbRole = await dataContext.GetByAttributeAsync("Name", roleName);
            // A match counts only if it is a different role that is not deleted. Renaming role 3
            // to its current name finds only id 3 and gives false. InsertRoleAsync passes -1, so
            // any live match counts.
            bool isExist = dbRole.Exists(role => role.RoleId != roleId && role.Status != "2");

            _logger.Debug("Exiting GetRoleExistAsync method: Role Exists: {Exists}", isExist);
            return isExist;
        }

        public async Task<OperationResult> UpdateRoleAsync(IConfiguration configuration, string loginId, string controllerName, string language, Role roleEntity)
        {
            _logger.Debug("Inside UpdateRoleAsync method:  RoleId: {RoleId}, UserId: {LoginId}, ControllerName: {ControllerName}, Language: {Language}", roleEntity.RoleId, loginId, controllerName, language);
            var roleContext = new DataContext<Role>(_logger, configuration);
            // The stored row is kept as the "before" state that CompareObjects diffs against the
            // incoming entity.
            var role = await roleContext.GetByIdAsync(roleEntity.RoleId, "RoleId");
            // An unrecognised language falls back to the "en" resources. The constructor throws
            // ItemNotFoundException if the resource type is missing.
            ResourceModel resourceHelper = new ResourceModel(language);

            if (role == null || role.Status == "2" )
            {
                _logger.Warning("Role not found for RoleId: {RoleId}", roleEntity.RoleId);
                // A missing or soft-deleted role gives 400 here, while DeleteRoleAsync uses 404
                // for the same case.
                return OperationResult.Failed(400, "UpdateRole", resourceHelper.GetResourceMessage("ROLE_NOT_FOUND"));
            }
            // The duplicate-name check runs only after the role is known to exist, and it excludes
            // the role's own id.
            if (await IsRoleExistAsync(configuration, roleEntity.Name, roleEntity.RoleId))
            {
                _logger.Warning("Role name already exists: {RoleName}", roleEntity.Name);
                return OperationResult.Failed(409, "UpdateRole", resourceHelper.GetResourceMessage("ROLE_NAME_EXISTS"));
            }
            // The caller's entity is written as given under the "RoleId" key; a false return falls
            // through to the 500 failure at the end.
            if (await roleContext.UpdateAsync(roleEntity, "RoleId"))
            {
                _logger.Information("Successfully updated RoleId: {RoleId}", roleEntity.RoleId);

                DataContext <AuditLog> auditContext = new DataContext<AuditLog>(_logger, configuration);
                var auditLogsEntity = await auditContext.GetAllAsync();
                // New audit id is the highest existing Id plus one, or 1 when the log is empty.
                // With logs 1 to 7 stored, the new row gets 8.
                var maxId = auditLogsEntity.Any() ? auditLogsEntity.Max(log => log.Id) : 0;
                int newAuditLogId = maxId + 1;

                // Records the field changes between the stored role and the entity that was just
                // written.
                string actionDetails = ActionDetail.CompareObjects(role, roleEntity);
                var auditLogEntity = new AuditLog
                {
                    Id = newAuditLogId,
                    ModuleName = controllerName,
                    DTC = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"),
                    ActionType = "Update",
                    ActionBy = loginId,
                    ActionDetails = actionDetails,
                    Comment = resourceHelper.GetResourceMessage("ROLE_UPDATED")
                };

                // An audit insert failure is only logged. The result stays Successful because the
                // role change is already saved.
                if (await new AuditModel(_logger).InsertAudit(configuration, auditLogEntity))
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
            _logger.Error("Failed to update RoleId: {RoleId}", roleEntity.RoleId);
            // Reached only when UpdateAsync returns false.
            return OperationResult.Failed(500, "UpdateRole", resourceHelper.GetResourceMessage("ROLE_UPDATE_ERROR"));
        }

        public async Task<OperationResult> InsertRoleAsync(IConfiguration configuration, string loginId, string controllerName, string language, Role roleEntity)
        {
            _logger.Information("Inside InsertRoleAsync method:  RoleName: {RoleName}, UserId: {LoginId}, ControllerName: {ControllerName}, Language: {Language}", roleEntity.Name, loginId, controllerName, language);
            ResourceModel resourceHelper = new ResourceModel(language);
            // -1 is passed as the role id so that no existing role is excluded from the
            // duplicate-name check.
            if (await IsRoleExistAsync(configuration, roleEntity.Name, -1))
            {
                _logger.Warning("Role name already exists: {RoleName}", roleEntity.Name);
                return OperationResult.Failed(409, "InsertRole", resourceHelper.GetResourceMessage("ROLE_NAME_EXISTS"));
            }
            DataContext <Role> roleContext = new DataContext<Role>(_logger, configuration);
            var roleEntities = await roleContext.GetAllAsync();
            // Soft-deleted roles are still in this list, so their ids are counted and never
            // reused. With ids 1, 2 and 5 stored, the new role gets 6; an empty table gives 1.
            var maxRoleId = roleEntities.Any() ? roleEntities.Max(role => role.RoleId) : 0;
            int newRoleId = maxRoleId + 1;
            // The generated id is written into the caller's entity, so the caller sees the
            // assigned RoleId afterwards.
            roleEntity.RoleId = newRoleId;

            if (await roleContext.AppendAsync(roleEntity))
            {
                _logger.Information("Successfully inserted new RoleId: {NewRoleId}", newRoleId);

                DataContext<AuditLog> auditContext = new DataContext<AuditLog>(_logger, configuration);
                var auditLogsEntity = await auditContext.GetAllAsync();
                var maxId = auditLogsEntity.Any() ? auditLogsEntity.Max(log => log.Id) : 0;
                int newAuditLogId = maxId + 1;

                // No earlier state exists for an insert, so the details are built from the new
                // entity alone.
                string actionDetails = ActionDetail.InsertObject(roleEntity);
                var auditLogEntity = new AuditLog
                {
                    Id = newAuditLogId,
                    ModuleName = controllerName,
                    DTC = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"),
                    ActionType = "Insert",
                    ActionBy = loginId,
                    ActionDetails = actionDetails,
                    Comment = resourceHelper.GetResourceMessage("ROLE_INSERTED")
                };

                if (await new AuditModel(_logger).InsertAudit(configuration, auditLogEntity))
                {
                    _logger.Information("AuditLog inserted Successfully");
                    // As in the update path, the insert is reported as successful whether or not
                    // the audit row was written.
                    return OperationResult.Successful();
                }
                else
                {
                    _logger.Error("Failed to update AuditLog");
                    return OperationResult.Successful();
                }
            }
            _logger.Error("Failed to insert role: {RoleName}", roleEntity.Name);
            // Reached only when AppendAsync returns false.
            return OperationResult.Failed(500, "InsertRole", resourceHelper.GetResourceMessage("ROLE_CREATION_ERROR"));
        }

        public async Task<OperationResult> DeleteRoleAsync(IConfiguration configuration, int roleId, string loginId, string controllerName, string language)
        {
            _logger.Debug("Inside DeleteRoleAsync method:  RoleId: {RoleId}, UserId: {LoginId}, ControllerName: {ControllerName}, Language: {Language}", roleId, loginId, controllerName, language);
            ResourceModel resourceHelper = new ResourceModel(language);
            var roleContext = new DataContext<Role>(_logger, configuration);
            var role = await roleContext.GetByIdAsync(roleId, "RoleId");

            // An already deleted role gives 404, so deleting twice fails the second time.
            if (role == null || role.Status == "2")
            {
                _logger.Warning("Role not found for RoleId: {RoleId}", roleId);
                return OperationResult.Failed(404, "DeleteRole", resourceHelper.GetResourceMessage("ROLE_NOT_FOUND"));
            }

            // Deletion is a soft delete: only Status changes to "2" and the row stays. The old
            // value is kept for the audit entry.
            string oldStatus = role.Status;
            role.Status = "2";
            if (await roleContext.UpdateAsync(role, "RoleId"))
            {
                _logger.Information("Successfully deleted RoleId: {RoleId}", roleId);

                DataContext < AuditLog> auditContext = new DataContext<AuditLog>(_logger, configuration);
                var auditLogsEntity = await auditContext.GetAllAsync();
                var maxId = auditLogsEntity.Any() ? auditLogsEntity.Max(log => log.Id) : 0;
                int newAuditLogId = maxId + 1;

                // The audit detail for a delete records a single field change, Status from its old
                // value to "2".
                string actionDetails = new ActionDetail("Status", oldStatus, "2").ToString();
                var auditLogEntity = new AuditLog
                {
                    Id = newAuditLogId,
                    ModuleName = controllerName,
                    DTC = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"),
                    ActionType = "Delete",
                    ActionBy = loginId,
                    ActionDetails = actionDetails,
                    Comment = resourceHelper.GetResourceMessage("ROLE_DELETED")
                };

                if (await new AuditModel(_logger).InsertAudit(configuration, auditLogEntity))
                {
                    _logger.Information("AuditLog inserted Successfully");
                    // Success is returned once the status update is saved, whether or not the
                    // audit row follows.
                    return OperationResult.Successful();
                }
                else
                {
                    _logger.Error("Failed to update AuditLog");
                    return OperationResult.Successful();
                }
            }
            _logger.Error("Failed to delete RoleId: {RoleId}", roleId);
            // Reached only when UpdateAsync returns false; the role's in-memory Status is already
            // "2", but that object is not returned.
            return OperationResult.Failed(500, "DeleteRole", resourceHelper.GetResourceMessage("ROLE_DELETION_ERROR"));
        }
    }
}
