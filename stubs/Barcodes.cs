// Stand-in for the maker's framework library Brarovo.Framework.Common.Barcodes (not served by any
// registry): the barcode checks that KeyboardDriver uses to tell a scanner from a card reader.
using System.Linq;
using System.Text.RegularExpressions;

namespace Brarovo.Framework.Common.Barcodes
{
    public static class BarcodeEan13
    {
        /// <summary>13 digits whose last one is the EAN check digit.</summary>
        public static bool IsValid(string code)
        {
            if (code == null || code.Length != 13 || !code.All(char.IsDigit))
                return false;
            var sum = code.Take(12).Select((c, i) => (c - '0') * (i % 2 == 0 ? 1 : 3)).Sum();
            return (10 - sum % 10) % 10 == code[12] - '0';
        }
    }

    public static class BarcodePdf417
    {
        /// <summary>The alcohol excise mark in PDF417: 68 digits and capital letters.</summary>
        public static bool IsEgaisMark(string code) => code != null && Regex.IsMatch(code, "^[0-9A-Z]{68}$");
    }

    public static class BarcodeDataMatrix
    {
        /// <summary>The alcohol excise mark in DataMatrix: 150 digits and capital letters.</summary>
        public static bool IsEgaisMark(string code) => code != null && Regex.IsMatch(code, "^[0-9A-Z]{150}$");
    }

    public static class QrCodeFz54
    {
        /// <summary>The receipt QR query string: t, s, fn, i, fp and n parameters.</summary>
        public static bool IsValid(string code)
        {
            if (string.IsNullOrEmpty(code))
                return false;
            var keys = code.Split('&').Select(part => part.Split('=')[0]).ToList();
            return new[] { "t", "s", "fn", "i", "fp", "n" }.All(keys.Contains);
        }
    }
}
