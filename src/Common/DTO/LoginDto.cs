namespace iDeal.Api.Common.DTO
{
    /// <summary>  
    /// User Login data model
    /// </summary>  
    public record LoginDto
    {
        /// <summary>
        /// This is a record type, so two instances with the same four values compare equal.
        /// </summary>
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string LoginId { get; set; }
        public string Password { get; set; }

    }
}
