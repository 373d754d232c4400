namespace iDeal.Api.Data.Entity
{
    public class Dept
    {
        public int DeptId { get; set; }
        public string Name { get; set; } = string.Empty;
        public string Status { get; set; } = string.Empty;
        public string? EmailId { get; set; }
        public string Forms { get; set; } = string.Empty;
        public string NXForms { get; set; } = string.Empty;
    }
}
