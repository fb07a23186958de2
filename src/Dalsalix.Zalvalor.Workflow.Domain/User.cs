/*
 * User entity stored through the MongoDB driver, with static factories and small mutators for
 * password, activation, email verification and roles. Some factories build full user records, and
 * others build partial objects that carry only the fields one operation changes. The factories
 * differ in what they leave at defaults, so a caller must pick the one that matches the fields it
 * intends to write.
 */
using System;
using MongoDB.Bson.Serialization.Attributes;
using Dalsalix.AppSuite.DataDefination.Core;

namespace Dalsalix.Zalvalor.Workflow.Domain
{
    /// <summary>
    /// Stored documents may hold fields this class lacks, and this attribute makes deserialization
    /// skip them instead of failing.
    /// </summary>
    [BsonIgnoreExtraElements]
    public class User : IEntity
    {
        /// <summary>
        /// Provider name constants. Platform is a free string, so nothing in this class restricts
        /// it to these values.
        /// </summary>
        public const string Zalvalor = "Zalvalor";
        public const string FaceBook = "FaceBook";
        public const string Google = "Google";
        public const string Microsoft = "Microsoft";
        public const string Twitter = "Twitter";
        public bool Active { get; set; }

        public override DateTime CreateDate { get; set; }

        public override string CreatedBy { get; set; }

        public string DisplayName { get; set; }

        public string Email { get; set; }

        public bool EmailVarified { get; set; }

        public override string Language { get; set; }

        public override DateTime LastUpdateDate { get; set; }

        public override string LastUpdatedBy { get; set; }

        public string Password { get; set; }

        public string PhoneNumber { get; set; }

        public string Platform { get; set; }

        public string ProfileImageUrl { get; set; }

        public string[] Roles { get; set; }

        public override string TenantId { get; set; }

        public string UserName { get; set; }

        public string FirstName { get; set; }

        public string LastName { get; set; }

        public bool UserSignup { get; set; }
        
        public string ExternalProviderUserId { get; set; }

        public string ProfileImageId { get; set; }

        public string DefaultPassword { get; set; }

        public bool EverLoggedIn { get; set; }
        
        public string PersonIdentifier { get; set; }

        public bool TwoFactorEnabled { get; set; }

        public int RegisteredBy { get; set; }

        public string CountryCode { get; set; }

        public DateTime LastLogInTime { get; set; }

        public int LogInCount { get; set; }

        public string MailPurpose { get; set; }

        public string Salutation { get; set; }

        public string HostDomain { get; set; }

        public string TwoFactorAuthType { get; set; }
        
        public bool IsSystemBlocked { get; set; }

        /// <summary>
        /// Partial object: only ItemId and three profile fields are set. The rest stay at default
        /// values (null strings, false flags, DateTime.MinValue dates), so it fits only where just
        /// these fields are written.
        /// </summary>
        public static User CreateFromProfileUpdate(string userId, string displayName, string phoneNumber, string profileImageId)
        {
            return new User
            {
                ItemId = userId,
                DisplayName = displayName,
                PhoneNumber = phoneNumber,
                ProfileImageId = profileImageId
            };
        }

        /// <summary>
        /// Partial object for a name, email and password signup. Active and EmailVarified stay
        /// false and Roles stays null, unlike the fuller overload, which sets an empty array.
        /// </summary>
        public static User Create(string firstname, string lastname, string email, string password, string tenantid, string lang)
        {

            return new User
            {
                FirstName = firstname,
                LastName = lastname,
                Email = email,
                Password = password,
                TenantId = tenantid,
                Language = lang
            };
        }

        /// <summary>
        /// Full record: Language is fixed to EN and Roles starts as an empty array, while the dates
        /// and auditing fields come straight from the caller.
        /// </summary>
        public static User Create(string itemId, string userName, string password, string defaultPassword, string displayName, string phoneNumber, string email, bool active, bool emailVarified, string platform, string profileImageUrl, string createBy, string lastUpdatedBy, string tenantId, DateTime createDate, DateTime lastUpdateDate, bool userSignup)
        {
            return new User
            {
                Active = true,
                CreateDate = createDate,
                CreatedBy = createBy,
                DisplayName = displayName,
                Email = email,
                EmailVarified = emailVarified,
                ItemId = itemId,
                Language = "EN",
                LastUpdateDate = lastUpdateDate,
                LastUpdatedBy = lastUpdatedBy,
                Password = password,
                DefaultPassword = defaultPassword,
                PhoneNumber = phoneNumber,
                Platform = platform,
                ProfileImageUrl = profileImageUrl,
                TenantId = tenantId,
                UserName = userName,
                Roles = new string[0],
                UserSignup = userSignup
            };
        }

        /// <summary>
        /// Carries only Email; every other field is at its default.
        /// </summary>
        public static User CreateEmail(string email)
        {
            return new User
            {
                Email = email
            };
        }

        /// <summary>
        /// Holds only a user's identity within a tenant and a password, with ItemId taken from
        /// userId.
        /// </summary>
        public static User CreatePassword(string password,string userName, string tenantId, string userId)
        {
            return new User
            {
                Password = password,
                UserName = userName,
                TenantId = tenantId,
                ItemId = userId

            };
        }

        /// <summary>
        /// Stores the given value as is, so any transformation of the password must happen before
        /// this call.
        /// </summary>
        public void ChangePassword(string newPassword)
        {
            Password = newPassword;
        }

        public void SetActive()
        {
            Active = true;
        }

        public void SetEmailVerified()
        {
            EmailVarified = true;
        }

        public void SetInactive()
        {
            Active = false;
        }

        /// <summary>
        /// Replaces the whole array with the given reference rather than merging it with existing
        /// roles, and a null argument is stored as null.
        /// </summary>
        public void SetRole(string[] roles)
        {
            Roles = roles;
        }


        /// <summary>
        /// Builds an active, email-verified signup for a login from an outside provider. One new
        /// GUID serves as ItemId, CreatedBy and LastUpdatedBy, so the user is recorded as its own
        /// creator. One UtcNow reading fills both dates, so they are equal, and UserName is the
        /// email.
        /// </summary>
        public static User CreateFromExternalProvider(string externalProviderUserId, string displayName, string email, string phoneNumber, string platform, string profileImageUrl, string tenantId)
        {
            var dateTimeNow = DateTime.UtcNow;
            var applicableItemId = Guid.NewGuid().ToString();

            return new User
            {
                Active = true,
                CreateDate = dateTimeNow,
                CreatedBy = applicableItemId,
                DisplayName = displayName,
                Email = email,
                EmailVarified = true,
                ItemId = applicableItemId,
                Language = "EN",
                LastUpdateDate = dateTimeNow,
                LastUpdatedBy = applicableItemId,
                Password = string.Empty,
                PhoneNumber = phoneNumber,
                Platform = platform,
                ProfileImageUrl = profileImageUrl,
                TenantId = tenantId,
                UserName = email,
                Roles = new string[0],
                UserSignup = true,
                ExternalProviderUserId = externalProviderUserId
            };
        }
    }
}
