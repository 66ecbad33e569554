/*
 * Describes an analysis request: a name, a project id and model, selected file ids, untyped
 * parameters, a preview flag, and a nested rectangle of four integers X, Y, W and H.
 */
namespace ZalreBex.Models
{
    public class InstantAnalysisConfig
    {
      public string Name { get; set; }
      public string ProjectId { get; set; }
      public string[] FileIds { get; set; }
      public object Parameters { get; set; }
      public ProjectModel Project { get; set; }
      public bool Preview { get; set; }
      public Rectangle Rect { get; set; }

      public class Rectangle
      {
        public int X { get; set; }
        public int Y { get; set; }
        public int W { get; set; }
        public int H { get; set; }
      }
    }
}
