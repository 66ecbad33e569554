/*
 * Bundles standard output text, an error text and a project model.
 */
using Newtonsoft.Json;

namespace ZalreBex.Models
{
    public class IAMResult
    {
        public string Stdout { get; set; }
        public string Error { get; set; }
        public ProjectModel Project { get; set; }
    }
}
