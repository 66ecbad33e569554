/*
 * An empty model with only a default constructor and no data members.
 */
namespace ZalreBex.Models
{
    public class Job
    {
        public Job()
        {
        }
    }
}
