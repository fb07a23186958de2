// Stand-in for the maker's sign-in service: a bearer token is read as a user id from users.json;
// a missing or unknown token is the anonymous caller.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace Dalsalix.AppSuite.SignIn
{
    public class SignInUser
    {
        public string UserId { get; set; }
        public string UserName { get; set; }
        public string TenantId { get; set; }
        public string Language { get; set; }
        public string[] Roles { get; set; }
    }

    public static class SignInService
    {
        public const string AnonymousRoleName = "anonymous";

        public static IReadOnlyList<SignInUser> Users { get; } = JsonConvert.DeserializeObject<List<SignInUser>>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "users.json")));

        public static SignInUser FindByBearerToken(string bearerToken)
        {
            return Users.FirstOrDefault(user => user.UserId == bearerToken) ?? new SignInUser { Roles = new[] { AnonymousRoleName } };
        }
    }
}
