/*
 * Registers Mapster mappings between the data entities and their DTOs. TwoWays makes each pair map
 * in both directions, so the order of the type arguments in a line doesn't limit which way it
 * maps.
 */
using iDeal.Api.Common.DTO;
using iDeal.Api.Data.Entity;
using Mapster;

namespace iDeal.Api.Models
{
    public class MappingProfileModel : IRegister
    {
        public void Register(TypeAdapterConfig config)
        {
            config.NewConfig<RoleDto, Role>().TwoWays();
            config.NewConfig<RoleAccessDto, RoleAccess>().TwoWays();
            config.NewConfig<DepartmentDto, Dept>().TwoWays();
            config.NewConfig<User, UserDto>().TwoWays();
            config.NewConfig<User, ForgotPasswordDto>().TwoWays();
            config.NewConfig<User, UpdatePasswordDto>().TwoWays();
            config.NewConfig<User, UpdatePassNewDto>().TwoWays();
            config.NewConfig<Question, QuestionDto>().TwoWays();
            config.NewConfig<ResetPassReq, ResetRequestDto>().TwoWays();
            config.NewConfig<AuditLog, AuditLogDto>().TwoWays();
        }
    }
}
