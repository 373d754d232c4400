/*
 * Writes audit records for user logins, additions, edits, status changes and password events, each
 * with a sequential id, a UTC time stamp, who acted, whom it concerned and a details text. Every
 * logging method takes the same path: build the details text, take the static lock shared by all
 * instances, read every stored record to find the highest id, then append one record with that id
 * plus one and return the append result. ActionDetail produces the details text as Field|old|new
 * triples, joining several with "||" when it builds them by reflection over public properties.
 * Password values are masked or left out, so they never reach a record.
 */
using iDeal.Api.Common.DTO;
using iDeal.Api.Data.Access;
using iDeal.Api.Data.Entity;
using iDeal.Api.Services;
using iDeal.Api.Services.Contracts;
using System.Reflection;

namespace iDeal.Api.Common.Utils
{
    /// <summary>
    /// Each of the nine public methods returns the bool from AppendAsync and follows the same lock,
    /// read, number and append sequence.
    /// </summary>
    public class UserActivityModel
    {
        public readonly Microsoft.Extensions.Configuration.IConfiguration _configuration;
        private readonly IDataContext<User> _usercontext;
        /// <summary>
        /// Every record written here goes to this store, and each call reads the whole store to
        /// find the highest id.
        /// </summary>
        private readonly IDataContext<UserActivity> _useractivitycontext;
        private IUserService _userService;
        // Records are written one at a time, as each takes the id after the highest one stored.
        private static readonly SemaphoreSlim _writeLock = new(1, 1);

        /// <summary>
        /// Creates its own UserService and both data contexts from the given logger and
        /// configuration, so each instance has separate context objects but still shares the static
        /// write lock.
        /// </summary>
        public UserActivityModel(Serilog.ILogger logger, Microsoft.Extensions.Configuration.IConfiguration configuration)
        {
            _configuration = configuration;
            _userService = new UserService(logger, configuration);
            _usercontext = new DataContext<User>(logger, _configuration);
            _useractivitycontext = new DataContext<UserActivity>(logger, _configuration);
        }

        /// <summary>
        /// Logs an authentication attempt, with details listing each non-empty, non-password
        /// property of the DTO as Name|null|value. UpdatedBy and UpdatedFor hold the four-letter
        /// text "null", unlike AddResetRequestLog, which stores a real null.
        /// </summary>
        public async Task<bool> UserLoginLog(UserAuthenticationDto user)
        {
            var actionDetailsString = ActionDetail.InsertObject(user);
            // The using declaration holds the lock until the method returns, so reading existing
            // records, choosing the id and appending run as one unit. The details text is built
            // before this line, which keeps the reflection work outside the lock.
            using var writeLock = await _writeLock.LockAsync();
            var existingUserActivities = await _useractivitycontext.GetAllAsync();
            // Example: stored ids 1, 2 and 5 give maxId 5 and a new id of 6, while an empty store
            // gives 0 and the first record gets id 1. Gaps in the ids are not refilled.
            var maxId = existingUserActivities.Any() ? existingUserActivities.Max(a => a.Id) : 0;
            var newUserActivityId = maxId + 1;
            var userActivity = new UserActivity
            {
                Id = newUserActivityId,
                DTC = DateTime.UtcNow,
                UpdatedBy = "null",
                UpdatedFor = "null",
                Details = actionDetailsString,
                Extra1 = null
            };
            return await _useractivitycontext.AppendAsync(userActivity);
        }

        /// <summary>
        /// Records that paramLoginId created userEntity, with details from InsertObject, so only
        /// the new values of non-password properties appear.
        /// </summary>
        public async Task<bool> AddUserLog(User userEntity, string paramLoginId)
        {
            var actionDetailsString = ActionDetail.InsertObject(userEntity);
            using var writeLock = await _writeLock.LockAsync();
            var existingUserActivities = await _useractivitycontext.GetAllAsync();
            var maxId = existingUserActivities.Any() ? existingUserActivities.Max(a => a.Id) : 0;
            var newUserActivityId = maxId + 1;
            var userActivity = new UserActivity
            {
                Id = newUserActivityId,
                DTC = DateTime.UtcNow,
                UpdatedBy = paramLoginId,
                UpdatedFor = userEntity.LoginId,
                Details = actionDetailsString,
                Extra1 = null
            };
            return await _useractivitycontext.AppendAsync(userActivity);
        }

        /// <summary>
        /// Records a status change for user as "Status|&lt;oldStatus&gt;|2"; the new value is
        /// always the fixed text "2", whatever the user object holds.
        /// </summary>
        public async Task<bool> DeleteUserLog(User user, string oldStatus, string Paramloginid)
        {
            var actionDetails = new ActionDetail("Status", oldStatus, "2");
            var actionDetailsString = actionDetails.ToString();
            using var writeLock = await _writeLock.LockAsync();
            var existingUserActivities = await _useractivitycontext.GetAllAsync();
            var maxId = existingUserActivities.Any() ? existingUserActivities.Max(a => a.Id) : 0;
            var newUserActivityId = maxId + 1;
            var userActivity = new UserActivity
            {
                Id = newUserActivityId,
                DTC = DateTime.UtcNow,
                UpdatedBy = Paramloginid,
                UpdatedFor = user.LoginId,
                Details = actionDetailsString,
                Extra1 = null
            };
            return await _useractivitycontext.AppendAsync(userActivity);
        }

        public async Task<bool> UpdateUserLog(User oldUser, User existingUser, string paramLoginId)
        {
            // Only properties whose text differs between oldUser and existingUser are listed; if
            // nothing differs, a record is still appended with an empty details string.
            var actionDetailsString = ActionDetail.CompareObjects(oldUser, existingUser);
            using var writeLock = await _writeLock.LockAsync();
            var existingUserActivities = await _useractivitycontext.GetAllAsync();
            var maxId = existingUserActivities.Any() ? existingUserActivities.Max(a => a.Id) : 0;
            var newUserActivityId = maxId + 1;
            var userActivity = new UserActivity
            {
                Id = newUserActivityId,
                DTC = DateTime.UtcNow,
                UpdatedBy = paramLoginId,
                UpdatedFor = existingUser.LoginId,
                Details = actionDetailsString,
                Extra1 = null
            };
            return await _useractivitycontext.AppendAsync(userActivity);
        }

        /// <summary>
        /// This method and ForgotPasswordLog, UpdatePasswordNewLog and ResetPasswordLog all store
        /// "Password|******|******", so only UpdatedBy and UpdatedFor tell their records apart.
        /// </summary>
        public async Task<bool> UpdatePasswordLog(string decryptedPassword, string decryptedNewPassword, string loginId, User user)
        {

            var actionDetails = new ActionDetail("Password", ActionDetail.HiddenValue, ActionDetail.HiddenValue);
            var actionDetailsString = actionDetails.ToString();
            using var writeLock = await _writeLock.LockAsync();
            var existingUserActivities = await _useractivitycontext.GetAllAsync();
            var maxId = existingUserActivities.Any() ? existingUserActivities.Max(a => a.Id) : 0;
            var newUserActivityId = maxId + 1;
            var userActivity = new UserActivity
            {
                Id = newUserActivityId,
                DTC = DateTime.UtcNow,
                UpdatedBy = loginId,
                UpdatedFor = user.LoginId,
                Details = actionDetailsString,
                Extra1 = null
            };
            return await _useractivitycontext.AppendAsync(userActivity);
        }

        /// <summary>
        /// Same record shape as UpdatePasswordLog; the affected account comes from oldUser.LoginId.
        /// </summary>
        public async Task<bool> ForgotPasswordLog(string decryptedNewPassword, string loginId, User oldUser)
        {

            var actionDetails = new ActionDetail("Password", ActionDetail.HiddenValue, ActionDetail.HiddenValue);
            var actionDetailsString = actionDetails.ToString();
            using var writeLock = await _writeLock.LockAsync();
            var existingUserActivities = await _useractivitycontext.GetAllAsync();
            var maxId = existingUserActivities.Any() ? existingUserActivities.Max(a => a.Id) : 0;
            var newUserActivityId = maxId + 1;
            var userActivity = new UserActivity
            {
                Id = newUserActivityId,
                DTC = DateTime.UtcNow,
                UpdatedBy = loginId,
                UpdatedFor = oldUser.LoginId,
                Details = actionDetailsString,
                Extra1 = null
            };
            return await _useractivitycontext.AppendAsync(userActivity);
        }

        /// <summary>
        /// Same masked details; UpdatedBy comes from loginId and UpdatedFor from user.LoginId.
        /// </summary>
        public async Task<bool> UpdatePasswordNewLog(UpdatePasswordDto updatePasswordDto, string loginId, User user)
        {

            var actionDetails = new ActionDetail("Password", ActionDetail.HiddenValue, ActionDetail.HiddenValue);
            var actionDetailsString = actionDetails.ToString();
            using var writeLock = await _writeLock.LockAsync();
            var existingUserActivities = await _useractivitycontext.GetAllAsync();
            var maxId = existingUserActivities.Any() ? existingUserActivities.Max(a => a.Id) : 0;
            var newUserActivityId = maxId + 1;
            var userActivity = new UserActivity
            {
                Id = newUserActivityId,
                DTC = DateTime.UtcNow,
                UpdatedBy = loginId,
                UpdatedFor = user.LoginId,
                Details = actionDetailsString,
                Extra1 = null
            };
            return await _useractivitycontext.AppendAsync(userActivity);
        }

        /// <summary>
        /// Records a reset request for loginId with no actor: UpdatedBy is null and Details is the
        /// fixed text "AddResetRequest" rather than a Field|old|new triple.
        /// </summary>
        public async Task<bool> AddResetRequestLog(string loginId)
        {
            using var writeLock = await _writeLock.LockAsync();
            var existingUserActivities = await _useractivitycontext.GetAllAsync();
            var maxId = existingUserActivities.Any() ? existingUserActivities.Max(a => a.Id) : 0;
            var newUserActivityId = maxId + 1;
            var userActivity = new UserActivity
            {
                Id = newUserActivityId,
                DTC = DateTime.UtcNow,
                UpdatedBy = null,
                UpdatedFor = loginId,
                Details = "AddResetRequest",
                Extra1 = null
            };
            return await _useractivitycontext.AppendAsync(userActivity);
        }

        /// <summary>
        /// The acting administrator goes in UpdatedBy, and UpdatedFor takes the loginId argument,
        /// not oldUser.LoginId.
        /// </summary>
        public async Task<bool> ResetPasswordLog(string AdminloginId, string loginId, string randomPassword, User oldUser)
        {

            var actionDetails = new ActionDetail("Password", ActionDetail.HiddenValue, ActionDetail.HiddenValue);
            var actionDetailsString = actionDetails.ToString();
            using var writeLock = await _writeLock.LockAsync();
            var existingUserActivities = await _useractivitycontext.GetAllAsync();
            var maxId = existingUserActivities.Any() ? existingUserActivities.Max(a => a.Id) : 0;
            var newUserActivityId = maxId + 1;
            var userActivity = new UserActivity
            {
                Id = newUserActivityId,
                DTC = DateTime.UtcNow,
                UpdatedBy = AdminloginId,
                UpdatedFor = loginId,
                Details = actionDetailsString,
                Extra1 = null
            };
            return await _useractivitycontext.AppendAsync(userActivity);
        }
    }

    /// <summary>
    /// Formats field changes for the Details column as Field|old|new triples; results built by
    /// reflection join their triples with "||".
    /// </summary>
    public class ActionDetail
    {
        /// <summary>
        /// Stands for a password in a record: a change is recorded, never the password itself.
        /// </summary>
        public const string HiddenValue = "******";

        public string FieldName { get; set; }
        public string OldValue { get; set; }
        public string NewValue { get; set; }

        public ActionDetail(string fieldName, string oldValue, string newValue)
        {
            FieldName = fieldName;
            OldValue = oldValue;
            NewValue = newValue;
        }
        /// <summary>
        /// Example: new ActionDetail("Status", "1", "2") gives "Status|1|2". A null value becomes
        /// an empty segment, as in "Status||2", while the reflection helpers write the text "null".
        /// </summary>
        public override string ToString()
        {
            return $"{FieldName}|{OldValue}|{NewValue}";
        }

        /// <summary>
        /// Compares the public instance properties of the static type T, not the runtime type, so
        /// properties that exist only on a derived class are skipped. Values are compared as their
        /// ToString text, so two nulls count as equal and null differs from any string, including
        /// an empty one. Example: Status "1" to "2" and Name "A" to "B" give
        /// "Status|1|2||Name|A|B", in the order GetProperties returns.
        /// </summary>
        public static string CompareObjects<T>(T oldObject, T newObject)
        {
            var details = new List<string>();

            // Get properties of the object
            var properties = typeof(T).GetProperties(BindingFlags.Instance | BindingFlags.Public);

            foreach (var prop in properties)
            {
                var oldValue = prop.GetValue(oldObject)?.ToString();
                var newValue = prop.GetValue(newObject)?.ToString();

                if (oldValue != newValue)
                {
                    // Only a changed password property is masked, and a null side stays null, so
                    // setting a password that was unset yields "Password|null|******".
                    if (IsPasswordProperty(prop))
                    {
                        // Password changes are recorded without their values, as in the password logs
                        oldValue = oldValue == null ? null : HiddenValue;
                        newValue = newValue == null ? null : HiddenValue;
                    }

                    details.Add($"{prop.Name}|{oldValue ?? "null"}|{newValue ?? "null"}");
                }
            }

            return string.Join("||", details); // Combine all changes into a single string
        }

        /// <summary>
        /// Lists each non-password public property of T whose text is neither null nor empty as
        /// Name|null|value, where "null" stands for the absent old value. Example: an object with
        /// LoginId "abc" and an empty Name gives "LoginId|null|abc", and an object with no such
        /// values gives an empty string.
        /// </summary>
        public static string InsertObject<T>(T newObject)
        {
            var details = new List<string>();

            // Get properties of the object
            var properties = typeof(T).GetProperties(BindingFlags.Instance | BindingFlags.Public);

            foreach (var prop in properties)
            {
                // Passwords are not part of the insert details
                if (IsPasswordProperty(prop))
                {
                    continue;
                }

                var newValue = prop.GetValue(newObject)?.ToString();

                // Only log if the new value is not null
                if (!string.IsNullOrEmpty(newValue))
                {
                    details.Add($"{prop.Name}|null|{newValue}");
                }
            }

            return string.Join("||", details); // Combine all details into a single string
        }

        /// <summary>
        /// Matches by name alone, case-insensitively and anywhere in the name, so PasswordHash,
        /// oldpassword and PasswordExpiry all count and are masked or skipped.
        /// </summary>
        private static bool IsPasswordProperty(PropertyInfo prop)
        {
            return prop.Name.Contains("Password", StringComparison.OrdinalIgnoreCase);
        }
    }
}
