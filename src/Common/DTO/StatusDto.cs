/*
 * Reports a process's outcome: its id, a success flag, a message and a numeric processing status.
 */
namespace iDeal.Api.Common.DTO
{
    public class StatusDto
    {
        public int ProcessId { get; set; } 
        public bool Status { get; set; }  
        public string message { get; set; } = string.Empty;
        public int ProcessingStatus { get; set; }

    }
}
