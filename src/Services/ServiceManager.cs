/*
 * Exposes services behind one entry point, building UserService lazily on first access with the
 * shared logger and configuration.
 */
using iDeal.Api.Services.Contracts;
using Microsoft.Extensions.Configuration;
using Serilog;

namespace iDeal.Api.Services;

public class ServiceManager : IServiceManager
{
    private readonly Lazy<IUserService> _userService;

    public ServiceManager(ILogger logger, IConfiguration configuration)
    {
        _userService = new Lazy<IUserService>(() => new UserService(logger, configuration));
    }

    public IUserService UserService => _userService.Value;
}
