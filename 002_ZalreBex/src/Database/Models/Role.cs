/*
 * Role names matched by [Authorize(Roles = Role.Admin)] and User.IsInRole checks.
 */
namespace ZalreBex.Database.Models
{
    public static class Role
    {
        public const string Admin = "Admin";
        public const string User = "User";
    }
}
