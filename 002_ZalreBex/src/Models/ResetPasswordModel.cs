/*
 * Pairs a Guid id with a new password string.
 */
using System;

namespace ZalreBex.Models
{
    public class ResetPasswordModel
    {
        public Guid Id { get; set; }
        public string NewPassword { get; set; }
    }
}
