/*
 * Display settings for an image's channels, each with a color, an on/off flag, a Min and Max
 * range, a gamma and a name; ProjectModel.File holds one per file. NChannels is stored apart from
 * Channels, and nothing here keeps it equal to Channels.Count.
 */
using System;
using System.Collections.Generic;

namespace ZalreBex.Models
{
    public class Histogram
    {
        public class Channel
        {


            public String Color { get; set; }
            public Boolean Enabled { get; set; }
            public float Min { get; set; }
            public float Max { get; set; }
            public Single Gamma { get; set; }
            public String Name { get; set; }
        }

        public Int32 NChannels { get; set; }
        public string Scale { get; set; }
        public List<Channel> Channels { get; set; }
    }
}
