/*
 * Entity row for the AIModels table that describes a trained model: its weights, structure,
 * training and validation counts, metrics and descriptive text fields.
 */
using ZalreBex.Helpers;
using System;
using System.ComponentModel.DataAnnotations;

namespace ZalreBex.Database.Models
{
    public class AIModel
    {
        [Key]
        public Guid Id { get; set; }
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
        /// <summary>
        /// Files is plain text, not a relation to the ImageFile entity.
        /// </summary>
        public string Files { get; set; }
        /// <summary>
        /// Datetime is kept as text, and nothing here parses or checks it.
        /// </summary>
        public string Datetime { get; set; }
    }
}
