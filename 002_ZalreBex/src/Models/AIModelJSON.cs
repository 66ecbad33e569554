/*
 * Data classes with lowercase property names for a model and its versions. The version's count,
 * loss, IoU and epoch fields are nullable, so an absent value stays null instead of becoming zero.
 * The versions list starts empty.
 */
using System.Collections.Generic;

namespace ZalreBex.Models
{
    public class AIModelJSON
    {
        public string label { get; set; }
        public string name { get; set; }
        public bool verified { get; set; }

        public List<AIModelVersionJSON> versions { get; set; } = new List<AIModelVersionJSON>();
    }

    public class AIModelVersionJSON
    {
        public string label { get; set; }
        public string modeltype { get; set; }
        public string structure { get; set; }
        public string sourcepath { get; set; }
        public int? trainingobjectscount { get; set; }
        public double? validationloss { get; set; }
        public double? validationmeaniou { get; set; }
        public int? epochs { get; set; }
        public string datetime { get; set; }
    }
}
