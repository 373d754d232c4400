/*
 * Declares credential validation plus creation and refresh of tokens returned as TokenDto.
 */
using iDeal.Api.Common.DTO;

namespace iDeal.Api.Services.Contracts;

public interface IAuthenticationService
{
    Task<bool> ValidateUser(UserAuthenticationDto userAuthDto);
    Task<TokenDto> CreateToken(bool populateExp, string? language);
    Task<TokenDto> RefreshToken(TokenDto tokenDto);
}
