using System.Text;
using iDeal.Api.Common.Exceptions;
using iDeal.Api.Common.Utils;
using iDeal.Api.Data.Access;
using iDeal.Api.Data.Entity;
using iDeal.Api.Services.Contracts;
using Microsoft.Extensions.Configuration;
using Serilog;

namespace iDeal.Api.Services;

/// <summary>
/// Users are stored with plain field values. A user whose Status is "2" counts as deleted.
/// </summary>
public class UserService : IUserService
{
    private readonly ILogger _logger;
    private readonly IConfiguration _configuration;
    private readonly DataContext<User> _userContext;

    public UserService(ILogger logger, IConfiguration configuration)
    {
        _logger = logger.ForContext<UserService>();
        _configuration = configuration;
        _userContext = new DataContext<User>(logger, configuration);
    }

    public async Task<IEnumerable<User>> GetAllUsers()
    {
        List<User> users = await _userContext.GetAllAsync();
        return users.Where(user => user.Status != "2").ToList();
    }

    public async Task<User?> GetById(int id)
    {
        return await _userContext.GetByIdAsync(id, "UserId");
    }

    public async Task<User?> FindByLoginId(string loginId)
    {
        List<User> users = await _userContext.GetByAttributeAsync("LoginId", loginId);
        List<User> activeUsers = users.Where(user => user.Status != "2").ToList();
        if (activeUsers.Count > 1)
        {
            _logger.Error("More than one user has LoginId {LoginId}", loginId);
            throw new MultipleReturnsException("EXCP_MULTIPLE_USER_SAME_LOGINID");
        }
        return activeUsers.FirstOrDefault();
    }

    public async Task<bool> UpdateLastLoginAsync(string loginId)
    {
        User? user = await FindByLoginId(loginId);
        if (user == null)
        {
            return false;
        }
        user.LastLoginDT = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss");
        return await UpdateUser(user);
    }

    /// <summary>
    /// The caller has already decrypted the user's fields.
    /// </summary>
    public async Task<bool> AddEncryptedUser(User user)
    {
        return await _userContext.AppendAsync(user);
    }

    /// <summary>
    /// The caller has already decrypted the user's fields.
    /// </summary>
    public async Task<bool> UpdateEncryptedUser(User user)
    {
        return await _userContext.UpdateAsync(user, "UserId");
    }

    public async Task<bool> UpdateUser(User user)
    {
        return await _userContext.UpdateAsync(user, "UserId");
    }

    /// <summary>
    /// Turns each non-empty field from the hybrid AESTEXT::RSAKEY form into plain text.
    /// </summary>
    public User DecryptUserData(User user)
    {
        return ConvertFields(user, value => MixEncryptDecrypt.DecryptMixedEncryption(value, _configuration, _logger));
    }

    /// <summary>
    /// Recovers the client's passphrase from the mix key and AES-encrypts the fields with it.
    /// </summary>
    public User EncryptUserData(User user, string mixKey)
    {
        if (user == null)
        {
            throw new UserNotFoundException("EXCP_USER_NOT_FOUND");
        }
        byte[] key = new RsaEncryption(_logger, _configuration).Decrypt(Convert.FromBase64String(mixKey));
        string aesKey = Encoding.UTF8.GetString(key);
        return ConvertFields(user, value => AesEncryption.Encrypt(value, aesKey));
    }

    public User EncryptAes(User user)
    {
        return ConvertFields(user, AesEncryption.Encrypt);
    }

    public User DecryptAes(User user)
    {
        return ConvertFields(user, AesEncryption.Decrypt);
    }

    private static User ConvertFields(User user, Func<string, string> convert)
    {
        string? Apply(string? value) => string.IsNullOrEmpty(value) ? value : convert(value);
        user.Name = Apply(user.Name);
        user.MobileNumber = Apply(user.MobileNumber);
        user.EmailId = Apply(user.EmailId);
        user.LoginId = Apply(user.LoginId);
        user.Password = Apply(user.Password);
        return user;
    }
}
