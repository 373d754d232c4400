namespace iDeal.Api.Data.Entity
{
    public class AuditLog
    {
        public int Id { get; set; }
        public string? Comment { get; set; }
        public string ModuleName { get; set; } = string.Empty;
        public string DTC { get; set; } = string.Empty;
        public string ActionBy { get; set; } = string.Empty;
        public string ActionType { get; set; } = string.Empty;
        public string ActionDetails { get; set; } = string.Empty;
    }
}
