namespace iDeal.Api.Data.Entity
{
    public class RoleAccess
    {
        public int OptionId { get; set; }
        public int RoleId { get; set; }
        public bool HasNew { get; set; }
        public bool HasEdit { get; set; }
        public bool HasView { get; set; }
        public bool HasApprove { get; set; }
        public string? RoleName { get; set; }
    }
}
