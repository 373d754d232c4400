/*
 * Handles the API's user-account operations: reading users as encrypted DTOs, creating, editing
 * and soft-deleting users, changing and resetting passwords, queuing reset requests, and running
 * field validation from stored rules. Each public method builds its own UserService, DataContext
 * or ResourceModel from the configuration and language it receives. Across calls, the class keeps
 * only the logger and the two static lookup tables. Writes follow a shared path: load the stored
 * record, and return an OperationResult failure with an HTTP-style code and a localized message
 * when a check fails. Otherwise change fields, stamp ActionBy and a UTC time string, persist, and
 * write the UserActivityModel entry only after the write succeeds. Every password-changing method
 * checks a five-slot password history before shifting it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using iDeal.Api.Common;
using iDeal.Api.Common.DTO;
using iDeal.Api.Common.Enums;
using iDeal.Api.Common.Exceptions;
using iDeal.Api.Common.Utils;
using iDeal.Api.Data.Access;
using iDeal.Api.Data.Entity;
using iDeal.Api.Services;
using MapsterMapper;
using Microsoft.Extensions.Configuration;
using Serilog;
using ILogger = Serilog.ILogger;

namespace iDeal.Api.Models
{
    /// <summary>
    /// Configuration, mapper, mix key and language come in as parameters of each method rather than
    /// through the constructor, so one instance works with whatever settings a given call passes.
    /// </summary>
    public class UserModel 
    {
        private readonly ILogger _logger;
        public UserModel(ILogger logger)
        {
            // ForContext<UserModel>() gives a child logger tagged with this type as its source
            // context; the same logger is handed to every service and context the methods
            // construct.
            _logger = logger.ForContext<UserModel>();
        }

        /// <summary>
        /// Rejects a null or empty mixKey with NullValueException before touching storage.
        /// Otherwise every record from GetAllUsers goes through EncryptUserData with that key and
        /// is mapped to UserDto, so the caller gets only the encrypted form; an empty store yields
        /// an empty sequence.
        /// </summary>
        public async Task<IEnumerable<UserDto>> GetEncryptedUsersAsync(IConfiguration configuration, string mixKey , IMapper mapper)
        {
            _logger.Debug("Inside GetEncryptedUsersAsync method.");

            if (string.IsNullOrEmpty(mixKey))
            {
                _logger.Error("MixKey is missing ");
                throw new NullValueException("EXCP_MIX_KEY_MISSING");
            }

            _logger.Debug(" Fetching all active users.");
            var userService = new UserService(_logger, configuration);

            _logger.Debug("Encrypting user data.");
            var allUsers = await userService.GetAllUsers();
            // ToList makes EncryptUserData run for every user at this point, so the mapper
            // receives a finished list rather than a deferred Select.
            var encryptedUsers = allUsers.Select(user => userService.EncryptUserData(user, mixKey)).ToList();

            var userDtos = mapper.Map<IEnumerable<UserDto>>(encryptedUsers);
            _logger.Debug("Returning from GetEncryptedUsersAsync with {UserCount} encrypted users.", userDtos.Count());
            return userDtos;
        }
        /// <summary>
        /// Uses the same mixKey guard as GetEncryptedUsersAsync, then passes the entity from
        /// GetById straight to EncryptUserData. This method adds no not-found branch of its own, so
        /// a missing id is handled by those two calls.
        /// </summary>
        public async Task<UserDto> GetUserByIdAsync(int id, IConfiguration configuration, string mixKey , IMapper mapper)
        {
            _logger.Debug(" Inside GetUserByIdAsync method: Fetching user by Id. , UserId: {UserId}", id);
            if (string.IsNullOrEmpty(mixKey))
            {
                _logger.Error("MixKey is missing.");
                throw new NullValueException("EXCP_MIX_KEY_MISSING");
            }

            var userService =new UserService(_logger, configuration);

            _logger.Debug("Fetching user by ID: {UserId}", id);
            var userEntity = await userService.GetById(id);
            _logger.Debug("Encrypting user data for ID: {UserId}", id);
            var encryptedUserEntity = userService.EncryptUserData(userEntity, mixKey);

            var userDto = mapper.Map<UserDto>(encryptedUserEntity);

            _logger.Debug("Returning from GetUserByIdAsync with encrypted UserDto for UserId: {UserId}", id);
            return userDto;
        }
        /// <summary>
        /// Works like GetUserByIdAsync but looks the user up with FindByLoginId; the LoginId is
        /// used as given, with no decryption or null check here.
        /// </summary>
        public async Task<UserDto> GetUserByLoginIdAsync(string LoginId, IConfiguration configuration, string mixKey, IMapper mapper)
        {
            _logger.Debug("Inside GetUserByLoginIdAsync Method: Fetching user by LoginId. , LoginId: {LoginId}", LoginId);

            if (string.IsNullOrEmpty(mixKey))
            {
                _logger.Error("MixKey is missing.");
                throw new NullValueException("EXCP_MIX_KEY_MISSING");
            }

            var userService = new UserService(_logger, configuration);

            _logger.Debug("Fetching user by LoginId: {LoginId}", LoginId);
            var userEntity = await userService.FindByLoginId(LoginId);
            _logger.Debug("Encrypting user data for LoginId: {LoginId}", LoginId);
            var encryptedUserEntity = userService.EncryptUserData(userEntity, mixKey);

            var userDto = mapper.Map<UserDto>(encryptedUserEntity);
            _logger.Debug("Returning from GetUserByLoginIdAsync with encrypted UserDto");
            return userDto;
        }
        /// <summary>
        /// Returns every stored Question mapped to QuestionDto; loginId is only written to the log
        /// and does not filter the list.
        /// </summary>
        public async Task<IEnumerable<QuestionDto>> GetQuestionsAsync(IConfiguration configuration, string loginId, IMapper mapper)
        {
            _logger.Debug("Inside GetQuestionsAsync:LoginId:{LoginId}", loginId);

            _logger.Debug("Fetching all questions for ");
            var questionContext = new DataContext<Question>(_logger, configuration);

            var questions = await questionContext.GetAllAsync();
            var questionDtos = mapper.Map<IEnumerable<QuestionDto>>(questions);
            _logger.Debug("Returning from GetQuestionsAsync with {Count} QuestionDtos", questionDtos.Count());
            return questionDtos;
        }
        /// <summary>
        /// Loads all reset requests and keeps those with IsApproved false; for example, three
        /// stored requests of which one is approved give two DTOs.
        /// </summary>
        public async Task<IEnumerable<ResetRequestDto>> GetResetRequestsAsync(IConfiguration configuration, IMapper mapper)
        {
            _logger.Debug("Inside GetResetRequestsAsync method: ");

            var resetRequestContext = new DataContext<ResetPassReq>(_logger,configuration);
            _logger.Debug("Fetching all reset requests from the datasource.");
            var requests = await resetRequestContext.GetAllAsync();
            _logger.Information("{Count} total reset requests found for ", requests.Count);
            // The Where is deferred, so each Count() below re-runs the filter over the already
            // loaded list.
            var unapprovedRequests = requests.Where(req => !req.IsApproved);
            _logger.Debug("{Count} unapproved reset requests found ", unapprovedRequests.Count());
            var resetRequestDtos = mapper.Map<IEnumerable<ResetRequestDto>>(unapprovedRequests);
            _logger.Debug("Returning from GetResetRequestsAsync with {Count} ResetRequestDtos.", resetRequestDtos.Count());
            return resetRequestDtos;
        }
        /// <summary>
        /// Returns true when some other live user already holds LoginId; throws NullValueException
        /// for a null or empty LoginId before querying.
        /// </summary>
        public async Task<bool> IsUserAlreadyExists(IConfiguration configuration, string LoginId,int userId)
        {
            _logger.Debug("Inside IsUserAlreadyExists method:  LoginId: {LoginId},UserId:{UserId}", LoginId, userId);

            if (string.IsNullOrEmpty(LoginId))
            {
                _logger.Error("LoginId is null or empty. Throwing exception.");
                throw new NullValueException("EXCP_NULL_LOGINID");
            }

            var userContext = new DataContext<User>(_logger,configuration);
            _logger.Debug("DataContext initialized ");

            _logger.Debug("Fetching users with LoginId: {LoginId}", LoginId);
            var users = await userContext.GetByAttributeAsync("LoginId", LoginId);

            // Status "2" is the value DeleteUserAsync writes, so deleted accounts never block
            // reuse of their LoginId. Example: LoginId "a" held by (UserId 5, Status "1") and
            // (UserId 9, Status "2") gives false for userId 5, because the only live match is the
            // caller's own record, and true for userId -1.
            var exists = users.Exists(user => user.Status != "2" && !user.UserId.Equals(userId));
            _logger.Debug("User existence check completed. Exists: {Exists}", exists);
            return exists;
        }
        /// <summary>
        /// Applies the same test as IsUserAlreadyExists but reports through OperationResult: a 409
        /// with the localized USER_ALREADY_EXISTS text when another live user holds LoginId,
        /// success otherwise. Unlike that method, it does not reject a null or empty LoginId up
        /// front.
        /// </summary>
        public async Task<OperationResult> IsLoginIdAvailable(IConfiguration configuration, string LoginId,int userId,string language)
        {
            _logger.Debug("Inside IsLoginIdAvailable method: Checking LoginId availability. , LoginId: {LoginId}, Language: {Language},UserId:{UserId}", LoginId, language,userId);

            var userContext = new DataContext<User>(_logger, configuration);
            _logger.Debug("DataContext initialized for ");
            var resourceHelper = new ResourceModel(language);

            _logger.Debug("Fetching users with LoginId: {LoginId}", LoginId);
            var users = await userContext.GetByAttributeAsync("LoginId", LoginId);

            if (users.Exists(user => user.Status != "2"  && !user.UserId.Equals( userId )))
            {
                _logger.Warning("User already exists with LoginId: {LoginId}. Returning failure.", LoginId);
                return OperationResult.Failed(409, "IsLoginIdAvailable", resourceHelper.GetResourceMessage("USER_ALREADY_EXISTS"));
                
            }

            _logger.Debug("LoginId: {LoginId} is available.", LoginId);
            return OperationResult.Successful();
        }
        /// <summary>
        /// Runs in a fixed order: duplicate check, id assignment, audit stamping, password handling
        /// for the configured auth option, then AddEncryptedUser. Any UserId already on the
        /// incoming entity is overwritten.
        /// </summary>
        public async Task<OperationResult> InsertUserAsync(IConfiguration configuration, string paramLoginId, string controllerName, string actionName,string language, User userEntity)
        {
            _logger.Debug("Inserting user. , ParamLoginId: {ParamLoginId}, Language: {Language}", paramLoginId,language);
 
            var resourceHelper = new ResourceModel(language);

            _logger.Debug("Checking if user already exists for LoginId: {LoginId}", userEntity.LoginId);
            // With -1 as the excluded UserId, no record counts as the caller's own, because ids
            // assigned below start at 1. Any live user with the same LoginId aborts the insert
            // with 409.
            var userExists = await IsUserAlreadyExists(configuration, userEntity.LoginId, -1);
            if (userExists)
            {
                _logger.Warning("User with LoginId: {LoginId} already exists. Insertion aborted.", userEntity.LoginId);
                return OperationResult.Failed(409, "InsertUser", resourceHelper.GetResourceMessage("USER_ALREADY_EXISTS")); 
            }

            _logger.Debug("Retrieving existing users for ");
            var userContext = new DataContext<User>(_logger, configuration);
            var users = await userContext.GetAllAsync();

            // The next id is one above the current maximum over all records, deleted ones
            // included: stored ids 1, 4 and 7 give 8, and an empty store gives 1.
            var newUserId = users.Any() ? users.Max(user => user.UserId) + 1 : 1;

            userEntity.UserId = newUserId;
            userEntity.ActionBy = paramLoginId;
            // Written as UTC in 24-hour yyyy-MM-dd HH:mm:ss form with no offset; every timestamp
            // this class writes uses the same format.
            userEntity.ActionDate = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss");

            // Convert.ToInt32 turns a missing AuthOption setting into 0 and throws FormatException
            // on non-numeric text. The number is cast to AuthOptions unchecked, and every value
            // other than Internal clears the submitted password before storage.
            var option = (AuthOptions)Convert.ToInt32(configuration["AuthOption"]);
            if (option != AuthOptions.Internal)
            {
                userEntity.Password = string.Empty;
            }

            _logger.Debug("Attempting to insert new user with ID: {NewUserId}", newUserId);
            var userService = new UserService( _logger,configuration);

            // AddEncryptedUser receives the entity with its new id and audit fields. Its boolean
            // result chooses between success and a 500 carrying USER_CREATION_ERROR.
            var addResult = await userService.AddEncryptedUser(userEntity);
            if (addResult)
            {
                _logger.Information("User with ID: {NewUserId} successfully inserted.", newUserId);
                return OperationResult.Successful();
            }

            _logger.Error("Failed to insert user with ID: {NewUserId}. Returning error.", newUserId);
            return OperationResult.Failed(500, "InsertUser",resourceHelper.GetResourceMessage("USER_CREATION_ERROR"));
        }
        /// <summary>
        /// Decrypts the incoming entity first, because its decrypted LoginId is the key for finding
        /// the stored record. The stored record is then edited field by field and written back, so
        /// fields not copied below, such as the password slots and security answer, keep their
        /// stored values.
        /// </summary>
        public async Task<OperationResult> UpdateUserAsync(IConfiguration configuration,string paramLoginId, string controllerName, string actionName,string language, User userEntity)
        {
            _logger.Debug("Inside UpdateUserAsync method.");

            var resourceHelper = new ResourceModel(language);
            // From here on, userEntity is the decrypted form; the lookup key and every copied
            // field come from it rather than from the encrypted input.
            userEntity = new UserService(_logger, configuration).DecryptUserData(userEntity);

            _logger.Debug("Initializing UserService with ");
            var userService = new UserService( _logger, configuration);

            _logger.Debug("Fetching user by LoginID: {LoginId}", userEntity.LoginId);
            var user = await userService.FindByLoginId(userEntity.LoginId);

            // A null lookup result returns 400 here, whereas the password and delete methods use
            // 404 for a missing user.
            if (user == null)
            {
                _logger.Warning("User not found for ID: {UserId}. Update operation aborted.", userEntity.LoginId);
                return OperationResult.Failed(400, "UpdateUser", resourceHelper.GetResourceMessage("USER_NOT_FOUND"));
            }
            // This second lookup is taken before any field of user changes; it is passed to
            // UpdateUserLog as the before-state next to the edited record.
            var oldUser = await userService.FindByLoginId(userEntity.LoginId);

            _logger.Debug("Checking if another user exists with LoginId: {LoginId} excluding UserId: {UserId}", userEntity.LoginId, userEntity.UserId);

            _logger.Debug("Updating user details for ID: {UserId}", userEntity.LoginId);
            // Name, EmailId, Status and MobileNumber are copied unconditionally, so a null or
            // empty value in the request replaces the stored one.
            user.Name = userEntity.Name;
            user.EmailId = userEntity.EmailId;
            user.Status = userEntity.Status;
            // RoleId and DepartmentId treat 0 as not supplied: a request with RoleId 0 keeps the
            // stored role, while RoleId 3 overwrites it.
            if (!userEntity.RoleId.Equals(0))
            {
                user.RoleId = userEntity.RoleId;
            }
            if (!userEntity.DepartmentId.Equals(0))
            {
                user.DepartmentId = userEntity.DepartmentId;
            }
            user.MobileNumber = userEntity.MobileNumber;
            user.ActionBy = paramLoginId;
            user.ActionDate = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss");

            _logger.Debug("Attempting to update user with ID: {UserId}", userEntity.LoginId);
            var updateResult = await userService.UpdateUser(user);
            if (updateResult)
            {
                _logger.Information("User with ID: {UserId} successfully updated.", userEntity.LoginId);
                // The activity entry is written only after UpdateUser reports success, so a failed
                // update leaves no log entry.
                await new UserActivityModel(_logger, configuration).UpdateUserLog(oldUser, user, paramLoginId);
                return OperationResult.Successful();
            }

            _logger.Error("Failed to update user with ID: {UserId}.", userEntity.LoginId);
            return OperationResult.Failed(500, "UpdateUser", resourceHelper.GetResourceMessage("USER_UPDATE_ERROR"));
        }
        /// <summary>
        /// Soft-deletes a user: the record stays in storage with Status "2", which the LoginId
        /// checks ignore, so the LoginId becomes free again. A missing user and one already at "2"
        /// both return 404, so a repeated delete fails instead of logging twice.
        /// </summary>
        public async Task<OperationResult> DeleteUserAsync(IConfiguration configuration, int userId, string loginId,string controllerName,string language)
        {
            _logger.Debug("Inside DeleteUserAsync method. , Language: {Language}, UserId: {UserId}, LoginId: {LoginId}", language, userId, loginId);
           
            var resourceHelper = new ResourceModel(language);
            var dataContext = new DataContext<User>(_logger,configuration);
            // The second argument names the column GetByIdAsync matches userId against.
            var user = await dataContext.GetByIdAsync(userId, "UserId");
            if (user == null || user.Status == "2")
            {
                _logger.Warning("User with ID: {UserId} not found or already marked as deleted.", userId);
                return OperationResult.Failed(404, "DeleteUser", resourceHelper.GetResourceMessage("USER_NOT_FOUND"));
            }

            // The previous status is kept so DeleteUserLog can record the transition, for example
            // from "1" to "2".
            var oldStatus = user.Status;
            user.Status = "2"; // Mark as deleted
            var userService = new UserService(_logger, configuration);

            var updateResult = await userService.UpdateUser(user);
            if (updateResult)
            {
                _logger.Information("User with ID: {UserId} successfully marked as deleted.", userId);
                await new UserActivityModel(_logger, configuration).DeleteUserLog(user, oldStatus, loginId);
                return OperationResult.Successful();
            }

            _logger.Error("Failed to delete user with ID: {UserId}.", userId);
            return OperationResult.Failed(500, "DeleteUser", resourceHelper.GetResourceMessage("USER_DELETION_ERROR"));
        }
        /// <summary>
        /// Changes the password of the account named by loginId. The mapped entity's Password holds
        /// the current password in mixed-encrypted form; once decrypted, it must equal the stored
        /// Password, or the method returns 400. Next, the decrypted NewPassword must differ from
        /// all five history slots, or the method returns 400 with USER_NEW_PASSWORD_SAME_AS_OLD.
        /// Only then does the history shift and the record get saved.
        /// </summary>
        public async Task<OperationResult> UpdatePasswordAsync(IConfiguration configuration, UpdatePasswordDto passwordDto, IMapper mapper, string loginId,string controllerName, string language)
        {
            _logger.Debug("Inside UpdatePasswordAsync method:  LoginId: {LoginId}, Language: {Language}", loginId, language);

            // Map the DTO to the entity object
            var userEntity = mapper.Map<User>(passwordDto);
            var userService = new UserService(_logger, configuration);

            _logger.Debug("Fetching user for LoginId: {LoginId}", loginId);
            var user = await userService.FindByLoginId(loginId);

            var resourceHelper = new ResourceModel(language);
            if (user == null)
            {
                _logger.Warning("User not found for LoginId: {LoginId}", loginId);
                return OperationResult.Failed(404, "UpdatePassword", resourceHelper.GetResourceMessage("USER_NOT_FOUND"));
            }

            _logger.Debug("Decrypting current password for LoginId: {LoginId}", loginId);
            // A match requires exact, case-sensitive string equality between this decrypted text
            // and the stored Password.
            var currentPassword = MixEncryptDecrypt.DecryptMixedEncryption(userEntity.Password, configuration, _logger);
           
            if (user.Password != currentPassword)
            {
                _logger.Information("Current password does not match for LoginId: {LoginId}", loginId);
                return OperationResult.Failed(400, "UpdatePassword", resourceHelper.GetResourceMessage("USER_INVALID_PASSWORD"));
            }
          
            _logger.Debug("Decrypting new password and comparing with the last five passwords for LoginId: {LoginId}" , loginId);
            var decryptedNewPassword = MixEncryptDecrypt.DecryptMixedEncryption(passwordDto.NewPassword, configuration, _logger);
            // The current Password is among the five compared values, so resubmitting the current
            // password is rejected as well.
            if (decryptedNewPassword == user.Password ||
                decryptedNewPassword == user.SecondPassword ||
                decryptedNewPassword == user.ThirdPassword ||
                decryptedNewPassword == user.FourthPassword ||
                decryptedNewPassword == user.FifthPassword)
            {
                _logger.Information("New password matches one of the last five passwords for LoginId: {LoginId}", loginId);
                return OperationResult.Failed(400, "UpdatePassword", resourceHelper.GetResourceMessage("USER_NEW_PASSWORD_SAME_AS_OLD"));
            }

            // The history shifts from oldest to newest, so no slot is overwritten before it has
            // been copied. With Password A and slots B, C, D, E, a new password N leaves Password
            // N and slots A, B, C, D; E is dropped.
            user.FifthPassword = user.FourthPassword;
            user.FourthPassword = user.ThirdPassword;
            user.ThirdPassword = user.SecondPassword;
            user.SecondPassword = user.Password;
            user.Password = decryptedNewPassword;
            user.ActionBy = loginId;
            // Password changes stamp PasswordUpdateDate; ActionDate is left as stored.
            user.PasswordUpdateDate = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss");

            _logger.Debug("Attempting to update password for LoginId: {LoginId}", loginId);
            var updateResult = await userService.UpdateUser(user);
             if (updateResult)
            {
                _logger.Information("Password updated successfully for LoginId: {LoginId}", loginId);
                // Written only after a successful save; the DTO is handed to the log method whole.
                await new UserActivityModel(_logger, configuration).UpdatePasswordNewLog(passwordDto, loginId, user);
                return OperationResult.Successful();
            }

            _logger.Error("Failed to update password for LoginId: {LoginId}", loginId);
            return OperationResult.Failed(500, "UpdatePassword", resourceHelper.GetResourceMessage("USER_PASSWORD_UPDATE_ERROR"));
        }
        /// <summary>
        /// Uses the same current-password check, history check and shift as UpdatePasswordAsync. It
        /// also stores a security question and answer from the DTO in the same write, and failures
        /// report the operation name UpdatePasswordNewUser.
        /// </summary>
        public async Task<OperationResult> UpdatePasswordNewAsync(IConfiguration configuration, UpdatePassNewDto passwordDto, IMapper mapper, string loginId,string controllerName, string language)
        {
            _logger.Debug("Inside UpdatePasswordNewAsync method. , LoginId: {LoginId}, Language: {Language}", loginId, language);

            // Map the DTO to the entity object
            var userEntity = mapper.Map<User>(passwordDto);
            var userService = new UserService( _logger,configuration);

            _logger.Debug("Fetching user for LoginId: {LoginId}", loginId);
            var user = await userService.FindByLoginId(loginId);

            var resourceHelper = new ResourceModel(language);

            if (user == null)
            {
                _logger.Warning("User not found for LoginId: {LoginId}", loginId);
                return OperationResult.Failed(404, "UpdatePasswordNewUser", resourceHelper.GetResourceMessage("USER_NOT_FOUND"));
            }

            _logger.Debug("Decrypting current password for LoginId: {LoginId}", loginId);
            var currentPassword = MixEncryptDecrypt.DecryptMixedEncryption(userEntity.Password, configuration, _logger);
            
            if (user.Password != currentPassword)
            {
                _logger.Warning("Current password does not match for LoginId: {LoginId}", loginId);
                return OperationResult.Failed(400, "UpdatePasswordNewUser", resourceHelper.GetResourceMessage("USER_INVALID_PASSWORD"));
            }

            _logger.Debug("Decrypting new password and comparing with the last five passwords for LoginId: {LoginId}", loginId);
            var decryptedNewPassword = MixEncryptDecrypt.DecryptMixedEncryption(passwordDto.NewPassword, configuration, _logger);
            if (decryptedNewPassword == user.Password ||
                decryptedNewPassword == user.SecondPassword ||
                decryptedNewPassword == user.ThirdPassword ||
                decryptedNewPassword == user.FourthPassword ||
                decryptedNewPassword == user.FifthPassword)
            {
                _logger.Warning("New password matches one of the last five passwords for LoginId: {LoginId}", loginId);
                return OperationResult.Failed(400, "UpdatePasswordNewUser", resourceHelper.GetResourceMessage("USER_NEW_PASSWORD_SAME_AS_OLD"));
            }

            user.FifthPassword = user.FourthPassword;
            user.FourthPassword = user.ThirdPassword;
            user.ThirdPassword = user.SecondPassword;
            user.SecondPassword = user.Password;
            user.Password = decryptedNewPassword;
            user.ActionBy = loginId;
            user.PasswordUpdateDate = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss");
            // QuestionId is copied as mapped, while Answer is decrypted before storage;
            // ForgotPasswordAsync compares the stored value against its own decrypted input.
            user.QuestionId = userEntity.QuestionId;
            user.Answer = MixEncryptDecrypt.DecryptMixedEncryption(userEntity.Answer, configuration, _logger);

            _logger.Information("Attempting to update password for LoginId: {LoginId}", loginId);
            var updateResult = await userService.UpdateUser(user);

            if (updateResult)
            {
                _logger.Information("Password updated successfully for LoginId: {LoginId}", loginId);
                // Unlike UpdatePasswordAsync, this log call receives the decrypted old and new
                // passwords directly.
                await new UserActivityModel(_logger, configuration).UpdatePasswordLog(currentPassword, decryptedNewPassword, loginId, user);
                return OperationResult.Successful();
            }

            _logger.Error("Failed to update password for LoginId: {LoginId}", loginId);
            return OperationResult.Failed(500, "UpdatePasswordNewUser", resourceHelper.GetResourceMessage("USER_PASSWORD_UPDATE_ERROR"));
        }
        /// <summary>
        /// Lets a user set a new password without knowing the old one by matching the stored
        /// security question and answer. The order is: decrypt the answer, look up the mapped
        /// LoginId (404 on null), require both QuestionId and answer to match (400), reject a new
        /// password found in the history (400), then shift the history and save. ActionBy becomes
        /// the user's own LoginId.
        /// </summary>
        public async Task<OperationResult> ForgotPasswordAsync(IConfiguration configuration, string controllerName, string language, ForgotPasswordDto passwordDto,  IMapper mapper)
        {
            _logger.Information("Inside ForgotPasswordAsync method. ControllerName: {ControllerName}, Language: {Language}", controllerName, language);
            // LoginId and QuestionId are used exactly as mapped; only Answer and NewPassword go
            // through DecryptMixedEncryption.
            var userEntity = mapper.Map<User>(passwordDto);

            _logger.Debug("Decrypting LoginId and Answer for user.");
           
            var decryptedAnswer = MixEncryptDecrypt.DecryptMixedEncryption(userEntity.Answer, configuration, _logger);

            var userService = new UserService(_logger, configuration);
            _logger.Debug("Finding user for LoginId: {LoginId}", userEntity.LoginId);
            var user = await userService.FindByLoginId(userEntity.LoginId);

            var resourceHelper = new ResourceModel(language);
            if (user == null)
            {
                _logger.Warning("User not found for LoginId: {LoginId}", userEntity.LoginId);
                return OperationResult.Failed(404, "ForgotPassword", resourceHelper.GetResourceMessage("USER_NOT_FOUND"));
            }

            _logger.Debug("Checking security question and answer for LoginId: {LoginId}", userEntity.LoginId);
            // Both parts must match; a right answer under a different QuestionId fails the same
            // way, with the same message, as a wrong answer.
            if (user.QuestionId != userEntity.QuestionId || user.Answer != decryptedAnswer)
            {
                _logger.Information("Security question or answer is invalid for LoginId: {LoginId}", userEntity.LoginId);
                return OperationResult.Failed(400, "ForgotPassword", resourceHelper.GetResourceMessage("USER_INVALID_SECURITY_ANSWER"));
            }

            _logger.Debug("Decrypting and comparing the new password with last five passwords for LoginId: {LoginId}", userEntity.LoginId);
            var decryptedNewPassword = MixEncryptDecrypt.DecryptMixedEncryption(passwordDto.NewPassword, configuration, _logger);
            if (decryptedNewPassword == user.Password ||
                decryptedNewPassword == user.SecondPassword ||
                decryptedNewPassword == user.ThirdPassword ||
                decryptedNewPassword == user.FourthPassword ||
                decryptedNewPassword == user.FifthPassword)
            {
                _logger.Warning("New password matches one of the last five passwords for LoginId: {LoginId}", userEntity.LoginId);
                return OperationResult.Failed(400, "ForgotPassword", resourceHelper.GetResourceMessage("USER_NEW_PASSWORD_SAME_AS_OLD"));
            }
            // Read before the shift below, so ForgotPasswordLog receives the account as it was
            // before the reset.
            var oldUser = await userService.FindByLoginId(userEntity.LoginId);

            user.FifthPassword = user.FourthPassword;
            user.FourthPassword = user.ThirdPassword;
            user.ThirdPassword = user.SecondPassword;
            user.SecondPassword = user.Password;
            user.Password = decryptedNewPassword;
            user.ActionBy = userEntity.LoginId;
            user.PasswordUpdateDate = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss");

            _logger.Debug("Updating user record in the database for LoginId: {LoginId}", userEntity.LoginId);
            var updateResult = await userService.UpdateUser(user);

            if (updateResult)
            {
                _logger.Information("Password reset successful for LoginId: {LoginId}", userEntity.LoginId);
                await new UserActivityModel(_logger, configuration).ForgotPasswordLog(decryptedNewPassword, userEntity.LoginId, oldUser);
                return OperationResult.Successful();
            }

            _logger.Error("Failed to reset password for LoginId: {LoginId}", userEntity.LoginId);
            return OperationResult.Failed(500, "ForgotPassword", resourceHelper.GetResourceMessage("USER_PASSWORD_RESET_ERROR"));
        }
        /// <summary>
        /// Queues an admin-approved reset for loginId and keeps at most one open request per user.
        /// With zero unapproved requests it creates one; with exactly one it refreshes its
        /// RequestTime; with more than one it returns 409 and changes nothing. Both success paths
        /// write the same activity entry.
        /// </summary>
        public async Task<OperationResult> AddResetRequestAsync(IConfiguration configuration, string loginId, string controllerName, string language)
        {
            _logger.Debug("Inside AddResetRequestAsync method. LoginId: {LoginId}, ControllerName: {ControllerName}, Language: {Language}", loginId, controllerName, language);

            var userService = new UserService(_logger, configuration);
            var resourceHelper = new ResourceModel(language);

            // Step 1: Verify user exists
            _logger.Debug("Finding user by LoginId: {LoginId}", loginId);
            var user = await userService.FindByLoginId(loginId);

            if (user == null)
            {
                _logger.Warning("User not found for LoginId: {LoginId}", loginId);
                return OperationResult.Failed(404, "ResetPassword", resourceHelper.GetResourceMessage("USER_NOT_FOUND"));
            }

            // Step 2: Retrieve reset requests for this user
            _logger.Debug("Fetching reset requests for LoginId: {LoginId}", loginId);
            var resetContext = new DataContext<ResetPassReq>(_logger,configuration);
            var existingRequests = await resetContext.GetByAttributeAsync("LoginId", loginId);
            // Approved requests are ignored here; ToList lets the Count check and FirstOrDefault
            // below work on one evaluated list.
            var unapprovedRequests = existingRequests.Where(req => !req.IsApproved).ToList();
            
            if (unapprovedRequests.Count > 1)
            {
                _logger.Warning("Multiple unapproved requests found for LoginId: {LoginId}", loginId);
                return OperationResult.Failed(409, "RequestReset", resourceHelper.GetResourceMessage("USER_MULTIPLE_UNAPPROVED_REQUESTS"));
            }
            // Step 3: Handle existing unapproved reset request
            var unapprovedRequest = unapprovedRequests.FirstOrDefault();
            if (unapprovedRequest != null)
            {
                // Updating the existing row instead of appending another preserves the
                // one-open-request rule that the count check enforces.
                unapprovedRequest.RequestTime = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss");
          
                // The "Id" argument names the column UpdateAsync uses to locate the row.
                var updateResult = await resetContext.UpdateAsync(unapprovedRequest, "Id");
                if (updateResult)
                {
                    _logger.Information("Existing reset request updated successfully for LoginId: {LoginId}", loginId);
                    await new UserActivityModel(_logger, configuration).AddResetRequestLog(loginId);
                    return OperationResult.Successful();
                }

                _logger.Error("Failed to update reset request for LoginId: {LoginId}", loginId);
                return OperationResult.Failed(500, "RequestReset", resourceHelper.GetResourceMessage("USER_PASSWORD_RESET_UPDATE_ERROR"));
            }

            // Step 4: Create a new reset request
            _logger.Debug("No existing unapproved requests found. Creating a new reset request for LoginId: {LoginId}", loginId);
            
            // Ids are allocated across every user's requests, approved or not: existing ids 2 and
            // 5 give 6, and no requests give 1.
            var allRequests = await resetContext.GetAllAsync();

            var newResetRequestId = allRequests.Any()
            ? allRequests.Max(req => req.Id) + 1
            : 1;

            // ApproveTime and ApprovedBy stay null until ResetPasswordAsync approves the request.
            var resetRequest = new ResetPassReq
            {
                Id =newResetRequestId,
                LoginId = loginId,
                RequestTime = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"),
                ApproveTime = null,
                ApprovedBy = null,
                IsApproved = false
            };
            var addResult = await resetContext.AppendAsync(resetRequest);

            if (addResult)
            {
                _logger.Information("New reset request created successfully for LoginId: {LoginId}", loginId);
                await new UserActivityModel(_logger, configuration).AddResetRequestLog(loginId);
                return OperationResult.Successful();
            }

            _logger.Error("Failed to create new reset request for LoginId: {LoginId}", loginId);
            return OperationResult.Failed(500, "RequestReset", resourceHelper.GetResourceMessage("USER_PASSWORD_RESET_ERROR"));
        }
        /// <summary>
        /// Handles the admin side of the reset flow. It takes the user's first unapproved request,
        /// generates an 8-character password, and stores it in the history-shifted user record. It
        /// then logs the reset and marks the request approved by adminLoginId. The caller receives
        /// the generated password only in AES-encrypted form, keyed by the RSA-decrypted mixKey.
        /// </summary>
        public async Task<OperationResult> ResetPasswordAsync(IConfiguration configuration,ResetRequestDto resetDto, string adminLoginId, string controllerName, string language,string mixKey )
        {
            _logger.Debug("Inside ResetPasswordAsync. LoginId: {LoginId}, , AdminLoginId: {AdminLoginId}, ControllerName: {ControllerName}, Language: {Language}",  resetDto.LoginId,  adminLoginId, controllerName, language);
            if (string.IsNullOrEmpty(mixKey))
            {
                _logger.Error("MixKey is missing for ResetPassword operation. LoginId: {LoginId}, AdminLoginId: {AdminLoginId}", resetDto.LoginId, adminLoginId);
                throw new NullValueException("EXCP_MIX_KEY_MISSING");
            }
            var resourceHelper = new ResourceModel(language);

            var resetContext = new DataContext<ResetPassReq>(_logger,configuration);

            _logger.Debug("Checking for unapproved reset requests for LoginId: {LoginId}", resetDto.LoginId);
            var resetRequests = await resetContext.GetByAttributeAsync("LoginId", resetDto.LoginId);
            // Find takes the first unapproved request in stored order; AddResetRequestAsync
            // refreshes an open request rather than adding another.
            var unapprovedRequest = resetRequests.Find(req => !req.IsApproved);

            if (unapprovedRequest == null)
            {
                _logger.Warning("No unapproved reset request found for LoginId: {LoginId}", resetDto.LoginId);
                return OperationResult.Failed(404, "ResetPassword", resourceHelper.GetResourceMessage("USER_REQUEST_NOT_FOUND"));
            }

            var userService = new UserService(_logger, configuration);
            // The request is checked before the user, so a missing request reports
            // USER_REQUEST_NOT_FOUND even when the account is also absent.
            var user = await userService.FindByLoginId(resetDto.LoginId);
            if (user == null)
            {
                _logger.Warning("User not found for LoginId: {LoginId}", resetDto.LoginId);
                return OperationResult.Failed(404, "ResetPassword", resourceHelper.GetResourceMessage("USER_NOT_FOUND"));
            }

            _logger.Debug("Generating a random password for LoginId: {LoginId}", resetDto.LoginId);
            var randomPassword = CreateRandomPassword(8);
            var rsa = new RsaEncryption(_logger, configuration);
            // mixKey is Base64 text: it is Base64-decoded, RSA-decrypted, and read as UTF-8 to
            // give the key string for EncryptAes. Malformed Base64 makes Convert.FromBase64String
            // throw FormatException before any write happens.
            var decryptedMixKey = System.Text.Encoding.UTF8.GetString(rsa.Decrypt(Convert.FromBase64String(mixKey)));
            var encryptedPassword = MixEncryptDecrypt.EncryptAes(randomPassword, decryptedMixKey, configuration, _logger);
            // The plain generated value is checked against all five history slots. On a match the
            // admin gets 400 and the request stays unapproved, so calling again draws a fresh
            // password.
            if (randomPassword == user.Password ||
                randomPassword == user.SecondPassword ||
                randomPassword == user.ThirdPassword ||
                randomPassword == user.FourthPassword ||
                randomPassword == user.FifthPassword)
            {
                _logger.Warning("Generated password matches one of the last five passwords for LoginId: {LoginId}", resetDto.LoginId);
                return OperationResult.Failed(400, "ResetPassword", resourceHelper.GetResourceMessage("USER_NEW_PASSWORD_SAME_AS_OLD"));
            }
            var oldUser = await userService.FindByLoginId(resetDto.LoginId);

            user.FifthPassword = user.FourthPassword;
            user.FourthPassword = user.ThirdPassword;
            user.ThirdPassword = user.SecondPassword;
            user.SecondPassword = user.Password;
            // The user record receives the generated value itself; only the response carries the
            // encrypted copy.
            user.Password = randomPassword;
            user.ActionBy = adminLoginId;
            user.PasswordUpdateDate = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss");
          

            _logger.Debug("Updating user record for LoginId: {LoginId}", resetDto.LoginId);
            var userUpdateResult = await userService.UpdateUser(user);

            if (userUpdateResult)
            {
                _logger.Information("Password reset approved for LoginId: {LoginId}. Updating reset request.", resetDto.LoginId);
                // This log entry is written as soon as the user record is saved, before the
                // request row changes.
                await new UserActivityModel(_logger, configuration).ResetPasswordLog(adminLoginId, resetDto.LoginId, randomPassword, oldUser);

                unapprovedRequest.IsApproved = true;
                unapprovedRequest.ApproveTime = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss");
                unapprovedRequest.ApprovedBy = adminLoginId;
                
                // If this write fails, the user record already holds the new password while the
                // request stays unapproved, and the method returns 500 without the encrypted
                // password.
                var resetUpdateResult = await resetContext.UpdateAsync(unapprovedRequest, "Id");

                if (resetUpdateResult)
                {
                    _logger.Information("Reset request updated successfully for LoginId: {LoginId}",  resetDto.LoginId);
                    return OperationResult.Successful(encryptedPassword);
                }

                _logger.Error("Failed to update reset request for LoginId: {LoginId}",  resetDto.LoginId);
                return OperationResult.Failed(500, "ResetPassword", resourceHelper.GetResourceMessage("USER_PASSWORD_RESET_ERROR"));
            }

            _logger.Error("Failed to update user record for LoginId: {LoginId}",  resetDto.LoginId);
            return OperationResult.Failed(500, "ResetPassword", resourceHelper.GetResourceMessage("USER_PASSWORD_RESET_ERROR"));
        }
        /// <summary>
        /// Returns exactly length characters: length minus one drawn from the letters-and-symbols
        /// set, then one digit, so every result ends in a digit; length 8 gives seven letters or
        /// symbols and a digit. Each pick uses RandomNumberGenerator.GetInt32, a cryptographically
        /// strong uniform index below the set size. Length 1 yields a lone digit, while length 0
        /// gives an array size of -1, which throws.
        /// </summary>
        private static string CreateRandomPassword(int length)
        {
            const string digitCharset = "0123456789";
            // The uppercase run omits I; the set holds 25 uppercase letters, 26 lowercase letters
            // and 11 symbols, 62 characters in all.
            const string letterAndSymbolCharset = "ABCDEFGHJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz!@#$%^&*?_-";
            var passwordChars = new char[length - 1];

            for (var i = 0; i < length - 1; i++)
            {
                passwordChars[i] = letterAndSymbolCharset[RandomNumberGenerator.GetInt32(letterAndSymbolCharset.Length)];
            }

            var digitChar = digitCharset[RandomNumberGenerator.GetInt32(digitCharset.Length)];
            var password = new string(passwordChars) + digitChar;

            return password;
        }
        /// <summary>
        /// Runs the active ValidateMaster rules whose Menu matches the mapped action name against
        /// the decrypted user, stopping at the first failure. Rules run in the order GetAllAsync
        /// returns them. A rule naming a property that User lacks fails the request, and empty
        /// values are validated like any other.
        /// </summary>
        public async Task<OperationResult> ValidateUserAsync(IConfiguration configuration, UserDto userDto, string actionName, IMapper mapper,string language)
        {
            _logger.Debug("Inside ValidateUserAsync. ActionName: {ActionName}, UserDto: {@UserDto}", actionName, userDto);
 
            var user = mapper.Map<User>(userDto);
            var decryptedUser = new UserService(_logger, configuration).DecryptUserData(user);
            var resourceHelper = new ResourceModel(language);

            var context = new DataContext<ValidateMaster>(_logger, configuration);
            // actionMapping turns "CreateUser" into "UserCreate", ignoring case; a name without an
            // entry is used unchanged.
            string mappedAction = actionMapping.ContainsKey(actionName) ? actionMapping[actionName] : actionName;

            var validations = (await context.GetAllAsync())
                .Where(x => x.Menu.Equals(mappedAction, StringComparison.OrdinalIgnoreCase) && x.Active)
                .ToList();

            _logger.Debug("Fetched {Count} validation records for action: {ActionName}", validations.Count, mappedAction);

            foreach (var rule in validations)
            {
                var controlName = rule.ControlName ?? string.Empty;
                // ControlName goes through fieldMapping and is then resolved by reflection,
                // ignoring case, among public instance properties. For example, "PropPubIntRoleId"
                // becomes RoleId, and an unmapped "emailid" still finds EmailId.
                string propName = fieldMapping.ContainsKey(controlName) ? fieldMapping[controlName] : controlName;
                var propInfo = decryptedUser.GetType().GetProperty(propName, System.Reflection.BindingFlags.IgnoreCase | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);

                if (propInfo == null)
                {
                    _logger.Error("Property '{Property}' not found", propName);
                    // The unresolved name is reported as both the field and part of the 400
                    // message.
                    return OperationResult.Failed(400, propName, "Invalid field mapping: " + propName);
                }

                // Values are compared as strings: RoleId 3 becomes "3", and a null property stays
                // null and is passed on to Validate as is.
                var valueStr = propInfo.GetValue(decryptedUser)?.ToString();
                var errorMsg = rule.ErrorMsg ?? "Validation failed";

                // The Password property is logged as ActionDetail.HiddenValue; every other
                // property is logged as its text.
                _logger.Debug("Validating property: {Property}. Value: {Value}", propName, propInfo.Name == nameof(User.Password) ? ActionDetail.HiddenValue : valueStr);

                var isValid = ValidateDataModel.Validate(
                    valueStr!,
                    rule.ValidateType,
                    rule.Length
                );

                if (!isValid)
                {
                    _logger.Warning("Validation failed for property: {Property}. Error: {ErrorMsg}", propName, errorMsg);
                    return OperationResult.Failed(400, propName, errorMsg);
                }
            }

            _logger.Debug("Validation passed for UserDto: {@UserDto}", userDto);
            return OperationResult.Successful();
        }
        /// <summary>
        /// Applies the same rule lookup and mappings as ValidateUserAsync, but it skips rules whose
        /// property cannot be resolved and fields that are null, empty or whitespace. A partial
        /// edit is therefore checked only on the fields it carries.
        /// </summary>
        public async Task<OperationResult> ValidateUserUpdateAsync(IConfiguration configuration, UserDto userDto, string actionName, IMapper mapper, string language)
        {
            _logger.Debug("Inside ValidateUserUpdateAsync. ActionName: {ActionName}, UserDto: {@UserDto}", actionName, userDto);
            
            var user = mapper.Map<User>(userDto);
            var decryptedUser = new UserService(_logger, configuration).DecryptUserData(user);

            var context = new DataContext<ValidateMaster>(_logger, configuration);

            string mappedAction = actionMapping.ContainsKey(actionName) ? actionMapping[actionName] : actionName;

            var validations = (await context.GetAllAsync())
                .Where(x => x.Menu.Equals(mappedAction, StringComparison.OrdinalIgnoreCase) && x.Active)
                .ToList();

            _logger.Debug("Fetched {Count} validation records for action: {ActionName}", validations.Count, mappedAction);

            foreach (var rule in validations)
            {
                var controlName = rule.ControlName ?? string.Empty;
                string propName = fieldMapping.ContainsKey(controlName) ? fieldMapping[controlName] : controlName;
                var propInfo = decryptedUser.GetType().GetProperty(propName, System.Reflection.BindingFlags.IgnoreCase | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);

                if (propInfo == null)
                {
                    _logger.Error("Property '{Property}' not found", propName);
                    continue;
                }

                var valueStr = propInfo.GetValue(decryptedUser)?.ToString();
                // Only blank text is skipped; numeric fields always produce text, so a RoleId of 0
                // is still validated as "0".
                if (!string.IsNullOrWhiteSpace(valueStr))
                {
                    var errorMsg = rule.ErrorMsg ?? "Validation failed";

                    _logger.Debug("Validating property: {Property}. Value: {Value}", propName, propInfo.Name == nameof(User.Password) ? ActionDetail.HiddenValue : valueStr);

                    var isValid = ValidateDataModel.Validate(
                        valueStr,
                        rule.ValidateType,
                        rule.Length
                    );

                    if (!isValid)
                    {
                        _logger.Warning("Validation failed for property: {Property}. Error: {ErrorMsg}", propName, errorMsg);
                        return OperationResult.Failed(400, propName, errorMsg);
                    }
                }
            }

            _logger.Debug("Validation passed for UserDto: {@UserDto}", userDto);
            return OperationResult.Successful();

        }
        /// <summary>
        /// Maps API action names to the Menu values stored in ValidateMaster; the case-insensitive
        /// comparer lets "updateuser" resolve to "UserEdit".
        /// </summary>
        private static readonly Dictionary<string, string> actionMapping = new(StringComparer.OrdinalIgnoreCase)
    {
        { "CreateUser", "UserCreate" },
        { "UpdateUser", "UserEdit" }
    };
        /// <summary>
        /// Maps ControlName values from ValidateMaster to User property names; a ControlName with
        /// no entry is tried directly as a property name.
        /// </summary>
        private static readonly Dictionary<string, string> fieldMapping = new(StringComparer.OrdinalIgnoreCase)
    {
        { "PropPubStrName", "Name" },
        { "PropPubStrEmail", "EmailId" },
        { "PropPubIntRoleId", "RoleId" },
        { "PropPubStrLoginId", "LoginId" },
        { "PropPubStrPassword", "Password" }
    };
    }
}
