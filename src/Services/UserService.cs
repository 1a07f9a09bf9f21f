/*
 * Implements the user, role and permission operations of IUserService on top of the EF Core
 * context. It covers credential checks that produce a cookie-scheme ClaimsPrincipal, user and role
 * create/update/delete, password changes, and permission checks. Each public method wraps its work
 * in try/catch and reports the outcome as a ServiceResponse carrying a ResponseStatus instead of
 * throwing. A user's permission names are cached in IMemoryCache under a prefixed per-user key;
 * user deletion, UpdateUserAsync, the password changes and role updates or deletions remove those
 * entries so the next HasPermissionAsync reloads them. Assigning any role other than the built-in
 * Admin role, and every role create, update or delete, depends on the license service reporting an
 * enterprise license.
 */
using BrameRix.Data;
using BrameRix.Dtos.UserDtos;
using BrameRix.Helpers;
using BrameRix.Infrastructure.Extensions;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using BrameRix.Models.RBAC;
using BrameRix.Services.Interfaces;
using BrameRix.Services.RBAC;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Options;
using System.Diagnostics.CodeAnalysis;
using System.Security.Claims;
namespace BrameRix.Services
{
    /// <summary>
    /// Primary-constructor parameters are copied into readonly fields, so one instance shares a
    /// single context across nested calls. For example, the id-based DeleteUserAsync loads a
    /// tracked user and then calls the username overload, which queries the same context again.
    /// </summary>
    [SuppressMessage("Sonar Code Smell", "S2629:Conditional and logging related expressions should be evaluated seperately", Justification = "Logging logic is simple and will not hurt performance, two different log lines would make the log less readable")]
    public class UserService(BrameRixContext dbcontext, IMemoryCache cache, ILicenseService licenseService, IHttpContextAccessor httpContextAccessor, IOptions<AppConfig> options, ILogger<UserService> logger) : IUserService
    {
        /// <summary>
        /// Lookups whose entity is then changed or removed are tracked, so SaveChangesAsync sees
        /// the change. Pure reads such as listings and duplicate checks use AsNoTracking.
        /// </summary>
        private readonly BrameRixContext _dbcontext = dbcontext;
        /// <summary>
        /// Holds one ServiceResponse of permission names per user, keyed by
        /// CachedUserPermissionKeyPrefix plus the user id. HasPermissionAsync fills it, and the two
        /// cache-deletion helpers clear it.
        /// </summary>
        private readonly IMemoryCache _cache = cache;
        /// <summary>
        /// Consulted only through IsRBACLicenseValidAsync, which asks whether the current license
        /// is enterprise.
        /// </summary>
        private readonly ILicenseService _licenseService = licenseService;
        /// <summary>
        /// Source of the current request's claims. The "Id" claim created in LoginAsync is read
        /// back here by GetUserAsync and GetLoggedInUserDetailsAsync. HttpContext is null outside a
        /// request, and both readers tolerate that through the null-conditional chain.
        /// </summary>
        private readonly IHttpContextAccessor _httpContextAccessor = httpContextAccessor;
        /// <summary>
        /// Value is read once here. Of the configuration, only
        /// AdvancedSettings.DisableAuthentication is used, in GetLoggedInUserDetailsAsync.
        /// </summary>
        private readonly AppConfig _appConfig = options.Value;
        private readonly ILogger<UserService> _logger = logger;

        /// <summary>
        /// The cache key is this prefix followed by the numeric id, so user 42 gives
        /// "user_permissions_42". HasPermissionAsync and both invalidation helpers must build keys
        /// the same way, or removals miss the stored entries.
        /// </summary>
        private const string CachedUserPermissionKeyPrefix = "user_permissions_";

        /// <summary>
        /// Checks credentials and builds a principal but does not sign anyone in; the caller
        /// receives the ClaimsPrincipal in Data and issues the cookie itself. An unknown login and
        /// a wrong password both return BadRequest with no message, so the response does not reveal
        /// which check failed.
        /// </summary>
        public async Task<ServiceResponse<ClaimsPrincipal>> LoginAsync(UserLoginInputDto input)
        {
            try
            {
                _logger.LogDebug("Running {MethodName} with login: {Login} and Remember Me: {Remember}", nameof(LoginAsync), input.Login, input.Remember);
                // The single Login value is compared with both UserName and Email, so either can
                // be used to sign in. AsNoTracking is enough because nothing is written back
                // during login.
                User? user = await _dbcontext.Users.AsNoTracking().Where(u => u.UserName == input.Login || u.Email == input.Login).FirstOrDefaultAsync();
                if (user == null)
                {
                    _logger.LogWarning("User with login: {Login} not found.", input.Login);
                    return new ServiceResponse<ClaimsPrincipal>(success: false, statusCode: ResponseStatus.BadRequest);
                }

                // A PasswordHasher built with null options uses its default settings. AddUserAsync
                // and ChangeUserPasswordAsync create it the same way, so the hashes they store can
                // be verified here.
                PasswordHasher<User> passwordHasher = new(null);
                var passwordVerificationResult = passwordHasher.VerifyHashedPassword(user, user.Password, input.Password);
                // Only Failed rejects the attempt. SuccessRehashNeeded, returned for a correct
                // password stored in an older hash format, is treated as a successful login.
                if (passwordVerificationResult == PasswordVerificationResult.Failed)
                {
                    _logger.LogDebug("User {Login} Password verification failed", input.Login);
                    return new ServiceResponse<ClaimsPrincipal>(success: false, statusCode: ResponseStatus.BadRequest);
                }

                // Status is checked after the password, so only a caller who supplied the correct
                // password ever sees the "User is disabled." message.
                if (user.Status == UserStatus.Disabled)
                {
                    _logger.LogWarning("Disabled User with login: {Login} attempted to login.", input.Login);
                    return new ServiceResponse<ClaimsPrincipal>(success: false, statusCode: ResponseStatus.BadRequest, "User is disabled.");
                }

                // The principal carries only the plain claim types "Id" and "UserName". Readers
                // look up "Id" by that exact string, so renaming it here would break GetUserAsync
                // and GetLoggedInUserDetailsAsync.
                var claims = new List<Claim>
                {
                    new("Id", user.Id.ToString()),
                    new("UserName", user.UserName),
                };

                // The identity is tagged with the cookie authentication scheme, which makes
                // IsAuthenticated true for this principal.
                ClaimsIdentity claimsIdentity = new(claims, CookieAuthenticationDefaults.AuthenticationScheme);
                ClaimsPrincipal claimsPrincipal = new(claimsIdentity);

                _logger.LogDebug("Exiting {MethodName} successfully", nameof(LoginAsync));
                return new ServiceResponse<ClaimsPrincipal>(success: true, statusCode: ResponseStatus.Ok, data: claimsPrincipal);
            }
            catch (Exception exp)
            {
                // Any exception, including a database failure, becomes BackendError with a fixed
                // message. The full exception text is logged again at Debug level.
                _logger.LogError(exp, "Error in {MethodName}: {Message}", nameof(LoginAsync), exp.Message);
                _logger.LogDebug("{ExpertionString}", exp.ToString());
                return new ServiceResponse<ClaimsPrincipal>(success: false, statusCode: ResponseStatus.BackendError, "Unexpected error encountered on user login.");
            }
        }

        /// <summary>
        /// Loads every user together with roles, each role's permissions and each permission, then
        /// maps them to DTOs. The caller passes loggedInUserId instead of this method reading it
        /// from claims; it is used only to set IsTheLoggedInUser on the matching DTO.
        /// </summary>
        public async Task<ServiceResponse<ICollection<UserOutputDto>>> GetUsersAsync(long loggedInUserId)
        {
            try
            {
                _logger.LogDebug("Running {MethodName}", nameof(GetUsersAsync));
                // AsSplitQuery sends separate SQL statements for the include chain instead of one
                // wide join. This avoids repeating each user's row once per role-permission pair.
                // ConvertUserToUserOutputDto dereferences all four included levels, so none can be
                // dropped.
                List<User>? users = await _dbcontext.Users.AsNoTracking()
                    .AsSplitQuery()
                    .Include(u => u.UserRoles)
                    .ThenInclude(ur => ur.Role)
                    .ThenInclude(r => r.RolePermissions)
                    .ThenInclude(rp => rp.Permission)
                    .ToListAsync();
                if (users == null)
                {
                    _logger.LogWarning("Could not get users.");
                    return new ServiceResponse<ICollection<UserOutputDto>>(success: false, statusCode: ResponseStatus.BadRequest, "Could not get users.");
                }

                _logger.LogDebug("{Count} users found.", users.Count);
                _logger.LogDebug("Exiting {MethodName} successfully", nameof(GetUsersAsync));
                // Mapping runs in memory after the list is materialised. Each user's roles come
                // with their full permission lists, and an empty Users table gives success with an
                // empty list.
                return new ServiceResponse<ICollection<UserOutputDto>>(success: true, statusCode: ResponseStatus.Ok, data: users.Select(u => ConvertUserToUserOutputDto(u, loggedInUserId)).ToList());
            }
            catch (Exception exp)
            {
                _logger.LogError(exp, "Error in {MethodName}: {Message}", nameof(GetUsersAsync), exp.Message);
                return new ServiceResponse<ICollection<UserOutputDto>>(success: false, statusCode: ResponseStatus.BackendError, "Unexpected error encountered while retrieving users list.");
            }
        }

        /// <summary>
        /// Loads one user with the same include chain as GetUsersAsync; an unknown id returns
        /// NotFound with the id in the message. Unlike GetUsersAsync, it works out the current user
        /// itself from the request's "Id" claim.
        /// </summary>
        public async Task<ServiceResponse<UserOutputDto>> GetUserAsync(long id)
        {
            try
            {
                _logger.LogDebug("Running {MethodName}", nameof(GetUserAsync));
                User? user = await _dbcontext.Users.AsNoTracking()
                    .Where(u => u.Id == id)
                    .AsSplitQuery()
                    .Include(u => u.UserRoles)
                    .ThenInclude(ur => ur.Role)
                    .ThenInclude(r => r.RolePermissions)
                    .ThenInclude(rp => rp.Permission)
                    .FirstOrDefaultAsync();

                if (user == null)
                {
                    _logger.LogWarning("User with Id: {Id} not found.", id);
                    return new ServiceResponse<UserOutputDto>(success: false, statusCode: ResponseStatus.NotFound, $"User with Id: {id} not found.");
                }

                _logger.LogDebug("user with id: {Id} found, UserName: {UserName}.", id, user.UserName);
                _logger.LogDebug("Exiting {MethodName} successfully", nameof(GetUserAsync));
                // With no HttpContext, no "Id" claim, or a non-numeric value, TryParse fails and
                // loggedInUserId stays 0. IsTheLoggedInUser is then false unless the loaded user's
                // Id is 0. For example, a claim of "7" and a loaded id of 7 give true.
                _ = long.TryParse(_httpContextAccessor.HttpContext?.User.Claims.FirstOrDefault(c => c.Type == "Id")?.Value, out long loggedInUserId);
                return new ServiceResponse<UserOutputDto>(success: true, statusCode: ResponseStatus.Ok, data: ConvertUserToUserOutputDto(user, loggedInUserId));
            }
            catch (Exception exp)
            {
                _logger.LogError(exp, "Error in {MethodName}: {Msg}", nameof(GetUserAsync), exp.Message);
                return new ServiceResponse<UserOutputDto>(success: false, statusCode: ResponseStatus.BackendError, $"Unexpected error encountered while retrieving user with id: {id} details.");
            }
        }

        /// <summary>
        /// Resolves the caller's own profile. With authentication disabled, it returns the
        /// anonymous Admin user without touching claims. Otherwise it reads the "Id" claim and
        /// delegates to GetUserAsync, passing back that response unchanged, including NotFound.
        /// </summary>
        public async Task<ServiceResponse<UserOutputDto>> GetLoggedInUserDetailsAsync()
        {
            try
            {
                if (_appConfig.AdvancedSettings.DisableAuthentication)
                {
                    _logger.LogDebug("Authentication disabled, returning anonymous user");
                    ServiceResponse<UserOutputDto> serviceResponse = await GetAnonymousUserDataAsync();
                    // A failed anonymous lookup, for example the Admin role missing from the
                    // database, is reported as BackendError with the inner summary appended.
                    if (!serviceResponse.Success)
                    {
                        _logger.LogWarning("Unexpected error retrieving user details, {Description}", serviceResponse.ErrorSummary);
                        return new ServiceResponse<UserOutputDto>(success: false, statusCode: ResponseStatus.BackendError, "Unexpected error retrieving user details, " + serviceResponse.ErrorSummary);
                    }
                    _logger.LogDebug("Exiting {MethodName} successfully", nameof(GetLoggedInUserDetailsAsync));
                    // Data is non-null here because GetAnonymousUserDataAsync sets it on every
                    // successful path.
                    return new ServiceResponse<UserOutputDto>(success: true, statusCode: ResponseStatus.Ok, data: serviceResponse.Data!);
                }

                _logger.LogDebug("Getting Logged In User Id from Claims");
                string? userId = _httpContextAccessor.HttpContext?.User.Claims.FirstOrDefault(c => c.Type == "Id")?.Value;
                // No request, an unauthenticated caller, or a missing or empty claim all end here
                // as Unauthorized.
                if (string.IsNullOrEmpty(userId))
                {
                    _logger.LogWarning("User ID claim not found");
                    return new ServiceResponse<UserOutputDto>(success: false, statusCode: ResponseStatus.Unauthorized, "User ID not found in claims");
                }

                _logger.LogDebug("Passing request to GetUserAsync with userId: {UserId}", userId);
                // Convert.ToInt64 throws FormatException for a non-numeric claim and
                // OverflowException for an out-of-range one. The catch below turns either into
                // BackendError that includes the exception message.
                ServiceResponse<UserOutputDto> response = await GetUserAsync(Convert.ToInt64(userId));
                return response;
            }
            catch (Exception exp)
            {
                _logger.LogError(exp, "Error in {MethodName}: {Message}", "GetLoggedInUserAsync", exp.Message);
                return new ServiceResponse<UserOutputDto>(success: false, statusCode: ResponseStatus.BackendError, "Unexpected error retrieving user details: " + exp.Message);
            }
        }

        /// <summary>
        /// Validates and then inserts a user. The username must be unused, a non-empty email must
        /// be unused, and every requested role id must exist. Without an enterprise license, only
        /// the Admin role may be assigned. The returned DTO carries the new Id but no Roles, and
        /// outputUserWasAddedLogMessage only controls the Information log line on success.
        /// </summary>
        public async Task<ServiceResponse<UserOutputDto>> AddUserAsync(UserInputDto input, bool outputUserWasAddedLogMessage = true)
        {
            try
            {
                _logger.LogDebug("Running {MethodName} with username: {UserName}", nameof(AddUserAsync), input.UserName);
                // Exact-match lookup by username; whether letter case is ignored depends on the
                // database collation.
                User? user = await _dbcontext.Users.AsNoTracking().Where(u => u.UserName == input.UserName).FirstOrDefaultAsync();
                if (user != null)
                {
                    _logger.LogWarning("User with Username: {Username} already Exist.", input.UserName);
                    return new ServiceResponse<UserOutputDto>(success: false, statusCode: ResponseStatus.BadRequest, "Username: " + input.UserName + " already Exist.");
                }

                User? emailUser = await _dbcontext.Users.AsNoTracking().Where(u => u.Email == input.Email).FirstOrDefaultAsync();
                // The duplicate-email check applies only when the new email is non-empty, so
                // several users can be created with a null or empty email.
                if (emailUser != null && !string.IsNullOrEmpty(input.Email))
                {
                    _logger.LogWarning("Provided Email has been used before, please use a unique email address.");
                    return new ServiceResponse<UserOutputDto>(success: false, statusCode: ResponseStatus.BadRequest, "Provided Email has been used before, please use a unique email address.");
                }

                // Duplicates are removed before the count comparison. Example: roles [1, 2, 2, 5]
                // become [1, 2, 5]. If the database holds only roles 1 and 2, dbRoles.Count is 2
                // against 3 requested, and the error lists 5.
                input.Roles = input.Roles.Distinct().ToList();
                List<Role> dbRoles = await _dbcontext.Roles.AsNoTracking().Where(r => input.Roles.Contains(r.Id)).ToListAsync();
                if (dbRoles.Count != input.Roles.Count)
                {
                    List<long> notFoundRoles = input.Roles.Except(dbRoles.Select(r => r.Id)).ToList();
                    _logger.LogWarning("Some Roles were not found: {MissingRolesList}", string.Join(",", notFoundRoles));
                    return new ServiceResponse<UserOutputDto>(success: false, statusCode: ResponseStatus.BadRequest, "Some Roles were not found: " + string.Join(",", notFoundRoles));
                }

                // The license result matters only when a non-Admin role is requested, so basic
                // installations can still create administrators.
                ServiceResponse<bool> rbacLicenseCheckResponse = await IsRBACLicenseValidAsync();
                if (!rbacLicenseCheckResponse.Success)
                {
                    // Rejects only if some requested role's name differs from the built-in Admin
                    // role's name. An empty role list, or a list holding only Admin, passes
                    // without an enterprise license.
                    if (dbRoles.Exists(r => r.Name != BuiltInRolesList.Admin.Name))
                    {
                        _logger.LogWarning("License Error, User can't add a user with a role other than the default admin role, to be able to use Role-Based Access Controle (RBAC) feature, please purshase an Enterprise license from https://vendor.example/#pricing or contact support@vendor.example for help.");
                        return new ServiceResponse<UserOutputDto>(success: false, statusCode: ResponseStatus.BadRequest, "License Error, User can't add a user with a role other than the default admin role, to be able to use Role-Based Access Controle (RBAC) feature, please purshase an Enterprise license from https://vendor.example/#pricing or contact support@vendor.example for help.");
                    }
                }

                // The hasher is created before the user, but HashPassword needs the user instance,
                // so the hash is assigned after the object initializer.
                PasswordHasher<User> passwordHasher = new(null);
                // Join rows carry only RoleId. EF Core fills in UserId from the new user's key
                // when SaveChangesAsync inserts the user and its roles together.
                User newUser = new()
                {
                    UserName = input.UserName,
                    Email = input.Email,
                    Name = input.Name,
                    UserRoles = dbRoles.Select(r => new UserRole { RoleId = r.Id }).ToList(),
                    Status = input.Status,
                };
                // Only the hash is stored; input.Password is not kept on the entity.
                newUser.Password = passwordHasher.HashPassword(newUser, input.Password);

                _logger.LogDebug("Adding new User: {Username}.", input.UserName);
                _ = _dbcontext.Users.Add(newUser);

                // After this call newUser.Id holds the key assigned on insert, which the returned
                // DTO uses.
                _ = await _dbcontext.SaveChangesAsync();

                if (outputUserWasAddedLogMessage)
                {
                    _logger.LogInformation("New User with Username: {Username} was added.", input.UserName);
                }

                _logger.LogDebug("Exiting {MethodName} successfully", nameof(AddUserAsync));
                return new ServiceResponse<UserOutputDto>(success: true, statusCode: ResponseStatus.Ok, data: new UserOutputDto
                {
                    Id = newUser.Id,
                    UserName = newUser.UserName,
                    Email = newUser.Email,
                    Name = newUser.Name,
                    Status = newUser.Status,
                });
            }
            catch (Exception exp)
            {
                _logger.LogError(exp, "Error in {MethodName}: {Message}", nameof(AddUserAsync), exp.Message);
                _logger.LogDebug("{ExpertionString}", exp.ToString());
                return new ServiceResponse<UserOutputDto>(success: false, statusCode: ResponseStatus.BackendError, "Unexpected error encountered while adding user.");
            }
        }

        /// <summary>
        /// Deletes by username and has no self-deletion guard; the id-based overload adds that
        /// guard and then calls this one. An unknown username returns NotFound.
        /// </summary>
        public async Task<ServiceResponse<bool>> DeleteUserAsync(string username)
        {
            try
            {
                _logger.LogDebug("Running {MethodName} with username: {Username}", nameof(DeleteUserAsync), username);
                // Tracked query with UserRoles included, so the user's join rows are in the
                // context alongside the user that Remove marks for deletion.
                User? user = await _dbcontext.Users.Where(u => u.UserName == username)
                    .Include(u => u.UserRoles)
                    .FirstOrDefaultAsync();
                if (user == null)
                {
                    _logger.LogWarning("User with Username: {Username} not found.", username);
                    return new ServiceResponse<bool>(success: false, statusCode: ResponseStatus.NotFound, "User with Username: " + username + " not found.");
                }

                // The cache entry is removed before the database delete. If SaveChangesAsync then
                // fails, the user still exists and its permissions are simply reloaded on the next
                // check.
                await DeleteCachedUserPermissionsEntryAsync(user.Id);

                _logger.LogDebug("Deleting  User: {Username}.", username);
                _ = _dbcontext.Remove(user);
                _ = await _dbcontext.SaveChangesAsync();
                _logger.LogInformation("User with Username: {Username} was deleted.", username);
                _logger.LogDebug("Exiting {MethodName} successfully", nameof(DeleteUserAsync));
                return new ServiceResponse<bool>(success: true, statusCode: ResponseStatus.Ok, data: true);
            }
            catch (Exception exp)
            {
                _logger.LogError(exp, "Error in {MethodName}: {Message}", nameof(DeleteUserAsync), exp.Message);
                _logger.LogDebug("{ExpertionString}", exp.ToString());
                return new ServiceResponse<bool>(success: false, statusCode: ResponseStatus.BackendError, "Unexpected error encountered while deleting user.");
            }
        }

        /// <summary>
        /// Blocks self-deletion by comparing ids before any database access. It then resolves the
        /// target's username and delegates, so the delete, cache removal and logging all happen in
        /// the username overload.
        /// </summary>
        public async Task<ServiceResponse<bool>> DeleteUserAsync(long loggedInUserId, long targetUserId)
        {
            try
            {
                if (loggedInUserId == targetUserId)
                {
                    _logger.LogWarning("Bad Request to {MethodName}, user can't delete himself.", nameof(DeleteUserAsync));
                    return new ServiceResponse<bool>(success: false, statusCode: ResponseStatus.BadRequest, "user can't delete himself.");
                }

                // Used only to confirm the target exists and to read its UserName. NotFound here
                // reports the id, while failures inside the delegated call report the username.
                User? user = await _dbcontext.Users.Where(u => u.Id == targetUserId).FirstOrDefaultAsync();
                if (user == null)
                {
                    _logger.LogWarning("User with Id: {Id} not found.", targetUserId);
                    return new ServiceResponse<bool>(success: false, statusCode: ResponseStatus.NotFound, $"User with Id: {targetUserId} not found.");
                }

                ServiceResponse<bool> response = await DeleteUserAsync(user.UserName);
                return response;
            }
            catch (Exception exp)
            {
                _logger.LogError(exp, "Error in {MethodName}: {Message}", nameof(DeleteUserAsync), exp.Message);
                return new ServiceResponse<bool>(success: false, statusCode: ResponseStatus.BackendError, "Unexpected error encountered while deleting user.");
            }
        }

        /// <summary>
        /// Changes the password for a specified user.
        /// </summary>
        /// <param name="username">The username of the user whose password needs to be changed.</param>
        /// <param name="password">The new password to be set for the user.</param>
        /// <returns>A ServiceResponse indicating the success or failure of the password change operation.</returns>
        /// <remarks>
        /// This method performs the following steps:
        /// 1. Retrieves the user from the database by username.
        /// 2. Updates the user's password with the new one.
        /// 3. Saves the changes to the database.
        /// </remarks>
        public async Task<ServiceResponse<bool>> ChangeUserPasswordAsync(string username, string password)
        {
            // Sets the new password without checking the old one; callers that need verification,
            // such as ChangeMyPasswordAsync, do it before calling. An unknown username gives
            // BadRequest rather than NotFound. The user's cached permission entry is also removed.
            try
            {
                _logger.LogDebug("Running {MethodName} for username: {Username}", nameof(ChangeUserPasswordAsync), username);
                User? user = await _dbcontext.Users.Where(u => u.UserName == username).FirstOrDefaultAsync();
                if (user == null)
                {
                    _logger.LogWarning("User with Username: {Username} not found.", username);
                    return new ServiceResponse<bool>(success: false, statusCode: ResponseStatus.BadRequest, "User not found.");
                }

                _logger.LogDebug("Changing password for User: {Username}", username);
                await DeleteCachedUserPermissionsEntryAsync(user.Id);
                // The user is already tracked by the query above. Only Password is marked
                // modified, so the UPDATE touches just that column.
                _ = _dbcontext.Attach(user);
                PasswordHasher<User> passwordHasher = new(null);
                // Uses the same default-configured hasher that LoginAsync and
                // ChangeMyPasswordAsync verify against.
                user.Password = passwordHasher.HashPassword(user, password);
                _ = _dbcontext.Entry(user).Property(x => x.Password).IsModified = true;
                _ = await _dbcontext.SaveChangesAsync();

                _logger.LogInformation("Password changed successfully for User: {Username}", username);
                _logger.LogDebug("Exiting {MethodName} successfully", nameof(ChangeUserPasswordAsync));
                return new ServiceResponse<bool>(success: true, statusCode: ResponseStatus.Ok, data: true);
            }
            catch (Exception exp)
            {
                _logger.LogError(exp, "Error in {MethodName}: {Message}", nameof(ChangeUserPasswordAsync), exp.Message);
                return new ServiceResponse<bool>(success: false, statusCode: ResponseStatus.BackendError, "Unexpected error encountered while changing user password.");
            }
        }

        /// <summary>
        /// Change Password
        /// </summary>
        public async Task<ServiceResponse<bool>> ChangeUserPasswordAsync(long targetUserId, ChangeUserPasswordInputDto input)
        {
            // Reset by id: resolves the username, returns NotFound for an unknown id, and passes
            // input.Password to the username overload. No current password and no confirmation
            // field are checked on this path.
            try
            {
                User? user = await _dbcontext.Users.Where(u => u.Id == targetUserId).FirstOrDefaultAsync();
                if (user == null)
                {
                    _logger.LogWarning("User with Id: {Id} not found.", targetUserId);
                    return new ServiceResponse<bool>(success: false, statusCode: ResponseStatus.NotFound, $"User with Id: {targetUserId} not found.");
                }

                ServiceResponse<bool> response = await ChangeUserPasswordAsync(user.UserName, input.Password);

                return response;
            }
            catch (Exception exp)
            {
                _logger.LogError(exp, "Error in {MethodName}: {Message}", nameof(ChangeUserPasswordAsync), exp.Message);
                return new ServiceResponse<bool>(success: false, statusCode: ResponseStatus.BackendError, "Unexpected error encountered while changing user password.");
            }
        }

        /// <summary>
        /// Self-service change. In order, it checks that the user exists, that NewPassword equals
        /// ConfirmNewPassword, and that CurrentPassword verifies against the stored hash. Only then
        /// does it delegate to the username overload, which loads the user again.
        /// </summary>
        public async Task<ServiceResponse<bool>> ChangeMyPasswordAsync(long userId, ChangeMyPasswordInputDto input)
        {
            try
            {
                User? user = await _dbcontext.Users.Where(u => u.Id == userId).FirstOrDefaultAsync();
                if (user == null)
                {
                    _logger.LogWarning("User with Id: {Id} not found.", userId);
                    return new ServiceResponse<bool>(success: false, statusCode: ResponseStatus.NotFound, $"User with Id: {userId} not found.");
                }

                // Ordinal string comparison, so passwords differing only in letter case count as a
                // mismatch.
                if (input.NewPassword != input.ConfirmNewPassword)
                {
                    _logger.LogWarning("New Password and Confirm New Password do not match.");
                    return new ServiceResponse<bool>(success: false, statusCode: ResponseStatus.BadRequest, "New Password and Confirm New Password do not match.");
                }

                PasswordHasher<User> passwordHasher = new(null);
                // As in LoginAsync, only Failed rejects; SuccessRehashNeeded counts as a correct
                // current password.
                var passwordVerificationResult = passwordHasher.VerifyHashedPassword(user, user.Password, input.CurrentPassword);
                if (passwordVerificationResult == PasswordVerificationResult.Failed)
                {
                    _logger.LogWarning("Current Password is incorrect, please provide the correct current password.");
                    return new ServiceResponse<bool>(success: false, statusCode: ResponseStatus.BadRequest, "Current Password is incorrect, please provide the correct current password.");
                }

                ServiceResponse<bool> response = await ChangeUserPasswordAsync(user.UserName, input.NewPassword);

                return response;
            }
            catch (Exception exp)
            {
                _logger.LogError(exp, "Error in {MethodName}: {Message}", nameof(ChangeUserPasswordAsync), exp.Message);
                return new ServiceResponse<bool>(success: false, statusCode: ResponseStatus.BackendError, "Unexpected error encountered while changing user password.");
            }
        }

        /// <summary>
        /// Update User
        /// </summary>
        public async Task<ServiceResponse<bool>> UpdateUserAsync(long loggedInUserId, long targetUserId, UpdateUserInputDto input)
        {
            // Replaces a user's name, email, roles and status in one save. Validation runs in this
            // order: user exists, email is unused by others, all roles exist, the license allows
            // the roles, then the self-edit rules. When editing themselves, a user may neither
            // disable themselves nor change their own role set. Name, Email and Status are written
            // only when they differ; role rows are always rewritten.
            try
            {
                _logger.LogDebug("Running {MethodName} with user id: {Id}", nameof(UpdateUserAsync), targetUserId);
                // Tracked with UserRoles included, because the current join rows are compared in
                // the self-edit check and then removed.
                User? user = await _dbcontext.Users.Where(u => u.Id == targetUserId)
                    .Include(u => u.UserRoles)
                    .FirstOrDefaultAsync();
                if (user == null)
                {
                    _logger.LogWarning("User with id: {Id} not found.", targetUserId);
                    return new ServiceResponse<bool>(success: false, statusCode: ResponseStatus.BadRequest, $"User with id: {targetUserId} not found.");
                }

                User? emailUser = await _dbcontext.Users.AsNoTracking().Where(u => u.Email == input.Email).FirstOrDefaultAsync();
                // A user keeping their own email passes because the match has their own Id. An
                // empty input email skips the check altogether.
                if (emailUser != null && targetUserId != emailUser.Id && !string.IsNullOrEmpty(input.Email))
                {
                    _logger.LogWarning("Provided Email has been used before, please use a unique email address.");
                    return new ServiceResponse<bool>(success: false, statusCode: ResponseStatus.BadRequest, "Provided Email has been used before, please use a unique email address.");
                }

                // Same dedupe-and-count check as AddUserAsync. input.Roles is overwritten with the
                // distinct list, and the self-edit comparison below then uses it.
                input.Roles = input.Roles.Distinct().ToList();
                List<Role> dbRoles = await _dbcontext.Roles.AsNoTracking().Where(r => input.Roles.Contains(r.Id)).ToListAsync();
                if (dbRoles.Count != input.Roles.Count)
                {
                    List<long> notFoundRoles = input.Roles.Except(dbRoles.Select(r => r.Id)).ToList();
                    _logger.LogWarning("Some Roles were not found: {MissingRolesList}", string.Join(",", notFoundRoles));
                    return new ServiceResponse<bool>(success: false, statusCode: ResponseStatus.BadRequest, "Some Roles were not found: " + string.Join(",", notFoundRoles));
                }

                ServiceResponse<bool> rbacLicenseCheckResponse = await IsRBACLicenseValidAsync();
                if (!rbacLicenseCheckResponse.Success)
                {
                    // Same rule as in AddUserAsync: without an enterprise license, only the Admin
                    // role may be assigned, and an empty role list passes.
                    if (dbRoles.Exists(r => r.Name != BuiltInRolesList.Admin.Name))
                    {
                        _logger.LogWarning("License Error, User can't assign a role other than the default admin role, to be able to use Role-Based Access Controle (RBAC) feature, please purshase an Enterprise license from https://vendor.example/#pricing or contact support@vendor.example for help.");
                        return new ServiceResponse<bool>(success: false, statusCode: ResponseStatus.BadRequest, "License Error, User can't assign a role other than the default admin role, to be able to use Role-Based Access Controle (RBAC) feature, please purshase an Enterprise license from https://vendor.example/#pricing or contact support@vendor.example for help.");
                    }
                }

                // The self-edit guards run after the license check, so a license error is reported
                // before a self-disable or own-role error.
                if (targetUserId == loggedInUserId && input.Status == UserStatus.Disabled)
                {
                    _logger.LogWarning("Bad Request to {MethodName}, user can't disable himself.", nameof(UpdateUserAsync));
                    return new ServiceResponse<bool>(success: false, statusCode: ResponseStatus.BadRequest, "user can't disable himself.");
                }

                // Compares role sets ignoring order and duplicates. Current roles {1, 3} and input
                // [3, 1] are equal and pass; input [1] differs and is rejected.
                if (targetUserId == loggedInUserId && !input.Roles.ToHashSet().SetEquals(user.UserRoles.Select(ur => ur.RoleId)))
                {
                    _logger.LogWarning("Bad Request to {MethodName}, user can't change his own roles.", nameof(UpdateUserAsync));
                    return new ServiceResponse<bool>(success: false, statusCode: ResponseStatus.BadRequest, "user can't change his own roles.");
                }

                // The entry is cleared before the save and again after it. The second removal
                // drops any entry HasPermissionAsync rebuilt from the old rows while the update
                // was in progress.
                await DeleteCachedUserPermissionsEntryAsync(targetUserId);

                _logger.LogDebug("Updating User: {UserName} Info.", user.UserName);
                // Only changed properties are marked modified, so unchanged Name, Email and Status
                // columns are left out of the UPDATE.
                if (user.Name != input.Name)
                {
                    user.Name = input.Name;
                    _ = _dbcontext.Entry(user).Property(x => x.Name).IsModified = true;
                }

                if (user.Email != input.Email)
                {
                    user.Email = input.Email;
                    _ = _dbcontext.Entry(user).Property(x => x.Email).IsModified = true;
                }

                // Every existing join row is marked for deletion and a fresh list without keys is
                // attached. Even an unchanged role set is therefore written as a delete and an
                // insert in the same SaveChangesAsync.
                _dbcontext.RemoveRange(user.UserRoles);

                user.UserRoles = dbRoles.Select(r => new UserRole { RoleId = r.Id }).ToList();
                _ = _dbcontext.Entry(user).Collection(x => x.UserRoles).IsModified = true;

                if (user.Status != input.Status)
                {
                    user.Status = input.Status;
                    _ = _dbcontext.Entry(user).Property(x => x.Status).IsModified = true;
                }

                // Property and role changes are committed together. If the save throws, the catch
                // returns BackendError and the user's row and roles stay as they were.
                _ = await _dbcontext.SaveChangesAsync();

                await DeleteCachedUserPermissionsEntryAsync(targetUserId);
                _logger.LogInformation("User: {UserName} Info were updated.", user.UserName);
                _logger.LogDebug("Exiting {MethodName} successfully", nameof(UpdateUserAsync));
                return new ServiceResponse<bool>(success: true, statusCode: ResponseStatus.Ok, data: true);
            }
            catch (Exception exp)
            {
                _logger.LogError(exp, "Error in {MethodName}: {Message}", nameof(UpdateUserAsync), exp.Message);
                return new ServiceResponse<bool>(success: false, statusCode: ResponseStatus.BackendError, "Unexpected error encountered while updating user info.");
            }
        }

        /// <summary>
        /// Sets only Status for one user. An unknown id gives BadRequest, and a user cannot disable
        /// themselves, while enabling oneself or any change to another user is allowed.
        /// </summary>
        public async Task<ServiceResponse<bool>> ChangeUserStatusAsync(long loggedInUserId, long targetUserId, UserStatus newUserStatus)
        {
            try
            {
                _logger.LogDebug("Running {MethodName} with user id: {Id}", nameof(ChangeUserStatusAsync), targetUserId);
                User? user = await _dbcontext.Users.Where(u => u.Id == targetUserId).FirstOrDefaultAsync();
                if (user == null)
                {
                    _logger.LogWarning("User with id: {Id} not found.", targetUserId);
                    return new ServiceResponse<bool>(success: false, statusCode: ResponseStatus.BadRequest, $"User with id: {targetUserId} not found.");
                }

                if (targetUserId == loggedInUserId && newUserStatus == UserStatus.Disabled)
                {
                    _logger.LogWarning("Bad Request to {MethodName}, user can't disable himself.", nameof(ChangeUserStatusAsync));
                    return new ServiceResponse<bool>(success: false, statusCode: ResponseStatus.BadRequest, "user can't disable himself.");
                }

                _logger.LogDebug("Updating User: {UserName} Status to {Status}.", user.UserName, newUserStatus == UserStatus.Enabled ? "Enabled" : "Disabled");
                _ = _dbcontext.Attach(user);

                // Only the Status column is marked modified, so the rest of the tracked user is
                // not rewritten.
                user.Status = newUserStatus;
                _ = _dbcontext.Entry(user).Property(x => x.Status).IsModified = true;

                _ = await _dbcontext.SaveChangesAsync();

                _logger.LogInformation("User: {UserName} Status updated.", user.UserName);
                _logger.LogDebug("Exiting {MethodName} successfully", nameof(ChangeUserStatusAsync));
                return new ServiceResponse<bool>(success: true, statusCode: ResponseStatus.Ok, data: true);
            }
            catch (Exception exp)
            {
                _logger.LogError(exp, "Error in {MethodName}: {Message}", nameof(ChangeUserStatusAsync), exp.Message);
                return new ServiceResponse<bool>(success: false, statusCode: ResponseStatus.BackendError, "Unexpected error encountered while updating user info.");
            }
        }

        /// <summary>
        /// Checks if a user has a specific permission.
        /// </summary>
        /// <param name="userId">The ID of the user.</param>
        /// <param name="permissionToCheck">The permission to check.</param>
        /// <returns>A service response indicating whether the user has the permission.</returns>
        public async Task<ServiceResponse<bool>> HasPermissionAsync(long userId, string permissionToCheck)
        {
            // Answers from the per-user cache and loads permission names through
            // GetUserPermissionsAsync on a miss. Success with Data true or false means the check
            // ran. A failed response means the permissions could not be obtained, which is not the
            // same as a false answer.
            try
            {
                _logger.LogTraceIfDebugBuild("Starting permission check for User {UserId}, Permission: {Permission}", userId, permissionToCheck);
                // Example: userId 7 gives the key "user_permissions_7", the same key the deletion
                // helpers remove.
                string cacheKey = $"{CachedUserPermissionKeyPrefix}{userId}";

                _logger.LogTraceIfDebugBuild("Attempting to retrieve userPermissions from cache. Key: {CacheKey}", cacheKey);
                // GetOrCreateAsync runs the factory only when the key is absent and stores
                // whatever it returns, including a failed response. Two concurrent misses for the
                // same key may each run the factory.
                ServiceResponse<ICollection<string>>? getOrCreateResponse = await _cache.GetOrCreateAsync(
                    cacheKey,
                    async entry =>
                    {
                        _logger.LogDebug("Cache miss for {CacheKey}, fetching from database", cacheKey);
                        // The 5-minute sliding limit drops an entry that goes unread for that
                        // long. The 10-minute absolute limit ends it even if it is read
                        // constantly, so a stale entry lives at most 10 minutes.
                        entry.SlidingExpiration = TimeSpan.FromMinutes(5);
                        entry.AbsoluteExpirationRelativeToNow = TimeSpan.FromMinutes(10);
                        ServiceResponse<ICollection<string>> serviceResponse = await GetUserPermissionsAsync(userId);
                        return serviceResponse;
                    });

                // A failed lookup, such as an unknown user or a database error, was stored by the
                // factory, so it is removed at once instead of being served for up to 10 minutes.
                // All these cases return NotFound, even when the cause was a database error.
                if (getOrCreateResponse == null || !getOrCreateResponse.Success || getOrCreateResponse.Data == null)
                {
                    _cache.Remove(cacheKey);
                    _logger.LogWarning("No userPermissions found for User {UserId}", userId);
                    return new ServiceResponse<bool>(
                        success: false,
                        statusCode: ResponseStatus.NotFound,
                        errorSummary: "No userPermissions found");
                }

                // Exact, case-sensitive match of the name against the list. Duplicate names coming
                // from several roles do not affect the result.
                var hasPermission = getOrCreateResponse.Data.Contains(permissionToCheck);
                _logger.LogTraceIfDebugBuild("Permission check result for User {UserId}, Permission {Permission}: {HasPermission}", userId, permissionToCheck, hasPermission);

                // ErrorSummary is filled even on success, with a readable description of whether
                // the permission was found.
                return new ServiceResponse<bool>(
                    success: true,
                    statusCode: ResponseStatus.Ok,
                    errorSummary: hasPermission ? "User has the required permission" : "User lacks the required permission",
                    data: hasPermission);
            }
            catch (Exception exp)
            {
                _logger.LogError(exp, "Error checking permission {Permission} for user {UserId}", permissionToCheck, userId);
                return new ServiceResponse<bool>(
                    success: false,
                    statusCode: ResponseStatus.BackendError,
                    errorSummary: exp.Message);
            }
        }

        /// <summary>
        /// Called only from the cache factory in HasPermissionAsync. Flattens the user's roles into
        /// one list of permission names. A name granted by two roles appears twice, and a user with
        /// no roles gets an empty list, which is cached and makes every check false.
        /// </summary>
        private async Task<ServiceResponse<ICollection<string>>> GetUserPermissionsAsync(long userId)
        {
            try
            {
                _logger.LogDebug("Starting GetUserPermissionsAsync for User {UserId}", userId);

                // Same include chain as the user queries; ur.Role, RolePermissions and
                // rp.Permission are all dereferenced below.
                User? user = await _dbcontext.Users
                    .AsNoTracking()
                    .AsSplitQuery()
                    .Include(u => u.UserRoles)
                        .ThenInclude(ur => ur.Role)
                        .ThenInclude(r => r.RolePermissions)
                        .ThenInclude(rp => rp.Permission)
                    .FirstOrDefaultAsync(u => u.Id == userId);

                if (user == null)
                {
                    _logger.LogWarning("User with Id: {UserId} not found.", userId);
                    return new ServiceResponse<ICollection<string>>(
                        success: false,
                        statusCode: ResponseStatus.NotFound,
                        errorSummary: "User not found");
                }

                var rolePermissions = user.UserRoles
                    .SelectMany(ur => ur.Role.RolePermissions)
                    .Select(rp => rp.Permission.Name)
                    .ToList();

                _logger.LogDebug("Exiting GetUserPermissionsAsync for User {UserId} successfully", userId);
                return new ServiceResponse<ICollection<string>>(
                    success: true,
                    statusCode: ResponseStatus.Ok,
                    data: rolePermissions);
            }
            catch (Exception exp)
            {
                _logger.LogError(exp, "Error getting dbPermissions for user {UserId}", userId);
                return new ServiceResponse<ICollection<string>>(
                    success: false,
                    statusCode: ResponseStatus.BackendError,
                    errorSummary: exp.Message);
            }
        }

        /// <summary>
        /// Returns every role with its permissions, plus the full permission table as
        /// AvailablePermissions, so a client can offer permissions no role uses yet. No license
        /// check is made, so this read works without an enterprise license.
        /// </summary>
        public async Task<ServiceResponse<RolesAndPermissionsOutputDto>> GetRolesAndPermissionsAsync()
        {
            try
            {
                _logger.LogDebug("Starting {MethodName}", nameof(GetRolesAndPermissionsAsync));
                List<Role> roles = await _dbcontext.Roles.AsNoTracking()
                    .Include(r => r.RolePermissions)
                    .ThenInclude(rp => rp.Permission)
                    .ToListAsync();
                if (roles == null)
                {
                    _logger.LogWarning("Could not get roles.");
                    return new ServiceResponse<RolesAndPermissionsOutputDto>(success: false, statusCode: ResponseStatus.BadRequest, "Could not get roles.");
                }

                _logger.LogDebug("{Count} roles found.", roles.Count);
                // Read separately from the roles, so permissions assigned to no role are still
                // listed.
                List<Permission> permissions = await _dbcontext.Permissions.AsNoTracking().ToListAsync();
                _logger.LogDebug("Exiting {MethodName} successfully", nameof(GetRolesAndPermissionsAsync));
                return new ServiceResponse<RolesAndPermissionsOutputDto>(success: true, statusCode: ResponseStatus.Ok, data: new RolesAndPermissionsOutputDto()
                {
                    Roles = roles.Select(r => ConvertRoleToRoleOutputDto(r)).ToList(),
                    AvailablePermissions = permissions.Select(p => ConvertPermissionToPermissionOutputDto(p)).ToList(),
                });
            }
            catch (Exception exp)
            {
                _logger.LogError(exp, "Error in {MethodName}: {Message}", nameof(GetRolesAndPermissionsAsync), exp.Message);
                return new ServiceResponse<RolesAndPermissionsOutputDto>(success: false, statusCode: ResponseStatus.BackendError, "Unexpected error encountered while retrieving roles and dbPermissions.");
            }
        }

        /// <summary>
        /// In-memory mapping that reads ur.Role, role.RolePermissions and rp.Permission, so the
        /// user must be loaded with that full include chain. IsTheLoggedInUser is true only when
        /// the ids match, for example 7 and 7.
        /// </summary>
        private UserOutputDto ConvertUserToUserOutputDto(User user, long loggedInUserId)
        {
            return new UserOutputDto()
            {
                Id = user.Id,
                UserName = user.UserName,
                Name = user.Name,
                Email = user.Email,
                Status = user.Status,
                Roles = user.UserRoles.Select(ur => ConvertRoleToRoleOutputDto(ur.Role)).ToList(),
                IsTheLoggedInUser = loggedInUserId == user.Id,
            };
        }

        /// <summary>
        /// Needs RolePermissions and each Permission loaded. It is shared by user mapping, the role
        /// listing and the anonymous user.
        /// </summary>
        private RoleOutputDto ConvertRoleToRoleOutputDto(Role role)
        {
            return new RoleOutputDto()
            {
                Id = role.Id,
                Name = role.Name,
                Description = role.Description,
                IsBuiltIn = role.IsBuiltIn,
                Permissions = role.RolePermissions.Select(rp => ConvertPermissionToPermissionOutputDto(rp.Permission)).ToList()
            };
        }

        /// <summary>
        /// Copies the four permission fields; used both for permissions inside roles and for the
        /// AvailablePermissions list.
        /// </summary>
        private PermissionOutputDto ConvertPermissionToPermissionOutputDto(Permission permission)
        {
            return new PermissionOutputDto()
            {
                Id = permission.Id,
                Name = permission.Name,
                Group = permission.Group,
                Description = permission.Description,
            };
        }

        /// <summary>
        /// Creates a custom role. The checks run in order: license, unique name, then permission
        /// names resolved against the database. A license failure is returned as BadRequest with
        /// the license service's summary. The role is stored with IsBuiltIn false, which is what
        /// lets UpdateRoleAsync and DeleteRoleAsync change it later.
        /// </summary>
        public async Task<ServiceResponse<bool>> AddRoleAsync(RoleInputDto input)
        {
            try
            {
                _logger.LogDebug("Running {MethodName} with Role Name: {RoleName}, Permissions: {PermissionsList}", nameof(AddRoleAsync), input.Name, string.Join(",", input.Permissions));
                ServiceResponse<bool> rbacLicenseCheckResponse = await IsRBACLicenseValidAsync();
                if (!rbacLicenseCheckResponse.Success)
                {
                    _logger.LogWarning("License Error: {Description}", rbacLicenseCheckResponse.ErrorSummary);
                    return new ServiceResponse<bool>(success: false, statusCode: ResponseStatus.BadRequest, rbacLicenseCheckResponse.ErrorSummary);
                }

                Role? role = await _dbcontext.Roles.AsNoTracking().Where(r => r.Name == input.Name).FirstOrDefaultAsync();
                if (role != null)
                {
                    _logger.LogWarning("Role with Name: {RoleName} already Exist.", input.Name);
                    return new ServiceResponse<bool>(success: false, statusCode: ResponseStatus.BadRequest, "Role with Name: " + input.Name + " already Exist.");
                }

                // Permissions from the input are matched by Name, not Id. The role is then linked
                // to the Ids of the matching database rows.
                var inputPermissions = input.Permissions.Select(x => x.Name);
                input.Permissions = input.Permissions.Distinct().ToList();
                List<Permission> dbPermissions = await _dbcontext.Permissions.AsNoTracking().Where(p => inputPermissions.Contains(p.Name)).ToListAsync();
                if (dbPermissions.Count != input.Permissions.Count)
                {
                    List<string> notFoundPermissions = inputPermissions.Except(dbPermissions.Select(p => p.Name)).ToList();
                    _logger.LogWarning("Some dbPermissions were not found: {MissingPermissionsList}", string.Join(",", notFoundPermissions));
                    return new ServiceResponse<bool>(success: false, statusCode: ResponseStatus.BadRequest, "Some dbPermissions were not found: " + string.Join(",", notFoundPermissions));
                }

                role = new Role
                {
                    Name = input.Name,
                    Description = input.Description,
                    IsBuiltIn = false,
                };

                // Join rows carry only PermissionId; EF Core sets the role key when the new role
                // and its rows are inserted together.
                role.RolePermissions = dbPermissions.Select(p => new RolePermission { PermissionId = p.Id }).ToList();

                _logger.LogDebug("Adding new Role: {RoleName}.", input.Name);
                _ = _dbcontext.Roles.Add(role);
                _ = await _dbcontext.SaveChangesAsync();
                _logger.LogInformation("New Role with Name: {RoleName} was added.", input.Name);
                _logger.LogDebug("Exiting {MethodName} successfully", nameof(AddRoleAsync));
                return new ServiceResponse<bool>(success: true, statusCode: ResponseStatus.Ok, data: true);
            }
            catch (Exception exp)
            {
                _logger.LogError(exp, "Error in {MethodName}: {Message}", nameof(AddRoleAsync), exp.Message);
                _logger.LogDebug("{ExpertionString}", exp.ToString());
                return new ServiceResponse<bool>(success: false, statusCode: ResponseStatus.BackendError, "Unexpected error encountered while adding role, message: " + exp.Message);
            }
        }

        /// <summary>
        /// Edits a custom role after five checks: license, existence (NotFound), not built-in, name
        /// not used by another role, and all permission names known. It then clears every user's
        /// cached permissions and replaces the role's permission rows.
        /// </summary>
        public async Task<ServiceResponse<bool>> UpdateRoleAsync(long roleId, RoleInputDto input)
        {
            try
            {
                _logger.LogDebug("Running {MethodName} with Role Id: {RoleId}, Role Name: {RoleName}, Permissions: {PermissionsList}", nameof(UpdateRoleAsync), roleId, input.Name, string.Join(",", input.Permissions));
                ServiceResponse<bool> rbacLicenseCheckResponse = await IsRBACLicenseValidAsync();
                if (!rbacLicenseCheckResponse.Success)
                {
                    _logger.LogWarning("License Error: {Description}", rbacLicenseCheckResponse.ErrorSummary);
                    return new ServiceResponse<bool>(success: false, statusCode: ResponseStatus.BadRequest, rbacLicenseCheckResponse.ErrorSummary);
                }

                // Tracked with RolePermissions included so the old join rows can be removed below.
                Role? role = await _dbcontext.Roles.Where(r => r.Id == roleId).Include(r => r.RolePermissions).FirstOrDefaultAsync();
                if (role == null)
                {
                    _logger.LogWarning("Role with Id: {RoleId} not found.", roleId);
                    return new ServiceResponse<bool>(success: false, statusCode: ResponseStatus.NotFound, $"Role with Id: {roleId} not found.");
                }

                if (role.IsBuiltIn)
                {
                    _logger.LogWarning("Built-in Role with Id: {RoleId} can't be updated.", roleId);
                    return new ServiceResponse<bool>(success: false, statusCode: ResponseStatus.BadRequest, $"Built-in Role with Id: {roleId} can't be updated.");
                }

                // Excluding roleId lets a role keep its own name while still rejecting a name
                // owned by a different role.
                Role? sameNameRole = await _dbcontext.Roles.AsNoTracking().Where(r => r.Name == input.Name && r.Id != roleId).FirstOrDefaultAsync();
                if (sameNameRole != null)
                {
                    _logger.LogWarning("Role with Name: {RoleName} already Exist.", input.Name);
                    return new ServiceResponse<bool>(success: false, statusCode: ResponseStatus.BadRequest, "Role with Name: " + input.Name + " already Exist.");
                }

                // Names are deduplicated before the count check. ["a", "b", "b", "z"] becomes
                // ["a", "b", "z"]; if only a and b exist, 2 differs from 3 and z is reported
                // missing.
                List<string> inputPermissions = input.Permissions.Select(x => x.Name).Distinct().ToList();
                List<Permission> dbPermissions = await _dbcontext.Permissions.AsNoTracking().Where(p => inputPermissions.Contains(p.Name)).ToListAsync();
                if (dbPermissions.Count != inputPermissions.Count)
                {
                    List<string> notFoundPermissions = inputPermissions.Except(dbPermissions.Select(p => p.Name)).ToList();
                    _logger.LogWarning("Some dbPermissions were not found: {MissingPermissionsList}", string.Join(",", notFoundPermissions));
                    return new ServiceResponse<bool>(success: false, statusCode: ResponseStatus.BadRequest, "Some dbPermissions were not found: " + string.Join(",", notFoundPermissions));
                }

                // Every user's entry is cleared, not only those holding this role. This costs one
                // id query over the whole Users table.
                await DeleteAllCachedUsersPermissionsEntriesAsync();

                _logger.LogDebug("Updating Role: {RoleName} Info.", role.Name);
                // Name and Description are marked modified only when they actually change.
                if (role.Name != input.Name)
                {
                    role.Name = input.Name;
                    _ = _dbcontext.Entry(role).Property(x => x.Name).IsModified = true;
                }

                if (role.Description != input.Description)
                {
                    role.Description = input.Description;
                    _ = _dbcontext.Entry(role).Property(x => x.Description).IsModified = true;
                }

                // As in UpdateUserAsync, the join rows are always deleted and recreated in a
                // single save, even when the permission set is unchanged.
                _dbcontext.RemoveRange(role.RolePermissions);

                role.RolePermissions = dbPermissions.Select(p => new RolePermission { PermissionId = p.Id }).ToList();
                _ = _dbcontext.Entry(role).Collection(x => x.RolePermissions).IsModified = true;

                _ = await _dbcontext.SaveChangesAsync();

                _logger.LogInformation("Role: {RoleName} Info were updated.", role.Name);
                _logger.LogDebug("Exiting {MethodName} successfully", nameof(UpdateRoleAsync));
                return new ServiceResponse<bool>(success: true, statusCode: ResponseStatus.Ok, data: true);
            }
            catch (Exception exp)
            {
                _logger.LogError(exp, "Error in {MethodName}: {Message}", nameof(UpdateRoleAsync), exp.Message);
                return new ServiceResponse<bool>(success: false, statusCode: ResponseStatus.BackendError, "Unexpected error encountered while updating role info, message: " + exp.Message + ".");
            }
        }

        /// <summary>
        /// Deletes a custom role after the license, existence and built-in checks, clearing every
        /// user's cached permissions first. Only the role is removed here; what happens to
        /// UserRoles rows pointing at it follows the EF Core model's delete behaviour.
        /// </summary>
        public async Task<ServiceResponse<bool>> DeleteRoleAsync(long roleId)
        {
            try
            {
                _logger.LogDebug("Running {MethodName} with Role Id: {RoleId}", nameof(DeleteRoleAsync), roleId);
                ServiceResponse<bool> rbacLicenseCheckResponse = await IsRBACLicenseValidAsync();
                if (!rbacLicenseCheckResponse.Success)
                {
                    _logger.LogWarning("License Error: {Description}", rbacLicenseCheckResponse.ErrorSummary);
                    return new ServiceResponse<bool>(success: false, statusCode: ResponseStatus.BadRequest, rbacLicenseCheckResponse.ErrorSummary);
                }

                // Loaded without RolePermissions; Remove marks only the role entity.
                Role? role = await _dbcontext.Roles.Where(r => r.Id == roleId).FirstOrDefaultAsync();
                if (role == null)
                {
                    _logger.LogWarning("Role with Id: {RoleId} not found.", roleId);
                    return new ServiceResponse<bool>(success: false, statusCode: ResponseStatus.NotFound, $"Role with Id: {roleId} not found.");
                }

                if (role.IsBuiltIn)
                {
                    _logger.LogWarning("Built-in Role with Id: {RoleId} can't be deleted.", roleId);
                    return new ServiceResponse<bool>(success: false, statusCode: ResponseStatus.BadRequest, $"Built-in Role with Id: {roleId} can't be deleted.");
                }
                // The caches are cleared before the delete; a failed delete just means permissions
                // are reloaded on the next check.
                await DeleteAllCachedUsersPermissionsEntriesAsync();
                _logger.LogDebug("Deleting  Role: {RoleName}.", role.Name);
                _ = _dbcontext.Remove(role);
                _ = await _dbcontext.SaveChangesAsync();
                _logger.LogInformation("Role with Name: {RoleName} was deleted.", role.Name);
                _logger.LogDebug("Exiting {MethodName} successfully", nameof(DeleteRoleAsync));
                return new ServiceResponse<bool>(success: true, statusCode: ResponseStatus.Ok, data: true);
            }
            catch (Exception exp)
            {
                _logger.LogError(exp, "Error in {MethodName}: {Message}", nameof(DeleteRoleAsync), exp.Message);
                _logger.LogDebug("{ExpertionString}", exp.ToString());
                return new ServiceResponse<bool>(success: false, statusCode: ResponseStatus.BackendError, "Unexpected error encountered while deleting role.");
            }
        }

        /// <summary>
        /// Invalidates the cached userPermissions for a specific user.
        /// </summary>
        /// <param name="userId">The ID of the user whose userPermissions cache needs to be cleared.</param>
        /// <returns>A boolean indicating whether the operation was successful.</returns>
        private async Task<bool> DeleteCachedUserPermissionsEntryAsync(long userId)
        {
            // Builds the key the same way HasPermissionAsync does and removes it; removing a key
            // that is not present does nothing. Every caller awaits it and ignores the bool
            // result.
            try
            {
                var cacheKey = $"{CachedUserPermissionKeyPrefix}{userId}";
                _logger.LogDebug("Removing userPermissions from cache. Key: {CacheKey}", cacheKey);
                _cache.Remove(cacheKey);
                return true;
            }
            catch (Exception exp)
            {
                _logger.LogError(exp, "Error in {MethodName}: {Message}", "InvalidateUserCachedPermissionsAsync", exp.Message);
                return false;
            }
        }

        /// <summary>
        /// Invalidates cached userPermissions for all users.
        /// </summary>
        /// <returns>A boolean indicating whether the operation was successful.</returns>
        private async Task<bool> DeleteAllCachedUsersPermissionsEntriesAsync()
        {
            // IMemoryCache cannot remove entries by key prefix, so this loads every user id from
            // the database and removes each user's key in turn. The cost grows with the number of
            // users. A failure returns false, which both callers ignore before going on to save.
            try
            {
                _logger.LogDebug("Removing all userPermissions from cache.");
                List<long> userIds = await _dbcontext.Users.AsNoTracking().Select(u => u.Id).ToListAsync();
                foreach (long userId in userIds)
                {
                    var cacheKey = $"{CachedUserPermissionKeyPrefix}{userId}";
                    _logger.LogDebug("Removing userPermissions from cache. Key: {CacheKey}", cacheKey);
                    _cache.Remove(cacheKey);
                }
                return true;
            }
            catch (Exception exp)
            {
                _logger.LogError(exp, "Error in {MethodName}: {Message}", "InvalidateAllCachedUsersPermissionsEntriesAsync", exp.Message);
                return false;
            }
        }

        /// <summary>
        /// Wraps the license service's enterprise check in a ServiceResponse, with status
        /// LicenseLimitReached on failure. The user methods act on it only when a non-Admin role is
        /// involved, while the three role-editing methods reject on any failure and re-wrap it as
        /// BadRequest. There is no try/catch, so an exception here reaches the caller's catch.
        /// </summary>
        private async Task<ServiceResponse<bool>> IsRBACLicenseValidAsync()
        {
            if (!_licenseService.IsEnterpriseLicense())
            {
                _logger.LogWarning("Role Based Access Control (RBAC) feature is not available for your license, please purshase an Enterprise license from https://vendor.example/#pricing or contact support@vendor.example for help.");
                return new ServiceResponse<bool>(success: false, statusCode: ResponseStatus.LicenseLimitReached, "Role Based Access Control (RBAC) feature is not available for your license, please purshase an Enterprise license from https://vendor.example/#pricing or contact support@vendor.example for help.");
            }
            return new ServiceResponse<bool>(success: true, statusCode: ResponseStatus.Ok);
        }

        /// <summary>
        /// Builds the user shown when authentication is disabled. It uses fixed identity fields
        /// from AnonymousUserData, status Enabled, IsTheLoggedInUser true, and the Admin role found
        /// by name with its permissions. Nothing is written to the database; this user exists only
        /// in the returned DTO.
        /// </summary>
        private async Task<ServiceResponse<UserOutputDto>> GetAnonymousUserDataAsync()
        {
            try
            {
                _logger.LogDebug("Running {MethodName}", nameof(GetAnonymousUserDataAsync));
                Role? role = await _dbcontext.Roles.AsNoTracking()
                    .Where(r => r.Name == BuiltInRolesList.Admin.Name)
                    .Include(r => r.RolePermissions)
                    .ThenInclude(rp => rp.Permission)
                    .FirstOrDefaultAsync();
                // A missing Admin role means the role table was not seeded. This is reported as
                // BackendError rather than NotFound.
                if (role == null)
                {
                    _logger.LogError("Admin Role not found in the database, please make sure your database is initilized correctly, if this issue persists, contact support@vendor.example for help.");
                    return new ServiceResponse<UserOutputDto>(success: false, statusCode: ResponseStatus.BackendError, "Admin Role not found in the database, please make sure your database is initilized correctly, if this issue persists, contact support@vendor.example for help.");
                }

                var roleOutputDto = ConvertRoleToRoleOutputDto(role);

                UserOutputDto userOutputDto = new UserOutputDto()
                {
                    Id = AnonymousUserData.Id,
                    UserName = AnonymousUserData.UserName,
                    Name = AnonymousUserData.Name,
                    Email = AnonymousUserData.Email,
                    Status = UserStatus.Enabled,
                    Roles = [roleOutputDto],
                    IsTheLoggedInUser = true,
                };
                _logger.LogDebug("Exiting {MethodName} successfully", nameof(GetAnonymousUserDataAsync));
                return new ServiceResponse<UserOutputDto>(success: true, statusCode: ResponseStatus.Ok, data: userOutputDto);
            }
            catch (Exception exp)
            {
                _logger.LogError(exp, "Error in {MethodName}: {Message}", nameof(GetAnonymousUserDataAsync), exp.Message);
                return new ServiceResponse<UserOutputDto>(success: false, statusCode: ResponseStatus.BackendError, "Unexpected error encountered while retrieving anonymous user data.");
            }
        }
    }
}
