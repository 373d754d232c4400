/*
 * Exposes the user service through one grouped access point.
 */
namespace iDeal.Api.Services.Contracts;

public interface IServiceManager
{
    IUserService UserService { get; }
}
