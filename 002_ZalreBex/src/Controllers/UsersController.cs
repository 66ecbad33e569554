/*
 * Exposes user login and lookup over HTTP, handing credential checks and retrieval to
 * IUserService. Every action requires an authenticated caller except authenticate, which also runs
 * LicensingFilter before the action. Listing all users is limited to the Admin role, and a single
 * user may be read by that user or by an admin.
 */
namespace ZalreBex.Controllers
{
    using System;
    using ZalreBex.Services;
    using Microsoft.AspNetCore.Mvc;
    using ZalreBex.Database.Models;
    using ZalreBex.Filters;
    using ZalreBex.Helpers;
    using ZalreBex.Models;
    using Microsoft.AspNetCore.Authorization;
    using Microsoft.Extensions.Logging;
    using ZalreBex.Database;
    using Newtonsoft.Json.Linq;
    using NLog;

    [Authorize]
    [ApiController]
    [Route("api/[controller]")]
    public class UsersController : ControllerBase
    {
        private IUserService _userService;
        private DatabaseContext _databaseContext;

        public UsersController(
            IUserService userService, DatabaseContext databaseContext)
        {
            _userService = userService;
            _databaseContext = databaseContext;
        }

        [AllowAnonymous]
        [HttpPost("authenticate")]
        [TypeFilter(typeof(LicensingFilter))]
        public IActionResult Authenticate([FromBody]User userParam)
        {
            // Every null result gets the same message, so the response does not say whether the
            // email or the password failed.
            var user = _userService.Authenticate(userParam.Email, userParam.Password);
            if (user == null)
            {
                return BadRequest(new { message = "Username or password is incorrect" });
            }
            return Ok(user);
        }

        [Authorize(Roles = Role.Admin)]
        [HttpGet]
        public IActionResult GetAll()
        {
            var users = _userService.GetAll();
            return Ok(users);
        }

        [HttpGet("{id}")]
        public IActionResult GetById(Guid id)
        {
            var user = _userService.GetById(id);
            if (user == null)
            {
                return NotFound();
            }
            // The identity name must hold the user's GUID, since Guid.Parse throws on any other
            // text. Access is allowed when the ids match or the caller has the Admin role.
            var userGuid = Guid.Parse(User.Identity.Name);
            if (id != userGuid &&
                !User.IsInRole(Role.Admin))
            {
                return Forbid();
            }
            return Ok(user);
        }
    }
}
