/*
 * Admin-only API for user accounts, importer and scheduler settings, temp-file cleanup and
 * browsing server directories. User changes go straight to the database context and are saved per
 * request; passwords are always stored as hashes from PasswordHasher, keyed by the user's email.
 * Settings actions read from and write through the writable options, each touching only its own
 * group of fields.
 */
using ZalreBex.Helpers;
using ZalreBex.Database;
using ZalreBex.Database.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using ZalreBex.Services;
using IWritableOptions = ZalreBex.IWritableOptions<ZalreBex.Helpers.AppSettings>;
using System.Net.Http;
using Newtonsoft.Json;
using Microsoft.AspNetCore.SignalR;
using System.IO;
using System.Data;

namespace ZalreBex.Controllers
{
    [Authorize(Roles = Role.Admin)]
    [ApiController]
    [Route("api/[controller]")]
    public class AdminController : ControllerBase
    {
        private IUserService _userService;
        private DatabaseContext _databaseContext;
        private IWritableOptions _configuration;
        

        public AdminController(IUserService userService, DatabaseContext databaseContext, IWritableOptions configuration)
        {
            _userService = userService;
            _databaseContext = databaseContext;
            _configuration = configuration;
 
        }

        [HttpGet("userlist")]
        public object UserList()
        {
            // Projects four columns only, so password hashes are never returned.
            return _databaseContext.Users.Select(c => new { c.Id, c.FullName, c.Email, c.Role }).ToList();
        }

        [HttpPost("deleteuser")]
        public object DeleteUser([FromBody] Guid id)
        {
            // First throws when no user has this id, so an unknown id fails the request instead of
            // returning Success false.
            var user = _databaseContext.Users.First(c => c.Id == id);
            _databaseContext.Users.Remove(user);
            _databaseContext.SaveChanges();
            return new { Success = true };
        }

        [HttpPost("createuser")]
        public object CreateUser([FromBody] User user)
        {
            var hasher = new PasswordHasher<string>();
            // The server assigns a new id, overriding any id in the request body.
            user.Id = Guid.NewGuid();
            // The email is passed as the hasher's user argument; UpdateUser and ResetPassword hash
            // with the stored email in the same way.
            user.Password = hasher.HashPassword(user.Email, user.Password);
            _databaseContext.Users.Add(user);
            _databaseContext.SaveChanges();
            return new { Success = true };
        }
        [HttpPost("updateuser")]
        public object UpdateUser([FromBody] User newUser)
        {
            var hasher = new PasswordHasher<string>();
            var user = _databaseContext.Users.First(c => c.Id == newUser.Id);
            // Null or empty fields leave the stored value unchanged; the email itself can never be
            // changed here.
            if (!string.IsNullOrEmpty(newUser.FullName))
                user.FullName = newUser.FullName;
            if (!string.IsNullOrEmpty(newUser.Password))
                user.Password = hasher.HashPassword(user.Email, newUser.Password);
            if (!string.IsNullOrEmpty(newUser.Role))
                user.Role = newUser.Role;
            _databaseContext.SaveChanges();
            return new { Success = true };
        }
        [HttpPost("resetpassword")]
        public object ResetPassword([FromBody] ZalreBex.Models.ResetPasswordModel model)
        {
            var user = _databaseContext.Users.First(c => c.Id == model.Id);
            // Unlike UpdateUser, the new password is hashed without an empty check.
            user.Password = new PasswordHasher<string>().HashPassword(user.Email, model.NewPassword);
            _databaseContext.SaveChanges();
            return new { Success = true };
        }
        [HttpGet("importsettings")]
        public object ImporterSettings()
        {
            return new
            {
                StoragePath = _configuration.Value.StoragePath,
                ImporterStart = _configuration.Value.ImporterStart,
                ImporterEnd = _configuration.Value.ImporterEnd,
                ImporterNewerThan = _configuration.Value.ImporterNewerThan,
                ImporterFolders = _configuration.Value.ImporterFolders
            };
        }
        [HttpPost("importsettings")]
        public object ImporterSettings([FromBody] AppSettings appsettings)
        {
            // Only the four importer fields are written; StoragePath is shown by the GET but not
            // saved here.
            _configuration.Update(opt =>
            {
                opt.ImporterStart = appsettings.ImporterStart;
                opt.ImporterEnd = appsettings.ImporterEnd;
                opt.ImporterNewerThan = appsettings.ImporterNewerThan;
                opt.ImporterFolders = appsettings.ImporterFolders;
            }
            );
            return new { Success = true };
        }
        [HttpGet("appsettings")]
        public object AppSettings()
        {
            return new
            {
                StoragePath = _configuration.Value.StoragePath,
                TempPath = _configuration.Value.TempPath,
                GalleryOutputPath = _configuration.Value.GalleryOutputPath,
                SchedulerStart = _configuration.Value.SchedulerStart,
                SchedulerEnd = _configuration.Value.SchedulerEnd,
                DebugMode = _configuration.Value.DebugMode
            };
        }
        [HttpPost("appsettings")]
        public object AppSettings([FromBody] AppSettings appsettings)
        {
            _configuration.Update(opt =>
            {
                opt.StoragePath = appsettings.StoragePath;
                opt.TempPath = appsettings.TempPath;
                opt.GalleryOutputPath = appsettings.GalleryOutputPath;
                opt.SchedulerStart = appsettings.SchedulerStart;
                opt.SchedulerEnd = appsettings.SchedulerEnd;
                opt.DebugMode = appsettings.DebugMode;
            }
            );
            return new { Success = true };
        }
        [HttpGet("delete_temp_files")]
        public object DeleteTempFiles()
        {
            bool success = true;
            bool folderExists = false;
            try
            {
                // Plain concatenation: a TempPath of "D:/tmp/" gives "D:/tmp/files", so TempPath
                // needs a trailing separator.
                string tempDir = _configuration.Value.TempPath + "files";
                if (Directory.Exists(tempDir))
                {
                    Directory.Delete(tempDir, true);
                    // Set only after the recursive delete returns, so a delete that throws reports
                    // FolderExisted false even though the folder was there.
                    folderExists = true;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Error: {0}", e);
                success = false;
            }
            return new
            {
                Success = success,
                FolderExisted = folderExists
            };
        }

        [HttpGet("directories")]
        public IActionResult GetDirectories(string path = null)
        {
            // With no path the drive roots are listed, giving a starting point for browsing.
            if (string.IsNullOrEmpty(path))
            {
                var drives = DriveInfo.GetDrives();
                var driveList = new List<string>();
                foreach (var drive in drives)
                    driveList.Add(drive.Name);
                return Ok(driveList);
            }

            try
            {
                // Returns full paths of the immediate subdirectories; an unreadable or missing
                // path returns 400 with the exception message.
                string[] files = Directory.GetDirectories(path).ToArray();
                return Ok(files);
            }
            catch (Exception ex)
            {
                return BadRequest(ex.Message);
            }
        }


    }
}
