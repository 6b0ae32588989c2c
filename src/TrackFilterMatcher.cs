using System;
using System.Linq;
using System.Text.RegularExpressions;
using log4net;
using Brarovo.Framework.Common;
using Brarovo.Framework.Common.CardProcessor;
using Brarovo.Front.Localization.Resources;

namespace Brarovo.Input.Processors.Services.Keyboard
{
    /// <summary>
    /// Сопоставитель с масками и регулярными выражениями для считывателей
    /// </summary>
    public sealed class TrackFilterMatcher
    {
        /// <summary>
        /// These are the named groups recognized in a reader regex, tried in this order; the first
        /// group that succeeds provides the capture.
        /// </summary>
        private const string TrackGroupName = "track";
        private const string TrackBinGroupName = "trackBin";
        private const string HexIdGroupName = "hexId";

        private MaskMatcher maskMatcher;
        private Regex regex;
        private KeyboardReaderDevice device;

        /// <summary>
        /// Очки за совпадение регулярки
        /// </summary>
        private const int RegexScore = 20;

        /// <summary>
        /// Очки за совпадение маски
        /// </summary>       
        private const int MaskScore = 10;

        /// <summary>
        /// Очки за совпадение префикса
        /// </summary>
        private const int PrefixScore = 1;

        /// <summary>
        /// Очки за совпадением суффикса
        /// </summary>
        private const int SuffixScore = 1;

        private static readonly ILog Log = LogFactory.Instance.GetLogger(typeof(TrackFilterMatcher));        

        private TrackFilterMatcher() { }

        /// <summary>
        /// Создает сопоставитель треков
        /// </summary>
        /// <exception cref="BrarovoException">Ошибка парсинга регулярного выражения</exception>
        /// <returns>Сопоставитель треков</returns>
        public static TrackFilterMatcher CreateFrom(KeyboardReaderDevice readerDevice)
        {
            if (readerDevice == null )
            {
                throw new ArgumentNullException(nameof(readerDevice));
            }
            // Only Mask and Regex carry a pattern; Simple mode, and Code (readers set up by the driver
            // with a prefix and suffix), validate an empty string, which they never read.
            var trackFilter = Validate(readerDevice.SetupMethod,
                readerDevice.SetupMethod == ReaderDeviceSetupMethod.Mask
                    ? readerDevice.Mask
                    : (readerDevice.SetupMethod == ReaderDeviceSetupMethod.Regex
                        ? readerDevice.Regex
                        : string.Empty));
            trackFilter.device = readerDevice;
            return trackFilter;
        }

        /// <summary>
        /// Проверяет маску на корректность
        /// </summary>
        /// <exception cref="BrarovoException">Ошибка парсинга маски</exception>
        public static void ValidateMask(string pattern)
        {
            Validate(ReaderDeviceSetupMethod.Mask, pattern);
        }

        /// <summary>
        /// Проверяет регулярное выражение на корректность
        /// </summary>
        /// <exception cref="BrarovoException">Ошибка парсинга регулярного выражения</exception>
        public static void ValidateRegex(string pattern)
        {
            Validate(ReaderDeviceSetupMethod.Regex, pattern);
        }

        /// <summary>
        /// Возвращает маршрут карты
        /// Если маршрута нет (или никакой не захвачен), то возвращает null
        /// </summary>
        /// <param name="rawData">Сырые данные</param>
        /// <param name="score">Сколько очков набрал данный фильтр</param>
        /// <returns>Маршрут карты</returns>
        public string GetCapture(string rawData, out int score)
        {
            // Returns null with a score of 0 when nothing matches.
            score = 0;
            if (device == null)
            {
                throw new InvalidOperationException($"{nameof(device)}");
            }
            if (device.SetupMethod == ReaderDeviceSetupMethod.Simple || device.SetupMethod == ReaderDeviceSetupMethod.Code)
            {
                // The length check ensures that the prefix and suffix do not overlap. Example:
                // prefix ";" and suffix "?" on ";1234?" give "1234" with a score of 2.
                if (rawData.Length >= device.Prefix.Length + device.Suffix.Length &&
                    (device.Prefix.IsNullOrEmpty() || rawData.StartsWith(device.Prefix)) &&
                    (device.Suffix.IsNullOrEmpty() || rawData.EndsWith(device.Suffix)))
                {
                    score = device.Prefix.Length + device.Suffix.Length;
                    var length = rawData.Length - device.Prefix.Length - device.Suffix.Length;
                
                    return rawData.Substring(device.Prefix.Length, length);
                }
            }
            else if (device.SetupMethod == ReaderDeviceSetupMethod.Mask)
            {
                if (maskMatcher == null)
                {
                    throw new InvalidOperationException($"{nameof(maskMatcher)} must not be null");
                }
                var capture = maskMatcher.GetCaptures(rawData).FirstOrDefault();
                score = capture != null ? MaskScore : 0;
                return capture;
            }
            else if (device.SetupMethod == ReaderDeviceSetupMethod.Regex)
            {
                if (regex != null)
                {
                    return GetCaptureRegex(rawData, out score);
                }
            }
            return null;
        }

        private static TrackFilterMatcher Validate(ReaderDeviceSetupMethod setupMethod, string pattern)
        {
            var trackFilter = new TrackFilterMatcher();

            switch (setupMethod)
            {
                case ReaderDeviceSetupMethod.Simple:
                case ReaderDeviceSetupMethod.Code:
                    break;

                case ReaderDeviceSetupMethod.Mask:
                    try
                    {
                        trackFilter.maskMatcher = new MaskMatcher(new[] { pattern }, MaskMatcherCaptureKind.TrackDataContent);
                    }
                    catch (ArgumentException)
                    {
                        // Catches only ArgumentException, then logs the pattern and rethrows as a
                        // localized BrarovoException for the setup UI.
                        Log.Error("Invalid regex pattern: \"" + pattern + "\"");
                        throw new BrarovoException(InputProcessorsLocalResources.CardProcessorInvalidMask);
                    }

                    break;

                case ReaderDeviceSetupMethod.Regex:
                    try
                    {
                        // Singleline lets '.' match newlines, so multi-track data is read as one
                        // string.
                        trackFilter.regex = new Regex(pattern, RegexOptions.Compiled | RegexOptions.Singleline);
                    }
                    catch (ArgumentException)
                    {
                        Log.Error("Invalid regex pattern: \"" + pattern + "\"");
                        throw new BrarovoException(InputProcessorsLocalResources.CardProcessorInvalidRegex);
                    }

                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            return trackFilter;
        }

        private  string GetCaptureRegex(string rawData, out int score)
        {
            if (regex == null)
            {
                throw new InvalidOperationException($"{nameof(regex)} must not be null");
            }
            score = 0;

            var match = regex.Match(rawData);
            if (!match.Success)
                return null;

            score = RegexScore;
            if (match.Groups[TrackGroupName].Success)
                return match.Groups[TrackGroupName].Value;

            if (match.Groups[TrackBinGroupName].Success)
            {
                var value = match.Groups[TrackBinGroupName].Value;
                // Turns each character's code into a byte and then into hex, so binary track data
                // becomes printable. This throws for characters above 255.
                return value.Select((t, i) => Convert.ToByte(value[i])).ToArray().ToHexString();
            }

            if (match.Groups[HexIdGroupName].Success)
                return match.Groups[HexIdGroupName].Value;

            // When the regex matches without any known named group, the whole raw input is
            // returned.
            return rawData;
        }     
    }
}
