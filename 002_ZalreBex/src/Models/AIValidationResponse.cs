/*
 * A plain result record: a success flag, an information text, and model and weight strings.
 */
namespace ZalreBex.Models
{
    public class AIValidationResponse
    {
        public bool Successful { get; set; }
        public string Information { get; set; }
        public string Model { get; set; }
        public string Weight { get; set; }
    }
}
