/*
 * Declares user access: authenticating with credentials, listing all users, looking one up by
 * Guid, and resolving the current user from an IIdentity.
 */
using ZalreBex.Database.Models;
using System;
using System.Collections.Generic;
using System.Security.Principal;

namespace ZalreBex.Services
{
    public interface IUserService
    {
        User Authenticate(string username, string password);
        IEnumerable<User> GetAll();
        User GetById(Guid id);
        User GetCurrentUser(IIdentity identity);
    }
}
