/*
 * Declares two validation-rule shapes. ValidateMaster names a Menu and ControlName and has an
 * Active flag; ValidateMaster_back names a Method and FieldName and has a Status flag. Both carry
 * a type code, a length and error fields.
 */
namespace iDeal.Api.Data.Entity
{
    public class ValidateMaster
    {
        /// <summary>
        /// Menu defaults to empty, so unlike the nullable text fields it is never null after
        /// construction.
        /// </summary>
        public string Menu { get; set; } = string.Empty;
        public string? ControlName { get; set; }
        public int ValidateType { get; set; }
        public int Length { get; set; }
        public string? ErrorId { get; set; }
        public string? ErrorMsg { get; set; }
        public bool Active { get; set; }
    }
    public class ValidateMaster_back
    {
        public string Method { get; set; } = string.Empty;
        public string? FieldName { get; set; }
        public int ValidateType { get; set; }
        public int Length { get; set; }
        public string? ErrorId { get; set; }
        public string? ErrorMsg { get; set; }
        public bool Status { get; set; }
    }
}
