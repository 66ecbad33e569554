/*
 * Plain data classes for AI models. A repository holds a list of models and an Online flag that
 * starts as true. Each model carries descriptive strings, object counts, validation loss and mean
 * IoU, an epoch count, a Verified flag and a list of versions that hold only a label. The
 * collection properties start as empty lists, so callers can add to them without checking for
 * null.
 */
using System.Collections.Generic;

namespace ZalreBex.Models
{
    public class AIModelRepository
    {
        public List<AIModel> AIModels { get; set; } = new List<AIModel>();

        public bool Online { get; set; } = true;
    }

    public class AIModel
    {
        public string Label { get; set; }
        public string Name { get; set; }
        public string ModelType { get; set; }
        public string Model { get; set; }
        public string WeightsName { get; set; }
        public string Structure { get; set; }
        public string SourcePath { get; set; }
        public int TrainingObjectsCount { get; set; }
        public int ValidationObjectsCount { get; set; }
        public double ValidationLoss { get; set; }
        public double ValidationMeanIoU { get; set; }
        public int Epochs { get; set; }
        public string CustomerName { get; set; }
        public string Staining { get; set; }
        public string TrainingHistory { get; set; }
        public string BaseWeights { get; set; }
        public string Files { get; set; }
        public string Datetime { get; set; }
        public bool Verified { get; set; }

        public List<AIModelVersion> Versions { get; set; } = new List<AIModelVersion>();
    }

    public class AIModelVersion
    {
        public string Label { get; set; }
    }
}
