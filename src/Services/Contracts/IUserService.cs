/*
 * Declares user retrieval by id or login id, storage of new and changed users, last-login updates,
 * and paired encrypt and decrypt methods for User records.
 */
using iDeal.Api.Data.Entity;

namespace iDeal.Api.Services.Contracts
{
    public interface IUserService
    {
        Task<IEnumerable<User>> GetAllUsers();
        Task<User?> GetById(int id);

        Task<User?> FindByLoginId(string loginId);
        Task<bool> UpdateLastLoginAsync(string loginId);
        Task<bool> AddEncryptedUser(User user);
        Task<bool> UpdateEncryptedUser(User user);
        Task<bool> UpdateUser(User user);
        User DecryptUserData(User user);
        User EncryptUserData(User user, string mixKey);
        User EncryptAes(User user);
        User DecryptAes(User user);
    }
}
