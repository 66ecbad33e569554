/*
 * Checks an email and password against the stored hash. On success it returns the user with a
 * signed token and the password removed; the other methods read users from the database context.
 * The token's Name claim holds the user id as text, which GetCurrentUser parses back into a Guid,
 * so the two must stay in step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using ZalreBex.Database;
using ZalreBex.Database.Models;
using ZalreBex.Helpers;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;

namespace ZalreBex.Services
{
    // Provides user services for authorization, registration and user management tasks
    public class UserService : IUserService
    {
        // Private members
        private readonly AppSettings _appSettings;
        private readonly DatabaseContext _databaseContext;
        private readonly PasswordHasher<string> passwordHasher = new PasswordHasher<string>();

        public UserService(DatabaseContext databaseContext, IOptions<AppSettings> appSettings)
        {
            _appSettings = appSettings.Value;
            _databaseContext = databaseContext;
        }

        // Authenticate method is used to authenticate an existing user in our application.
        public User Authenticate(string email, string password)
        {
            // An unknown email and a wrong password both return null, so callers cannot tell them
            // apart.
            var user = _databaseContext.Users.FirstOrDefault(x => x.Email == email);

            // return null if user not found
            if (user == null)
                return null;

            // The user's email is passed as the hasher's user argument. Only Failed is rejected,
            // so SuccessRehashNeeded still signs in.
            var result = passwordHasher.VerifyHashedPassword(user.Email, user.Password, password);
            if (result == PasswordVerificationResult.Failed)
            {
                return null;
            }

            var tokenHandler = new JwtSecurityTokenHandler();
            // The token is signed with HMAC-SHA256 using the ASCII bytes of the configured secret,
            // and it expires seven days after issue, in UTC.
            var key = Encoding.ASCII.GetBytes(_appSettings.Secret);
            var tokenDescriptor = new SecurityTokenDescriptor
            {
                Subject = new ClaimsIdentity(new[]
                {
                    new Claim(ClaimTypes.Name, user.Id.ToString()),
                    new Claim(ClaimTypes.Role, user.Role)
                }),
                Expires = DateTime.UtcNow.AddDays(7),
                SigningCredentials = new SigningCredentials(new SymmetricSecurityKey(key), SecurityAlgorithms.HmacSha256Signature)
            };
            var token = tokenHandler.CreateToken(tokenDescriptor);
            user.Token = tokenHandler.WriteToken(token);

            // remove password before returning
            user.Password = null;

            return user;
        }

        public IEnumerable<User> GetAll()
        {
            // Password is set to null inside the query. The query is deferred, so each enumeration
            // runs it again and needs the context alive.
            return _databaseContext.Users.Select(x => new User
            {
                Password = null,
                Email = x.Email,
                FullName = x.FullName,
                Id = x.Id,
                Token = x.Token,
                Role = x.Role
            });
        }

        public User GetById(Guid id)
        {
            // Returns null when no user has this id.
            var user = _databaseContext.Users.FirstOrDefault(x => x.Id == id);

            // return user without password
            if (user != null)
                user.Password = null;
            return user;
        }

        public User GetCurrentUser(IIdentity identity)
        {
            // identity.Name must be a Guid string, as Authenticate puts it in the token; anything
            // else makes Guid.Parse throw.
            Guid currentUserId = Guid.Parse(identity.Name);
            return _databaseContext.Users.FirstOrDefault(c => c.Id == currentUserId);
        }
    }
}
