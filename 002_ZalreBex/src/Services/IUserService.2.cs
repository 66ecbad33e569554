using ZalreBex.Database;
using ZalreBex.Database.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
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
        /// <summary>
        /// Resolves a User from an IIdentity, such as a signed-in principal's identity, rather than
        /// from a Guid.
        /// </summary>
        User GetCurrentUser(IIdentity identity);
    }
}
