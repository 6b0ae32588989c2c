// Stand-in for the maker's framework library Brarovo.Framework.Common.CardProcessor (not served by any
// registry): masking of card data before it is logged.
namespace Brarovo.Framework.Common.CardProcessor
{
    public static class CardUtils
    {
        /// <summary>Keeps the first six and the last four characters and hides the rest.</summary>
        public static string MaskCardTrack(string track)
        {
            if (string.IsNullOrEmpty(track) || track.Length <= 10)
                return new string('*', track?.Length ?? 0);
            return track.Substring(0, 6) + new string('*', track.Length - 10) + track.Substring(track.Length - 4);
        }
    }
}
