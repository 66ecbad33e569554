/*
 * Entity for the Users table that holds account details, a role string and a token.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace ZalreBex.Database.Models
{
    public class User
    {
        [Key]
        public Guid Id { get; set; }
        public string FullName { get; set; }
        public string Email { get; set; }
        /// <summary>
        /// Initialize stores a PasswordHasher hash here, not the plain password.
        /// </summary>
        public string Password { get; set; }
        /// <summary>
        /// User Role - used for authentification
        /// </summary>
        public string Role { get; set; }
        public string Token { get; set; }
    }
}
