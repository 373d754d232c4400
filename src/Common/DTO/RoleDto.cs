/*
 * Holds a role's id, name and status; both strings default to empty.
 */
namespace iDeal.Api.Common.DTO
{
    public class RoleDto
    {
        public int RoleId { get; set; }
        public string Name { get; set; } = string.Empty;
        public string Status { get; set; } = string.Empty ;
        

    }
}
