/*
 * An empty class with no data or behaviour.
 */
namespace ZalreBex.Models
{
    public class AIModule
    {
    }
}
