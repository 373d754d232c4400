namespace iDeal.Api.Common.DTO
{
    /// <summary>  
    /// Used for AccessToken and RefreshToken
    /// </summary>  
    public record TokenDto(string AccessToken, string RefreshToken);

}
