/*
 * String identifiers for the imaging channel kinds, kept as constants so every comparison uses one
 * spelling.
 */
namespace ZalreBex.Models
{
    public static class ChannelType
    {
        public const string Brightfield = "brightfield";
        public const string Fluorescence = "fluorescence";
        public const string Lablefree = "lablefree";
    }
}
