/*
 * Holds only a name string, with no validation or behaviour.
 */
namespace ZalreBex.Models
{
    public class CreateUserModel
    {
        public string Name { get; set; }
    }
}
