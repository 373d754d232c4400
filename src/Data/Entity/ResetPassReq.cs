namespace iDeal.Api.Data.Entity
{
    public class ResetPassReq
    {
        public int Id { get; set; }
        public string LoginId { get; set; } = string.Empty;
        public string? RequestTime { get; set; }
        public string? ApproveTime { get; set; }
        public string? ApprovedBy { get; set; }
        public bool IsApproved { get; set; }
    }
}
