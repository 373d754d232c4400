/*
 * Declares a single asynchronous check of user authentication credentials.
 */
using iDeal.Api.Common.DTO;

namespace iDeal.Api.Services.Contracts;

public interface IUserValidation
{
    Task<bool> ValidateUser(UserAuthenticationDto userAuthDto);
}
