/*
 * Records a reset request as a numeric id, a login id and the request time kept as text.
 */
namespace iDeal.Api.Common.DTO
{
    public class ResetRequestDto
    {
        public int Id { get; set; }
        public string LoginId { get; set; } = string.Empty;
        public string RequestTime { get; set; } 
        
    }
}
