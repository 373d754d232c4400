/*
 * Holds a department's id, name, status, email and two form strings; only Status defaults to
 * empty, and the others start null.
 */
namespace iDeal.Api.Common.DTO
{
    public class DepartmentDto
    {
        public int DeptId { get; set; }
        public string Name { get; set; }
        public string Status { get; set; } = string.Empty;
        public string EmailId { get; set; } 
        public string Forms { get; set; }
        public string NXForms { get; set; }
    }
}
