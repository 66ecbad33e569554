/*
 * Serves login-related data; its only action lists every user as id, full name, email and role.
 */
using System.Linq;
using System.Net.Http;
using Coravel.Queuing.Interfaces;
using ZalreBex.Database;
using ZalreBex.Database.Models;
using ZalreBex.Models;
using ZalreBex.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.Sqlite;
using Microsoft.IdentityModel.Tokens;
using NLog;
using Newtonsoft.Json.Linq;
using ZalreBex.Helpers;
using System.Security.Cryptography;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Mvc.Filters;

namespace ZalreBex.Controllers
{
    [ApiController]
    [Route("api/[controller]")]
    public class LoginController : ControllerBase
    {
        private IUserService _userService;
        private DatabaseContext _databaseContext;
        private IWritableOptions<AppSettings> _configuration;

        public LoginController(IUserService userService, DatabaseContext databaseContext, IWritableOptions<AppSettings> configuration)
        {
            _userService = userService;
            _databaseContext = databaseContext;
            _configuration = configuration;
        }

        [HttpGet("userlist")]
        public object UserList()
        {
            // The anonymous projection limits the query to these four columns, so no other user
            // field is read or returned. The IQueryable runs only when the response is serialized.
            return _databaseContext.Users.Select(c => new
            {
                c.Id, c.FullName, c.Email, c.Role
            });
        }
    }
}
