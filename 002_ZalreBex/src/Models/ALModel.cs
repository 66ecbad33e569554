/*
 * Wraps a list of coordinates. Each is an integer X and Y point with labels, an id, an Acc string
 * and a StopAL flag. The list has no initializer, so it is null until assigned.
 */
using System.Collections.Generic;

namespace ZalreBex.Models
{
    public class ALModel
    {
        public List<ALCoordinate> Coordinates { get; set; }
    }

    public class ALCoordinate
    {
        public int X { get; set; }
        public int Y { get; set; }
        public string Label { get; set; }
        public int Id { get; set; }
        public string Acc { get; set; }
        public string ParentLabel { get; set; }
        public bool StopAL { get; set; }
    }
}
