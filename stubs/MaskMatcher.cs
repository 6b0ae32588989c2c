// Stand-in for the maker's framework library Brarovo.Framework.Common.CardProcessor (not served by any
// registry): reader masks. A mask is literal characters and the wildcards '?' (any one character),
// '*' (any run of characters) and '#' (one digit); one pair of braces {...} marks the part captured,
// and without braces the whole text is captured. A mask must match the whole input.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Brarovo.Framework.Common.CardProcessor
{
    public enum MaskMatcherCaptureKind
    {
        /// <summary>The track data content: the braced part of the mask.</summary>
        TrackDataContent
    }

    public sealed class MaskMatcher
    {
        private readonly Regex[] regexes;

        /// <exception cref="ArgumentException">A mask is empty or its braces are unbalanced, nested or repeated.</exception>
        public MaskMatcher(string[] masks, MaskMatcherCaptureKind captureKind)
        {
            if (masks == null) throw new ArgumentNullException(nameof(masks));
            if (captureKind != MaskMatcherCaptureKind.TrackDataContent) throw new ArgumentOutOfRangeException(nameof(captureKind));
            regexes = masks.Select(ToRegex).ToArray();
        }

        /// <summary>The captures of the masks that match the whole of <paramref name="rawData"/>, in mask order.</summary>
        public IEnumerable<string> GetCaptures(string rawData)
        {
            if (rawData == null) yield break;
            foreach (var regex in regexes)
            {
                var match = regex.Match(rawData);
                if (match.Success) yield return match.Groups["c"].Value;
            }
        }

        private static Regex ToRegex(string mask)
        {
            if (string.IsNullOrEmpty(mask)) throw new ArgumentException("The mask is empty.", nameof(mask));
            var pattern = new StringBuilder();
            int opened = 0, closed = 0;
            foreach (var ch in mask)
            {
                switch (ch)
                {
                    case '{':
                        if (opened++ > 0) throw new ArgumentException($"Nested or repeated braces in mask \"{mask}\".", nameof(mask));
                        pattern.Append("(?<c>");
                        break;
                    case '}':
                        if (closed++ > 0 || opened == 0) throw new ArgumentException($"Unbalanced braces in mask \"{mask}\".", nameof(mask));
                        pattern.Append(')');
                        break;
                    case '?': pattern.Append('.'); break;
                    case '*': pattern.Append(".*"); break;
                    case '#': pattern.Append("[0-9]"); break;
                    default: pattern.Append(Regex.Escape(ch.ToString())); break;
                }
            }
            if (opened != closed) throw new ArgumentException($"Unbalanced braces in mask \"{mask}\".", nameof(mask));
            var body = opened == 0 ? "(?<c>" + pattern + ")" : pattern.ToString();
            return new Regex(@"\A" + body + @"\z", RegexOptions.Singleline | RegexOptions.CultureInvariant);
        }
    }
}
