namespace iDeal.Api.Common.DTO
{
    /// <summary>  
    /// Credentials sent to sign in
    /// </summary>  
    public record UserAuthenticationDto
    {
        public string? LoginId { get; set; }
        public string? Password { get; set; }
    }
}
