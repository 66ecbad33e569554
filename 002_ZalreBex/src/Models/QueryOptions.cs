/*
 * Holds integer minimum and maximum X and Y values and a MaxResults count for a query.
 */
using System;

namespace ZalreBex.Models
{
    public class QueryOptions
    {
        public Int32 MinX { get; set; }
        public Int32 MaxX { get; set; }
        public Int32 MinY { get; set; }
        public Int32 MaxY { get; set; }
        public Int32 MaxResults { get; set; }
    }
}
