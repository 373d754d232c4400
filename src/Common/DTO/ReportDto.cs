/*
 * Holds a return id, an audit type number and a report date kept as text.
 */
namespace iDeal.Api.Common.DTO
{
    public class ReportDto
    {
        public int ReturnId { get; set; }
        public int AuditType { get; set; }
        public string RptDate { get; set; } = string.Empty;

    }
}
