namespace iDeal.Api.Common.DTO
{
    public class UserDto
    {
        public int UserId { get; set; }
        public string? Name { get; set; }
        public string? MobileNumber { get; set; }
        public string? EmailId { get; set; }
        public string? LoginId { get; set; }
        public string? Password { get; set; }
        public int RoleId { get; set; }
        public int DepartmentId { get; set; }
        public string? Status { get; set; }
    }
}
