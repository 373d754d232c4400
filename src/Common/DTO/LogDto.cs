/*
 * Describes one log entry: a numeric level, message, timestamp text, source file and position, and
 * extra values; every field except Level is nullable.
 */
namespace iDeal.Api.Common.DTO
{
    public class LogDto
    {
        public int Level { get; set; }
        public string? Message { get; set; }
        public string? Timestamp { get; set; }
        public string? FileName { get; set; }
        public int? LineNumber { get; set; }
        public int? ColumnNumber { get; set; }
        public object[]? Additional { get; set; }
    }
}
