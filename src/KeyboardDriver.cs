/*
 * Sorts raw keystrokes from KeyboardInputService into hand typing and scans from card or barcode
 * readers that emulate a keyboard, and raises card-roll events for what it recognises. Each
 * service event or timer becomes a signal passed to OnSignal, which refreshes the device's cached
 * hold buffer, processes the signal under gate, and runs the service calls it collected only after
 * the lock is released. A keystroke goes either into the device's hold buffer, which is reported
 * to the service through service.HoldInput, or into the shared advisory list, which is not. Two
 * delayed signals per keystroke then decide whether the buffered keys form a track matching a
 * configured or newly inferred reader, or were typed by hand. Newer input from the same device
 * cancels the older keystroke's timers, and events are raised one at a time, in the order they
 * were scheduled.
 */
using log4net;
using Microsoft.Win32;
using Brarovo.Framework.Common;
using Brarovo.Framework.Common.Barcodes;
using Brarovo.Framework.Common.CardProcessor;
using Brarovo.Framework.Common.Log;
using Brarovo.Framework.Windows;
using Brarovo.Front.Localization.Resources;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using EventHandler = System.EventHandler;

namespace Brarovo.Input.Processors.Services.Keyboard
{
    public class KeyboardDriver : IDisposable
    {
        /// <summary>
        /// Minimum number of characters a buffer must yield before it can count as a track;
        /// GetTimeouts uses the same threshold on CharCount.
        /// </summary>
        private static readonly int MinTrackLength = 3;
        /// <summary>
        /// Characters that, when they form a leading or trailing run of scanned data, become the
        /// inferred prefix or suffix of a recommended reader device.
        /// </summary>
        private static readonly char[] PrefixAndSuffixChars = {'^', '$', '?', ';', '\r', '\n', '='};
        /// <summary>
        /// Marker for keys the layout could not translate: a KeyPacket item whose AsciiChar became
        /// this while its UnicodeChar differs.
        /// </summary>
        private static readonly char UnknownCharReplacement = '?';
        /// <summary>
        /// Card-roll timeout in milliseconds used when no non-keyboard reader supplies one, as the
        /// floor in Full mode, and as the timer value when a device's timeout is 0.
        /// </summary>
        private static readonly int DefaultCardRollTimeout = 200;
        /// <summary>
        /// Milliseconds after a manual character release during which every further key from that
        /// device is treated as manual.
        /// </summary>
        private static readonly int ManualInputElaspedTimeout = 700;
        /// <summary>
        /// Largest average PerformanceTickCounter gap per buffered item that still counts as reader
        /// speed; a larger average marks the input as hand typing.
        /// </summary>
        private static readonly double MaxTicksPerInput = 1.5;

        private static readonly ILog Log = LogFactory.Instance.GetLogger(typeof (KeyboardDriver));

        /// <summary>
        /// Default reader names keyed by reader type and connection port: First names the first
        /// such device, Second is a format string GetDefaultName fills with 2, 3 and so on. Barcode
        /// and Msr readers on a Digitizer or Unknown port share the generic name, and any pair
        /// absent from this table makes GetDefaultName throw ArgumentOutOfRangeException.
        /// </summary>
        private static readonly Dictionary<Pair<ReaderDeviceType, HardwareKeyboardDevice.ConnectionPortType>, Pair<string, string>> DeviceNames =
            new Dictionary<Pair<ReaderDeviceType, HardwareKeyboardDevice.ConnectionPortType>, Pair<string, string>> {
                {
                    Tuples.Pair(ReaderDeviceType.Barcode, HardwareKeyboardDevice.ConnectionPortType.Ps2),
                    Tuples.Pair(InputProcessorsLocalResources.Ps2BarcodeName, InputProcessorsLocalResources.Ps2BarcodeNameFormat)
                },
                {
                    Tuples.Pair(ReaderDeviceType.Barcode, HardwareKeyboardDevice.ConnectionPortType.Hid),
                    Tuples.Pair(InputProcessorsLocalResources.HidBarcodeName, InputProcessorsLocalResources.HidBarcodeNameFormat)
                },
                {
                    Tuples.Pair(ReaderDeviceType.Barcode, HardwareKeyboardDevice.ConnectionPortType.Digitizer),
                    Tuples.Pair(InputProcessorsLocalResources.BarcodeName, InputProcessorsLocalResources.BarcodeNameFormat)
                },
                {
                    Tuples.Pair(ReaderDeviceType.Barcode, HardwareKeyboardDevice.ConnectionPortType.RemoteTerminal),
                    Tuples.Pair(InputProcessorsLocalResources.RdpBarcodeName, InputProcessorsLocalResources.RdpBarcodeNameFormat)
                },
                {
                    Tuples.Pair(ReaderDeviceType.Barcode, HardwareKeyboardDevice.ConnectionPortType.Unknown),
                    Tuples.Pair(InputProcessorsLocalResources.BarcodeName, InputProcessorsLocalResources.BarcodeNameFormat)
                },
                {
                    Tuples.Pair(ReaderDeviceType.Barcode, HardwareKeyboardDevice.ConnectionPortType.Virtual),
                    Tuples.Pair(InputProcessorsLocalResources.VirtualBarcodeName, InputProcessorsLocalResources.VirtualBarcodeNameFormat)
                },
                {
                    Tuples.Pair(ReaderDeviceType.KeyboardMagDevice, HardwareKeyboardDevice.ConnectionPortType.Ps2),
                    Tuples.Pair(InputProcessorsLocalResources.Ps2KeyboardName, InputProcessorsLocalResources.Ps2KeyboardNameFormat)
                },
                {
                    Tuples.Pair(ReaderDeviceType.KeyboardMagDevice, HardwareKeyboardDevice.ConnectionPortType.Hid),
                    Tuples.Pair(InputProcessorsLocalResources.HidKeyboardName, InputProcessorsLocalResources.HidKeyboardNameFormat)
                },
                {
                    Tuples.Pair(ReaderDeviceType.KeyboardMagDevice, HardwareKeyboardDevice.ConnectionPortType.Digitizer),
                    Tuples.Pair(InputProcessorsLocalResources.DigitizerKeyboardName, InputProcessorsLocalResources.DigitizerKeyboardNameFormat)
                },
                {
                    Tuples.Pair(ReaderDeviceType.KeyboardMagDevice, HardwareKeyboardDevice.ConnectionPortType.RemoteTerminal),
                    Tuples.Pair(InputProcessorsLocalResources.RdpKeyboardName, InputProcessorsLocalResources.RdpKeyboardNameFormat)
                },
                {
                    Tuples.Pair(ReaderDeviceType.KeyboardMagDevice, HardwareKeyboardDevice.ConnectionPortType.Unknown),
                    Tuples.Pair(InputProcessorsLocalResources.KeyboardName, InputProcessorsLocalResources.KeyboardNameFormat)
                },
                {
                    Tuples.Pair(ReaderDeviceType.KeyboardMagDevice, HardwareKeyboardDevice.ConnectionPortType.Virtual),
                    Tuples.Pair(InputProcessorsLocalResources.VirtualKeyboardName, InputProcessorsLocalResources.VirtualKeyboardNameFormat)
                },
                {
                    Tuples.Pair(ReaderDeviceType.Msr, HardwareKeyboardDevice.ConnectionPortType.Ps2),
                    Tuples.Pair(InputProcessorsLocalResources.Ps2MsrName, InputProcessorsLocalResources.Ps2MsrNameFormat)
                },
                {
                    Tuples.Pair(ReaderDeviceType.Msr, HardwareKeyboardDevice.ConnectionPortType.Hid),
                    Tuples.Pair(InputProcessorsLocalResources.HidMsrName, InputProcessorsLocalResources.HidMsrNameFormat)
                },
                {
                    Tuples.Pair(ReaderDeviceType.Msr, HardwareKeyboardDevice.ConnectionPortType.Digitizer),
                    Tuples.Pair(InputProcessorsLocalResources.MsrName, InputProcessorsLocalResources.MsrNameFormat)
                },
                {
                    Tuples.Pair(ReaderDeviceType.Msr, HardwareKeyboardDevice.ConnectionPortType.RemoteTerminal),
                    Tuples.Pair(InputProcessorsLocalResources.RdpMsrName, InputProcessorsLocalResources.RdpMsrNameFormat)
                },
                {
                    Tuples.Pair(ReaderDeviceType.Msr, HardwareKeyboardDevice.ConnectionPortType.Unknown),
                    Tuples.Pair(InputProcessorsLocalResources.MsrName, InputProcessorsLocalResources.MsrNameFormat)
                },
                {
                    Tuples.Pair(ReaderDeviceType.Msr, HardwareKeyboardDevice.ConnectionPortType.Virtual),
                    Tuples.Pair(InputProcessorsLocalResources.VirtualMsrName, InputProcessorsLocalResources.VirtualMsrNameFormat)
                }
            };

        /// <summary>
        /// Each signal is a separate bit so an input's ReceivedSignals and ProcessedSignals can
        /// record several of them at once.
        /// </summary>
        [Flags]
        public enum RawSignal
        {
            /// <summary>
            /// Raised for every keystroke the service reports.
            /// </summary>
            RawInputReceived = 1 << 0,
            /// <summary>
            /// Raised for mouse activity and applied to the most recent keystroke, not to a
            /// specific one.
            /// </summary>
            RawMouseReceived = 1 << 1,
            /// <summary>
            /// Fires once the card-roll timeout after a keystroke passes with no newer keystroke
            /// from that device.
            /// </summary>
            CardRollTimedOut = 1 << 2,
            /// <summary>
            /// Fires after the device's ManualOrErrorTimeout; ProcessTimeoutSignal also counts it
            /// as CardRollTimedOut.
            /// </summary>
            ManualTimedOut = 1 << 3,
            /// <summary>
            /// Delivered through the service callback once an unresponsive UI thread becomes
            /// responsive again.
            /// </summary>
            OnUiResponsive = 1 << 4
        }

        /// <summary>
        /// How far IsValidTrack and GetMagnetTrackData may go in accepting a buffer as a track.
        /// </summary>
        private enum TrackSearchPermission
        {
            /// <summary>
            /// Stops after the length, speed and manual checks without matching any reader; used
            /// only to detect that a roll has started.
            /// </summary>
            AllowIncompleteTracks,
            /// <summary>
            /// Only a configured reader connected to this hardware can claim the track; otherwise
            /// no track.
            /// </summary>
            OnlyConfiguredDevices,
            /// <summary>
            /// A reader inferred from the data is accepted only if it has a non-empty suffix.
            /// </summary>
            AllowNewDeviceWithSuffix,
            /// <summary>
            /// A reader inferred from the data is accepted even without prefix or suffix.
            /// </summary>
            AllowNewDevice
        }

        /// <summary>
        /// The setter goes through SetSearchMode, so assigning a new mode also subscribes or
        /// unsubscribes and resets all devices.
        /// </summary>
        public ReaderDeviceSearchMode SearchMode
        {
            get { return searchMode; }
            set { SetSearchMode(value); }
        }

        /// <summary>
        /// Created on first access; the constructor subscribes to the service, so reading Instance
        /// starts input processing.
        /// </summary>
        public static KeyboardDriver Instance => instance ?? (instance = new KeyboardDriver());

        private ReaderDeviceSearchMode searchMode;
        /// <summary>
        /// Aggregate flag, true while any hardware device has a roll in progress; it makes
        /// CardRolling and CardRollCompleted fire once per overall start and end rather than per
        /// device.
        /// </summary>
        private bool cardRollInProgress;
        private bool disposed;

        /// <summary>
        /// Guards filters, hardwareDevices, the cached buffers, cardRollInProgress and the event
        /// task chain; every signal is processed while holding it.
        /// </summary>
        private readonly object gate = new object();

        private readonly KeyboardInputService service;

        private static KeyboardDriver instance;
        /// <summary>
        /// Makes Subscribe and Unsubscribe idempotent.
        /// </summary>
        private bool subscribed;
        /// <summary>
        /// Refreshed on every session switch; a remote session makes OverrideWithUseFullSearchMode
        /// return true for all devices.
        /// </summary>
        private bool isRemoteSession;

        /// <summary>
        /// Most recent keystroke from any device; mouse signals are processed against it.
        /// </summary>
        private RawInputItem lastReceivedInput;

        /// <summary>
        /// One list shared by all devices for inputs that are only observed, not held; keystrokes
        /// from different devices can interleave in it.
        /// </summary>
        private readonly List<RawInputItem> advisoryNonBlockingInputs = new List<RawInputItem>();

        /// <summary>
        /// Matchers built from reader device settings, cached per device and cleared whenever
        /// hardware or configuration changes.
        /// </summary>
        private readonly Dictionary<KeyboardReaderDevice, TrackFilterMatcher> filters = new
            Dictionary<KeyboardReaderDevice, TrackFilterMatcher>();

        /// <summary>
        /// A lazily cast sequence over the service's list, replaced on hardware changes and scanned
        /// to recompute cardRollInProgress.
        /// </summary>
        private IEnumerable<HardwareKeyboardDevice> hardwareDevices;

        /// <summary>
        /// Tail of a continuation chain; each event raise is appended so handlers run one after
        /// another in scheduling order.
        /// </summary>
        private Task raiseEventsSerialTask = Task.CompletedTask;

        internal KeyboardDriver()
        {
            service = KeyboardInputService.Instance;

            // Goes through SetSearchMode, which subscribes and resets devices only when the value
            // differs from the field's current value; the explicit Subscribe below covers the case
            // where it doesn't.
            SearchMode = ReaderDeviceSearchMode.Standard;

            Subscribe();
            UpdateIsRemoteSession();

            // Events may already arrive after Subscribe, so the device list is only assigned under
            // gate, like in Service_HardwareDevicesChanged.
            lock (gate)
            {
                // ReSharper disable once PossibleMultipleEnumeration
                hardwareDevices = service.EnumerateHardwareKeyboardDevices().Cast<HardwareKeyboardDevice>();
            }
        }

        private void SystemEvents_SessionSwitch(object sender, SessionSwitchEventArgs e)
        {
            UpdateIsRemoteSession();
        }

        private void UpdateIsRemoteSession()
        {
            // GetSystemMetrics with SM_REMOTESESSION returns non-zero inside a Remote Desktop
            // session.
            isRemoteSession = WinApi.GetSystemMetrics(WinApi.SM_REMOTESESSION) != 0;
        }

        /// <summary>
        /// Undefined detaches from all service and session events; any other mode attaches. Every
        /// actual change, in either direction, resets all devices on the service.
        /// </summary>
        private void SetSearchMode(ReaderDeviceSearchMode value)
        {
            if (searchMode == value) return;

            searchMode = value;

            if (value == ReaderDeviceSearchMode.Undefined)
            {
                Unsubscribe();
            }
            else
            {
                Subscribe();
            }

            service.ResetAllDevices();
        }

        /// <summary>
        /// Only unsubscribes and sets disposed; OnSignal, CheckCardRolled and CheckManual check the
        /// flag, so signals from already scheduled timers stop there.
        /// </summary>
        public void Dispose()
        {
            lock (gate)
            {
                if (disposed) return;

                Unsubscribe();

                disposed = true;
            }
        }

        public event EventHandler CardRolling;
        public event EventHandler CardRollCompleted;

        public event EventHandler<EventArgs<MagnetTrackData>> CardRollSucceeded;
        public event EventHandler<CardRollFailedEventArgs> CardRollFailed;

        private void ScheduleRaiseEventsSerialTask(Action action)
        {
            lock (gate)
            {
                // ContinueWith runs each action after the previous one finishes, whether or not
                // that handler threw, so a failing handler doesn't block later events.
                raiseEventsSerialTask = raiseEventsSerialTask.ContinueWith(_ => action());
            }
        }

        private void Service_RawInputReceived(object sender, EventArgs<IRawInputItem> e)
        {
            // The cast assumes the service hands out RawInputItem instances; any other
            // IRawInputItem throws InvalidCastException here.
            var item = (RawInputItem) e.Value;
            OnSignal(item, RawSignal.RawInputReceived, CancellationToken.None);
        }

        private void Service_RawMouseReceived(object sender, EventArgs<WinApi.RawMouse> e)
        {
            // Mouse input has no keystroke of its own, so it is replayed against the last
            // keystroke so that device's buffer can be released.
            if (lastReceivedInput != null)
            {
                OnSignal(lastReceivedInput, RawSignal.RawMouseReceived, CancellationToken.None);
            }
        }

        private void Service_HardwareDevicesChanged(object sender, EventArgs<IReadOnlyList<IHardwareKeyboardDevice>> e)
        {
            lock (gate)
            {
                // Cached matchers are dropped together with the device list; GetTrackFilterMatcher
                // rebuilds them on demand.
                filters.Clear();
                hardwareDevices = e.Value.Cast<HardwareKeyboardDevice>();
            }
        }

        private void Service_ConfigChanged(object sender, EventArgs<IReaderDevicesConfig> e)
        {
            lock (gate)
            {
                Log.Info($"{nameof(Service_ConfigChanged)}");
                // Matchers are built from reader device settings, so a config change invalidates
                // every cached one.
                filters.Clear();
            }
        }

        /// <summary>
        /// Marks the device as rolling; CardRolling is raised only on the transition from no device
        /// rolling to one.
        /// </summary>
        private void OnCardRolling(HardwareKeyboardDevice hardwareDevice)
        {
            lock (gate)
            {
                hardwareDevice.CardRollInProgress = true;

                if (cardRollInProgress) return;

                Log.Trace("OnCardRolling");

                ScheduleRaiseEventsSerialTask(() => CardRolling?.Invoke(this, System.EventArgs.Empty));

                cardRollInProgress = true;
            }
        }

        /// <summary>
        /// CardRollCompleted is raised only if a roll was in progress and no other device is still
        /// rolling. Example: devices A and B rolling; A completes, B still rolls, nothing is
        /// raised; B completes, the event fires.
        /// </summary>
        private void OnCardCompleted(HardwareKeyboardDevice hardwareDevice)
        {
            Log.Trace("OnCardCompleted");

            lock (gate)
            {
                hardwareDevice.CardRollInProgress = false;

                if (!cardRollInProgress) return;

                cardRollInProgress = hardwareDevices.Any(hd => hd.CardRollInProgress);

                if (cardRollInProgress) return;

                ScheduleRaiseEventsSerialTask(() => CardRollCompleted?.Invoke(this, System.EventArgs.Empty));
            }
        }

        /// <summary>
        /// Raises CardRollSucceeded for every recognised track; only a masked form of Track2 is
        /// logged.
        /// </summary>
        private void OnCardRollSucceeded(MagnetTrackData trackData, HardwareKeyboardDevice hardwareDevice)
        {
            Log.Debug($"{nameof(OnCardRollSucceeded)}: {CardUtils.MaskCardTrack(trackData.Track2)}, reader={trackData.ReaderDevice?.Name}");

            lock (gate)
            {
                hardwareDevice.CardRollInProgress = false;

                ScheduleRaiseEventsSerialTask(() => CardRollSucceeded?.Invoke(this, new EventArgs<MagnetTrackData>(trackData)));

                // Unlike OnCardCompleted, success never raises CardRollCompleted, even when this
                // was the last rolling device; the aggregate flag is only recomputed.
                cardRollInProgress = hardwareDevices.Any(hd => hd.CardRollInProgress);
            }
        }

        private void OnCardRollFailed(CardRollFailedEventArgs e, HardwareKeyboardDevice hardwareDevice)
        {
            Log.Debug($"{nameof(OnCardRollFailed)}: {e.Message}");

            lock (gate)
            {
                hardwareDevice.CardRollInProgress = false;

                // Raised for every failure, with the same aggregate recompute as on success.
                ScheduleRaiseEventsSerialTask(() => CardRollFailed?.Invoke(this, e));

                cardRollInProgress = hardwareDevices.Any(hd => hd.CardRollInProgress);
            }
        }

        /// <summary>
        /// Picks the first name no configured keyboard device already uses: number 1 takes the
        /// plain name, higher numbers use the format. Example: if the plain name is taken but the
        /// name formatted with 2 is free, that one is returned after two passes.
        /// </summary>
        private string GetDefaultName(ReaderDeviceType type, HardwareKeyboardDevice hardwareDevice)
        {
            var pair = Tuples.Pair(type, hardwareDevice.ConnectionPort);
            Pair<string, string> format;
            if (!DeviceNames.TryGetValue(pair, out format))
            {
                // Raised for any type and port pair not listed in DeviceNames.
                throw new ArgumentOutOfRangeException();
            }
            var number = 0;
            string deviceName;
            do
            {
                number++;
                deviceName = number == 1 ? format.First : string.Format(format.Second, number);
            } while (!service.ReaderDevicesConfig.KeyboardDevices.All(readerDevice => readerDevice.Name != deviceName));
            return deviceName;
        }

        /// <summary>
        /// A keyboard entry with no prefix, suffix, mask or regex and a 200 ms intercharacter
        /// timeout, named after its port; used when manual input comes from unregistered hardware.
        /// </summary>
        private KeyboardReaderDevice CreateRecommendedKeyboardDevice(IHardwareKeyboardDevice hardwareDevice)
        {
            return new KeyboardReaderDevice
            {
                Id = Guid.NewGuid(),
                Type = ReaderDeviceType.KeyboardMagDevice,
                IsAutoSettings = true,
                Name = GetDefaultName(ReaderDeviceType.KeyboardMagDevice, (HardwareKeyboardDevice)hardwareDevice),
                DeviceId = hardwareDevice.HardwareId,
                DeviceName = hardwareDevice.DeviceDescription,
                Prefix = string.Empty,
                Suffix = string.Empty,
                Mask = string.Empty,
                Regex = string.Empty,
                IntercharacterTimeout = 200,
                SetupMethod = ReaderDeviceSetupMethod.Code
            };
        }

        /// <summary>
        /// Infers a reader device from one scan: leading and trailing runs of PrefixAndSuffixChars
        /// become prefix and suffix, and the data's shape picks Msr or Barcode. The returned track
        /// is what a matcher for the new device captures from the same data.
        /// </summary>
        private KeyboardReaderDevice CreateRecommendedReaderDevice(IHardwareKeyboardDevice hardwareDevice, string rawData,
            out string track)
        {
            var keyboardReaderDevice = new KeyboardReaderDevice
            {
                Id = Guid.NewGuid(),
                DeviceId = hardwareDevice.HardwareId,
                IsAutoSettings = true,
                DeviceName = hardwareDevice.DeviceDescription,
                CaseConversion = Brarovo.Framework.Common.CardProcessor.ReaderDeviceCaseConversion.DoNotConvert,
                Mask = string.Empty,
                Regex = string.Empty,
                SetupMethod = ReaderDeviceSetupMethod.Code
            };

            // Example: for ";1234=5678?\r", leftChars is ";" and rightChars is "?\r"; the inner
            // '=' stops neither run. Data made only of these characters puts the whole string in
            // both arrays.
            var leftChars = rawData.TakeWhile(c => PrefixAndSuffixChars.Contains(c)).ToArray();
            var rightChars = rawData.Reverse().TakeWhile(c => PrefixAndSuffixChars.Contains(c)).Reverse().ToArray();

            // With a trailing terminator the inferred timeout is 0, so the device can be checked
            // on every key (see ProcessRawInputReceivedSignal); without one, 200 ms of silence
            // ends the scan.
            keyboardReaderDevice.IntercharacterTimeout = rightChars.Any() ? (uint) 0 : (uint) 200;

            //Если текст не является валидными данными отправляемыми внешними ридерами,
            //выясним что перед нами :
            //  1. Штрихкод (с суффиксом и префиксом)
            //  2. Клавиатурный магнитный ридер (с суффиксом и префиксом)
            //  3. Просто штрихкод

            if (!(BarcodeEan13.IsValid(rawData) || BarcodePdf417.IsEgaisMark(rawData) ||
                  BarcodeDataMatrix.IsEgaisMark(rawData) || QrCodeFz54.IsValid(rawData)))
            {
                // Card-track markers: a leading '^' or ';', a trailing '?', or '=' anywhere. For
                // ";1234=5678?\r" all but the first apply, giving an Msr with prefix ";" and
                // suffix "?\r".
                if (leftChars.Contains('^') || leftChars.Contains(';') ||
                    rightChars.Contains('?') || rawData.Contains('='))
                {
                    keyboardReaderDevice.Type = ReaderDeviceType.Msr;
                    keyboardReaderDevice.Prefix = new string(leftChars);
                    keyboardReaderDevice.Suffix = new string(rightChars);
                }
                else
                {
                    // Anything without track markers is taken as a barcode, keeping whatever
                    // prefix and suffix runs were found.
                    keyboardReaderDevice.Type = ReaderDeviceType.Barcode;
                    keyboardReaderDevice.Prefix = new string(leftChars);
                    keyboardReaderDevice.Suffix = new string(rightChars);
                }
            }
            else
            {
                //Раз мы смогли распознать штрихкод - то вероятнее всего это он.
                keyboardReaderDevice.Type = ReaderDeviceType.Barcode;
                // A recognised barcode keeps its inferred prefix and suffix as well.
                keyboardReaderDevice.Prefix = new string(leftChars);
                keyboardReaderDevice.Suffix = new string(rightChars);
            }

            // The name is chosen only after the type is known because DeviceNames is keyed by
            // type.
            keyboardReaderDevice.Name = GetDefaultName(keyboardReaderDevice.Type, (HardwareKeyboardDevice) hardwareDevice);
            int captureLength;
            // The capture length is discarded; only the captured text is returned.
            track = TrackFilterMatcher.CreateFrom(keyboardReaderDevice).GetCapture(rawData, out captureLength);
            return keyboardReaderDevice;
        }

        private void GetOrAddKeyboard(HardwareKeyboardDevice hardwareDevice, out KeyboardReaderDevice keyboard,
            out bool isNewKeyboard)
        {
            isNewKeyboard = false;

            // Only a KeyboardMagDevice already bound to this hardware counts; a created one is not
            // added to the config here, and isNewKeyboard tells the caller to announce it.
            keyboard = service.ReaderDevicesConfig.KeyboardDevices.FirstOrDefault(
                device => device.Type == ReaderDeviceType.KeyboardMagDevice &&
                          hardwareDevice.IsConnectedTo(device.DeviceId));

            if (keyboard != null) return;

            isNewKeyboard = true;

            keyboard = CreateRecommendedKeyboardDevice(hardwareDevice);
        }

        /// <summary>
        /// Tries every configured Barcode or Msr reader bound to this hardware and keeps the one
        /// whose matcher captures the most; if none matches, falls back to inferring a new reader
        /// as the permission allows. Returns null when nothing is acceptable.
        /// </summary>
        private MagnetTrackData GetMagnetTrackData(HardwareKeyboardDevice device,
            TrackSearchPermission trackSearchPermission, string rawData, string rawDataInSandBox)
        {
            var maxMatchedCount = 0;
            KeyboardReaderDevice targetDevice = null;
            var caseConvertedTrack = string.Empty;
            var captureTrack = string.Empty;

            foreach (var readerDevice in service.ReaderDevicesConfig.KeyboardDevices)
            {
                // Readers bound to other hardware are skipped.
                if (!device.IsConnectedTo(readerDevice.DeviceId))
                {
                    continue;
                }

                // Keyboard entries describe hand typing and are never matched as readers.
                if (readerDevice.Type != ReaderDeviceType.Barcode &&
                    readerDevice.Type != ReaderDeviceType.Msr)
                    continue;

                // Each reader sees the data converted by its own CaseConversion, so one scan can
                // match differently per reader.
                caseConvertedTrack = ReaderDeviceCaseConversion(readerDevice, rawData, rawDataInSandBox);

                int matchedCount;
                var currentCaptureText = GetTrackFilterMatcher(readerDevice).GetCapture(caseConvertedTrack, out matchedCount);

                // A reader whose filter captures nothing is no candidate at all.
                if (currentCaptureText.IsNullOrEmpty())
                    continue;

                // The first reader with a capture is taken whatever its count; later ones replace
                // it only with a strictly larger matchedCount, so on a tie the reader earlier in
                // the config wins.
                if (matchedCount > maxMatchedCount || targetDevice == null)
                {
                    // For a reader set up by Code, a device is inferred again from the converted
                    // data; if its prefix or suffix differs from the reader's, the reader is
                    // dropped even though its filter matched.
                    if (readerDevice.SetupMethod == ReaderDeviceSetupMethod.Code)
                    {
                        string newDeviceTrack;
                        var newDevice = CreateRecommendedReaderDevice(device, caseConvertedTrack, out newDeviceTrack);
                        if (newDevice.SetupMethod == ReaderDeviceSetupMethod.Code &&
                            (newDevice.Prefix != readerDevice.Prefix || newDevice.Suffix != readerDevice.Suffix))
                        {
                            // New device is not the same as current device because of prefix and suffix.
                            // Don't track match of current reader anymore.
                            continue;
                        }
                    }

                    maxMatchedCount = matchedCount;
                    targetDevice = readerDevice;
                    captureTrack = currentCaptureText;
                }
            }

            if (targetDevice != null)
            {
                // The track text is reconverted for the chosen reader, since caseConvertedTrack
                // holds the conversion of the last reader looped over.
                return new MagnetTrackData(targetDevice, ReaderDeviceCaseConversion(targetDevice, rawData, rawDataInSandBox),
                    string.Empty, captureTrack, string.Empty);
            }

            // No configured reader matched and none may be inferred.
            if (trackSearchPermission == TrackSearchPermission.OnlyConfiguredDevices)
            {
                return null;
            }

            // Inferred from the unconverted rawData; captureTrack now holds that device's capture.
            var targetRecommendedDevice = CreateRecommendedReaderDevice(device, rawData, out captureTrack);

            // Under AllowNewDeviceWithSuffix, data without a trailing terminator is not trusted as
            // a scan.
            if (trackSearchPermission == TrackSearchPermission.AllowNewDeviceWithSuffix &&
                string.IsNullOrEmpty(targetRecommendedDevice.Suffix))
            {
                return null;
            }

            caseConvertedTrack = ReaderDeviceCaseConversion(targetRecommendedDevice, rawData, rawDataInSandBox);
            return new MagnetTrackData(targetRecommendedDevice, caseConvertedTrack, string.Empty, captureTrack,
                string.Empty);
        }

        private TrackFilterMatcher GetTrackFilterMatcher(KeyboardReaderDevice device)
        {
            lock (gate)
            {
                // Built on first use per device and reused until Service_HardwareDevicesChanged or
                // Service_ConfigChanged clears the cache.
                var filter = filters.GetOrDefault(device);

                if (filter == null)
                {
                    filter = TrackFilterMatcher.CreateFrom(device);
                    filters.Add(device, filter);
                }

                return filter;
            }
        }

        /// <summary>
        /// Derives the two timers for the device. CardRolledTimeout is the largest intercharacter
        /// timeout of its non-keyboard readers, or 200 with none; examples: readers with 0 and 50
        /// give 50, only keyboards give 200.
        /// </summary>
        private void GetTimeouts(HardwareKeyboardDevice device)
        {
            device.CardRolledTimeout =
                device.ConnectedDevices.Where(item => item.Type != ReaderDeviceType.KeyboardMagDevice)
                    .Select(item => (int) item.IntercharacterTimeout)
                    .DefaultIfEmpty(DefaultCardRollTimeout)
                    .Max();
            // Full mode never waits less than DefaultCardRollTimeout for a scan to end.
            if (searchMode == ReaderDeviceSearchMode.Full)
            {
                device.CardRolledTimeout = Math.Max(DefaultCardRollTimeout, device.CardRolledTimeout);
            }
            // Ambiguous devices wait longer the more items are held: up to 6 items gives 70 ms, up
            // to 12 gives 200 ms, more gives 400 ms; clearly classified devices wait 1000 ms.
            if (IsAmbigiousReader(device))
            {
                if (device.HoldBufferCached.Count <= 6) device.ManualOrErrorTimeout = 70;
                else if (device.HoldBufferCached.Count <= 12) device.ManualOrErrorTimeout = 200;
                else device.ManualOrErrorTimeout = 400;
            }
            else
            {
                device.ManualOrErrorTimeout = 1000;
            }

            // Once 3 or more characters are buffered, the manual check can't fire before the
            // card-roll check. Example: ambiguous device, 8 items, 5 characters, CardRolledTimeout
            // 300: 200 becomes 300.
            if (device.CharCount >= MinTrackLength)
            {
                device.ManualOrErrorTimeout = Math.Max(device.ManualOrErrorTimeout, device.CardRolledTimeout);
            }
        }

        private double CalcTicksPerInput(IList<RawInputItem> buffer, RawInputItem lastInput)
        {
            // With fewer than three buffered items the rate isn't judged; 0 passes every
            // MaxTicksPerInput test.
            if (buffer.Count < 3) return 0;

            // Missing counters count as 0. Example: first item at 100, lastInput fifth in the
            // buffer at 110: 10 ticks over 5 items gives 2, above 1.5.
            var ticksTotal = lastInput.PerformanceTickCounter.GetValueOrDefault() - buffer.First().PerformanceTickCounter.GetValueOrDefault();
            var index = buffer.IndexOf(lastInput);
            // If lastInput isn't buffered, the whole buffer is the divisor.
            var count = index < 0 ? buffer.Count : index + 1;

            return (double) ticksTotal/count;
        }

        /// <summary>
        /// True in Full mode, on a remote session or non-HID, non-virtual port, with no configured
        /// devices, or with two or more devices that are neither all keyboards nor all readers.
        /// </summary>
        private bool IsAmbigiousReader(HardwareKeyboardDevice device)
        {
            return SearchMode == ReaderDeviceSearchMode.Full ||
                   OverrideWithUseFullSearchMode(device) ||
                   device.ConnectedDevices.Count == 0 ||
                   device.ConnectedDevices.Count >= 2 &&
                   !device.IsKeyboardsAll &&
                   !device.IsReadersAll;
        }

        /// <summary>
        /// Judges the buffer up to lastInput; returns false when lastInput isn't buffered.
        /// errorDescription can be set even when true is returned, and trackData stays null under
        /// AllowIncompleteTracks.
        /// </summary>
        private bool IsValidTrack(IList<RawInputItem> buffer, RawInputItem lastInput, TrackSearchPermission trackSearchPermission,
            out MagnetTrackData trackData, out string errorDescription)
        {
            trackData = null;
            errorDescription = string.Empty;

            var index = buffer.IndexOf(lastInput);
            if (index < 0) return false;

            // Only items up to and including lastInput form the candidate track.
            var track = buffer.Take(index + 1).ToList();
            var device = lastInput.Device;

            // A single manual item disqualifies the whole candidate.
            if (track.Any(item => item.IsManualOnly))
                return false;

            // A larger average gap than MaxTicksPerInput reads as hand typing.
            if (CalcTicksPerInput(buffer, lastInput) > MaxTicksPerInput)
                return false;

            // NB: CharCode and AsciiChar healthy checks for prevent 'Hi_Surrogate' chars giving through filters !
            var rawData = track.Aggregate(string.Empty, (current, item) => item.CharCode <= 0 ? current : current + item.CharCode);

            // The rawData built above skips items whose CharCode is 0 or below, so such items
            // don't count toward the three-character minimum.
            if (rawData.Length < MinTrackLength)
                return false;

            // Returns true with trackData null; CheckCardRolling only needs to know a roll has
            // plausibly begun.
            if (trackSearchPermission == TrackSearchPermission.AllowIncompleteTracks)
                return true;

            // An untranslatable character records an unknown-layout error, but matching continues;
            // if a track is found, CheckCardRolled reports the error instead.
            if (track.Any(item => item.VirtualKeyCode == WinApi.VirtualKeyCode.KeyPacket && item.AsciiChar == UnknownCharReplacement && item.UnicodeChar != UnknownCharReplacement))
            {
                errorDescription = InputProcessorsLocalResources.ErrorUnknownLayout;
            }

            // The sandbox translation matters only to readers whose CaseConversion is Sandbox.
            var rawDataSandbox = MessageTranslator.TranslateInSandbox(track);
            trackData = GetMagnetTrackData(device, trackSearchPermission, rawData, rawDataSandbox);
            return trackData != null;

        }

        /// <summary>
        /// Returns true as soon as any heuristic says the key was typed by hand; a true result
        /// sticks to the input via IsManualOnly.
        /// </summary>
        private bool CheckManualOnly(RawInputItem input)
        {
            if (input.IsManualOnly)
                return true;

            // A key-up follows its own key-down: if that was manual or had handlers, the release
            // is manual too.
            if (!input.IsKeyDown && input.ReverseInput != null && (input.ReverseInput.IsManualOnly || input.ReverseInput.Handlers.Any()))
                    return true;

            // Several keys held at once count as manual on every port except HID.
            if (input.PressedKeysCount > 1 && input.Device.ConnectionPort != HardwareKeyboardDevice.ConnectionPortType.Hid)
                return true;

            var device = input.Device;
            // For 700 ms after ReleaseInputAsManual restarts this stopwatch, every key from the
            // device stays manual.
            if (device.ManualInputElasped.IsRunning && device.ManualInputElasped.ElapsedMilliseconds < ManualInputElaspedTimeout)
                return true;

            var buffer = GetCheckBuffer(input);

            // Typing slower on average than MaxTicksPerInput is manual.
            if (CalcTicksPerInput(buffer, input) > MaxTicksPerInput)
                return true;

            // The entry before the newest one in ReceivedInputs, taken as the key preceding this
            // one.
            var last = device.ReceivedInputs.SkipLast(1).LastOrDefault();
            if (last != null)
            {
                // Ctrl down followed by a key with no Ctrl-to-character mapping is a shortcut.
                if (last.IsKeyDown &&
                    last.VirtualKeyCode == WinApi.VirtualKeyCode.Control &&
                    !Keys.VkCodesWithControlToChar.TryGetValue(input.VirtualKeyCode, out _))
                    return true;

                // A non-toggle modifier released right after its own press counts as manual, Shift
                // excepted.
                if (
                    !input.IsKeyDown &&
                    input.IsNoToggleModifier &&
                    RawInputItem.IsReverse(input, last) &&
                    input.VirtualKeyCode != WinApi.VirtualKeyCode.Shift)
                    return true;

                // A second key-down of the same non-toggle modifier, as auto-repeat produces,
                // counts as manual.
                if (input.IsKeyDown &&
                    last.IsKeyDown &&
                    input.VirtualKeyCode == last.VirtualKeyCode &&
                    input.IsNoToggleModifier)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Flags the start of a roll once the buffer passes the length, speed and manual checks; a
        /// device already rolling is not rechecked.
        /// </summary>
        private void CheckCardRolling(RawInputItem input)
        {
            lock (gate)
            {
                if (input.Device.CardRollInProgress) return;

                var buffer = GetCheckBuffer(input);
                var lastInput = buffer.LastOrDefault();
                if (lastInput == null) return;

                string error;
                MagnetTrackData magnetTrackData;

                if (IsValidTrack(buffer, lastInput, TrackSearchPermission.AllowIncompleteTracks, out magnetTrackData,
                    out error))
                {
                    OnCardRolling(input.Device);
                }
            }
        }

        /// <summary>
        /// Tries to release the buffer as a recognised track. ignoreCardRollTimeout marks the
        /// per-keystroke check for devices whose timeout is 0; otherwise this runs from the
        /// card-roll timer.
        /// </summary>
        private void CheckCardRolled(RawInputItem input, bool ignoreCardRollTimeout, ref List<Action> nonBlockingActions)
        {
            if (disposed) return;

            if (input.IsManualOnly) return;

            if (ignoreCardRollTimeout)
            {
                // Per keystroke, a track is only judged once every key is released and no
                // non-toggle modifier is active.
                if (input.PressedKeysCount != 0) return;
                if ((input.DeviceModifiers & KeyModifiers.NoToggleModifiers) != 0) return;
            }

            var buffer = GetCheckBuffer(input);
            if (!buffer.Contains(input)) return;

            var lastInput = buffer.LastOrDefault();
            if (lastInput == null) return;

            // Input with Alt, Ctrl or Win held is never taken as reader data.
            if ((input.DeviceModifiers & KeyModifiers.Menu) != 0 ||
                (input.DeviceModifiers & KeyModifiers.Control) != 0 ||
                (input.DeviceModifiers & KeyModifiers.Win) != 0)
                return;

            // On the timer path only the newest buffered item judges the buffer; an older item's
            // check is left to its successor.
            if (!ignoreCardRollTimeout && lastInput != input)
                return;

            // Without access the keys are handed back unrecognised and this input's timers are
            // stopped.
            if (!input.Device.HasAccess(this))
            {
                CancelCheckBufferSignal(input);
                ReleaseInputSilently(input, ref nonBlockingActions);
                return;
            }

            string error;
            MagnetTrackData trackData;
            var trackSearchPermission = GetTrackSearchPermission(input, ignoreCardRollTimeout);

            if (!IsValidTrack(buffer, input, trackSearchPermission, out trackData, out error))
                return;

            // Cancelling here makes CheckBuffer and pending timers skip this input, so the manual
            // check can't release the same keys again.
            CancelCheckBufferSignal(input);

            if (input.IsInHoldBuffer)
            {
                if (string.IsNullOrEmpty(error))
                {
                    // resetDevice is true only on the timer path, which clears the whole buffer
                    // and resets the device; the per-keystroke path trims it with
                    // KeyboardBuffer.RemoveUntil.
                    ReleaseInputAsCardRolled(input, !ignoreCardRollTimeout, trackData, ref nonBlockingActions);
                }
                else
                {
                    ReleaseInputAsError(input, error, ref nonBlockingActions);
                }
            }
            else if (input.IsInAdvisoryBuffer)
            {
                // A track found among advisory inputs, which were never held, is reported with
                // ErrorReaderConfig instead of as a scan.
                ReleaseInputAsError(input, InputProcessorsLocalResources.ErrorReaderConfig, ref nonBlockingActions);
            }
        }

        /// <summary>
        /// Marks the input and every item in its buffer handled, discards the buffer, and raises
        /// CardRollFailed; for the hold buffer the service release and device reset are deferred to
        /// nonBlockingActions.
        /// </summary>
        private void ReleaseInputAsError(RawInputItem input, string errorDescription, ref List<Action> nonBlockingActions)
        {
            input.Handled = true;

            var buffer = input.IsInHoldBuffer ? input.Device.HoldBufferCached : advisoryNonBlockingInputs;

            foreach (var item in buffer)
            {
                item.Handled = true;
            }

            if (input.IsInHoldBuffer)
            {
                nonBlockingActions.Add(() =>
                {
                    // Passes true with no reader device, then resets the device.
                    service.ReleaseInput(this, input, true, null);
                    service.ResetDevice(input.Device);
                });

                // The cached copy is cleared at once; UpdateHoldBufferAndTimeouts reloads it from
                // the service after the deferred actions run.
                input.Device.HoldBufferCached.Clear();
            }
            else if (input.IsInAdvisoryBuffer)
            {
                advisoryNonBlockingInputs.Clear();
            }
            OnCardRollFailed(new CardRollFailedEventArgs(errorDescription), input.Device);
        }

        /// <summary>
        /// Marks the whole buffer handled, removes it fully or up to the input, and for held input
        /// defers the service calls before raising CardRollSucceeded.
        /// </summary>
        private void ReleaseInputAsCardRolled(RawInputItem input, bool resetDevice, MagnetTrackData trackData, ref List<Action> nonBlockingActions)
        {
            input.Handled = true;

            IList<RawInputItem> buffer;
            if (input.IsInHoldBuffer)
            {
                buffer = input.Device.HoldBufferCached;
            }
            else
            {
                buffer = advisoryNonBlockingInputs;
            }

            foreach (var item in buffer)
            {
                item.Handled = true;
            }

            if (resetDevice)
            {
                buffer.Clear();
            }
            else
            {
                KeyboardBuffer.RemoveUntil(buffer, input);
            }

            if (input.IsInHoldBuffer)
            {
                // A reader not among the device's connected readers, such as one just inferred by
                // CreateRecommendedReaderDevice, is announced to the service before input is
                // released with it.
                if (trackData.ReaderDevice != null && input.Device.ConnectedDevices.All(reader => reader != trackData.ReaderDevice))
                {
                    Log.Info($"New device found: {trackData.ReaderDevice.Name}, type={trackData.ReaderDevice.Type}, " +
                             $"hardwareId={trackData.ReaderDevice.DeviceId}");
                    nonBlockingActions.Add(() => service.NotifyDeviceFound(this, trackData.ReaderDevice));
                }

                // Deferred calls run in list order: announcement, release with the reader, then
                // reset.
                nonBlockingActions.Add(() => service.ReleaseInput(this, input, true, trackData.ReaderDevice));

                if (resetDevice)
                {
                    nonBlockingActions.Add(() => service.ResetDevice(input.Device));
                }

                OnCardRollSucceeded(trackData, input.Device);
            }
            else if (input.IsInAdvisoryBuffer)
            {
                OnCardCompleted(input.Device);
            }
        }

        /// <summary>
        /// Runs on the manual timer: releases the buffer as typed input, as manual when a keyboard
        /// may be added and silently otherwise, ending at the matching key-up so a down/up pair
        /// isn't split.
        /// </summary>
        private void CheckManual(RawInputItem input, ref List<Action> nonBlockingActions)
        {
            if (disposed) return;

            var buffer = GetCheckBuffer(input);
            var lastInput = buffer.LastOrDefault();
            if (lastInput == null) return;

            // An input no longer buffered, or a device without access, releases whatever is still
            // held up to the last buffered item.
            if (!buffer.Contains(input))
            {
                CancelCheckBufferSignal(input);
                ReleaseInputSilently(lastInput, ref nonBlockingActions);
                return;
            }

            if (!input.Device.HasAccess(this))
            {
                CancelCheckBufferSignal(input);
                ReleaseInputSilently(lastInput, ref nonBlockingActions);
                return;
            }

            var manualOnly = buffer.LastOrDefault(item => item.IsManualOnly);
            // With no manual item and a newer buffered input, that input's own timer will decide.
            if (manualOnly == null && lastInput != input) return;

            CancelCheckBufferSignal(input);

            // Example: buffer [A, B, C] where B is manual-only and the input is A: B comes later,
            // so release runs up to B's matching key-up.
            var manualInput = manualOnly != null && buffer.IndexOf(manualOnly) > buffer.IndexOf(input) ? manualOnly : input;

            if (AllowAddKeyboard(input))
            {
                ReleaseInputAsManual(GetNextMatchingInput(buffer, manualInput), ref nonBlockingActions);
            }
            else
            {
                ReleaseInputSilently(GetNextMatchingInput(buffer, manualInput), ref nonBlockingActions);   
            }
        }

        /// <summary>
        /// Applies the reader's CaseConversion; Sandbox returns the separately translated text
        /// instead. An unknown setting throws.
        /// </summary>
        private static string ReaderDeviceCaseConversion(KeyboardReaderDevice device, string rawData,
            string rawDataInSandbox)
        {
            switch (device.CaseConversion)
            {
                case Brarovo.Framework.Common.CardProcessor.ReaderDeviceCaseConversion.Upper:
                    return rawData.ToUpperInvariant();
                case Brarovo.Framework.Common.CardProcessor.ReaderDeviceCaseConversion.Lower:
                    return rawData.ToLowerInvariant();
                case Brarovo.Framework.Common.CardProcessor.ReaderDeviceCaseConversion.DoNotConvert:
                    return rawData;
                case Brarovo.Framework.Common.CardProcessor.ReaderDeviceCaseConversion.Sandbox:
                    return rawDataInSandbox;
            }
            throw new ArgumentOutOfRangeException();
        }

        /// <summary>
        /// Releases the buffer up to lastInput as typing from a keyboard device, creating and
        /// announcing one if the hardware has none; input not in the buffer only restarts the
        /// manual stopwatch.
        /// </summary>
        private void ReleaseInputAsManual(RawInputItem lastInput, ref List<Action> nonBlockingActions)
        {
            lastInput.Handled = true;

            var buffer = lastInput.IsInHoldBuffer ? lastInput.Device.HoldBufferCached : advisoryNonBlockingInputs;
            var wasMatch = buffer.Contains(lastInput);
            // A released letter or digit, among buffered items or the input itself when
            // unbuffered, opens the 700 ms manual window in CheckManualOnly.
            if (wasMatch ? buffer.Any(IsChar) : IsChar(lastInput))
            {
                lastInput.Device.ManualInputElasped.Restart();
            }

            if (!wasMatch) return;

            // Manual release ends any roll this device had started.
            OnCardCompleted(lastInput.Device);

            if (lastInput.IsInHoldBuffer)
            {
                KeyboardReaderDevice keyboard;
                bool isNewKeyboard;
                GetOrAddKeyboard(lastInput.Device, out keyboard, out isNewKeyboard);
                if (isNewKeyboard)
                {
                    nonBlockingActions.Add(() => service.NotifyDeviceFound(this, keyboard));
                    Log.Info($"New keyboard found: id={keyboard.DeviceId}");
                }
                // Released with the false flag and the found or created keyboard device, after any
                // announcement.
                nonBlockingActions.Add(() => service.ReleaseInput(this, lastInput, false, keyboard));
            }
            KeyboardBuffer.RemoveUntil(buffer, lastInput);
        }

        /// <summary>
        /// Releases the buffer up to lastInput with no reader device attached and ends the device's
        /// roll; does nothing if the input isn't buffered.
        /// </summary>
        private void ReleaseInputSilently(RawInputItem lastInput, ref List<Action> nonBlockingActions)
        {
            var buffer = lastInput.IsInHoldBuffer ? lastInput.Device.HoldBufferCached : advisoryNonBlockingInputs;
            if (!buffer.Contains(lastInput)) return;

            OnCardCompleted(lastInput.Device);

            if (lastInput.IsInHoldBuffer)
            {
                nonBlockingActions.Add(() => service.ReleaseInput(this, lastInput, false, null));
            }

            KeyboardBuffer.RemoveUntil(buffer, lastInput);
        }

        /// <summary>
        /// Moves a buffered key-down to the last item FindMatchingUpDown returns, falling back to
        /// the key-down itself; unbuffered inputs and key-ups are returned unchanged.
        /// </summary>
        private static RawInputItem GetNextMatchingInput(IList<RawInputItem> buffer, RawInputItem lastInput)
        {
            if (!buffer.Contains(lastInput))
                return lastInput;

            if (!lastInput.IsKeyDown)
                return lastInput;

            return KeyboardBuffer.FindMatchingUpDown(buffer, lastInput).LastOrDefault() ?? lastInput;
        }

        /// <summary>
        /// Counts only letters or digits whose corrected virtual key is alphanumeric, so characters
        /// produced by punctuation keys don't open the manual window.
        /// </summary>
        private static bool IsChar(RawInputItem item)
        {
            return char.IsLetterOrDigit(item.CharCode) && Keys.IsAlphaNumericVirtualCode(item.CorrectedVirtualKeyCode);
        }

        private void UpdateHoldBufferAndTimeouts(HardwareKeyboardDevice device)
        {
            // Read from the service outside the lock; only the cached copy and derived values are
            // swapped in under gate.
            var buffer = service.GetHoldBuffer(this, device).Cast<RawInputItem>().ToList();

            lock (gate)
            {
                device.HoldBufferCached = buffer;
                // Items with a character, compared to MinTrackLength in GetTimeouts.
                device.CharCount = device.HoldBufferCached.Count(item => item.CharCode != 0);

                GetTimeouts(device);
            }
        }

        /// <summary>
        /// True for remote sessions and for every port except HID and Virtual, such as PS/2,
        /// digitizer, RDP or unknown.
        /// </summary>
        private bool OverrideWithUseFullSearchMode(IHardwareKeyboardDevice device)
        {
            if (isRemoteSession)
            {
                return true;
            }

            var connectionPort = ((HardwareKeyboardDevice) device).ConnectionPort;
            return connectionPort != HardwareKeyboardDevice.ConnectionPortType.Hid &&
                   connectionPort != HardwareKeyboardDevice.ConnectionPortType.Virtual;
        }

        private void Subscribe()
        {
            lock (gate)
            {
                if (subscribed) return;

                service.RawInputReceived += Service_RawInputReceived;
                service.RawMouseReceived += Service_RawMouseReceived;
                service.HardwareDevicesChanged += Service_HardwareDevicesChanged;
                service.ConfigChanged += Service_ConfigChanged;

                SystemEvents.SessionSwitch += SystemEvents_SessionSwitch;
                subscribed = true;
            }
        }

        private void Unsubscribe()
        {
            lock (gate)
            {
                if (!subscribed) return;

                service.RawInputReceived -= Service_RawInputReceived;
                service.RawMouseReceived -= Service_RawMouseReceived;
                service.HardwareDevicesChanged -= Service_HardwareDevicesChanged;
                service.ConfigChanged -= Service_ConfigChanged;

                SystemEvents.SessionSwitch -= SystemEvents_SessionSwitch;
                subscribed = false;
            }
        }

        /// <summary>
        /// Entry point for every signal, from service events and timer continuations, possibly on
        /// several threads at once; gate serialises processing, and the collected service calls run
        /// after the lock is released.
        /// </summary>
        private void OnSignal(RawInputItem input, RawSignal signal, CancellationToken token)
        {
            if (disposed) return;
            if (token.IsCancellationRequested) return;

            // Refreshed before processing so checks see the service's current hold buffer, and
            // again after the deferred actions, which may release or reset it.
            UpdateHoldBufferAndTimeouts(input.Device);

            var nonBlockingActions = new List<Action>();

            lock (gate)
            {
                // Rechecked under the lock because the mode may have turned Undefined after this
                // signal was scheduled.
                if (SearchMode == ReaderDeviceSearchMode.Undefined) return;
                ProcessSignal(input, signal, ref nonBlockingActions);
            }

            nonBlockingActions.ForEach(action => action());

            UpdateHoldBufferAndTimeouts(input.Device);
        }

        private void ProcessSignal(RawInputItem input, RawSignal signal, ref List<Action> nonBlockingActions)
        {
            Log.Trace($"{nameof(ProcessSignal)} input.Id={input.Id}, signal={signal}");

            // Recorded before dispatch; CheckCardRolledIfSignaled and CheckManualIfSignaled act
            // only on recorded signals.
            input.ReceivedSignals |= signal;

            nonBlockingActions.Clear();

            switch (signal)
            {
                case RawSignal.RawInputReceived:
                    ProcessRawInputReceivedSignal(input, ref nonBlockingActions);
                    // New input or mouse activity starts the performance watch while any advisory
                    // item is unhandled.
                    CheckStartAdvisoryPerformanceWatch(ref nonBlockingActions);
                    break;
                case RawSignal.RawMouseReceived:
                    ProcessRawMouseReceivedSignal(ref nonBlockingActions);
                    CheckStartAdvisoryPerformanceWatch(ref nonBlockingActions);
                    break;
                case RawSignal.CardRollTimedOut:
                case RawSignal.ManualTimedOut:
                    ProcessTimeoutSignal(input, signal, ref nonBlockingActions);
                    // Timeouts and UI callbacks stop the watch once every advisory item is
                    // handled, including when the list is empty.
                    CheckStopAdvisoryPerformanceWatch(ref nonBlockingActions);
                    break;
                case RawSignal.OnUiResponsive:
                    Log.Trace("Ui thread responsive");
                    CheckBuffer(input, signal, ref nonBlockingActions);
                    CheckStopAdvisoryPerformanceWatch(ref nonBlockingActions);
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(signal), signal, null);
            }
        }

        /// <summary>
        /// Routes one keystroke: records it, cancels older timers, picks hold or advisory buffer,
        /// releases it at once if manual, otherwise buffers it and schedules its timers.
        /// </summary>
        private void ProcessRawInputReceivedSignal(RawInputItem input, ref List<Action> nonBlockingActions)
        {
            if (SearchMode == ReaderDeviceSearchMode.Undefined) return;

            var device = input.Device;

            lastReceivedInput = input;

            // Cancels the previous keystroke's timers from this device, so only the newest
            // keystroke's timers judge the buffer.
            CancelCheckBufferSignal(device.PriorInput);
            CancelCheckBufferSignal(input);

            device.PriorInput = input;

            // Without access the key is only recorded as PriorInput and lastReceivedInput; nothing
            // is buffered or scheduled.
            if (!device.HasAccess(this)) return;

            // Full mode, remote or non-HID ports, and hardware without configured devices are
            // always held.
            var needAdvisory = SearchMode == ReaderDeviceSearchMode.Full ||
                               OverrideWithUseFullSearchMode(device) ||
                               input.Device.ConnectedDevices.Count == 0;

            if (needAdvisory)
            {
                input.IsInHoldBuffer = true;
                input.IsInAdvisoryBuffer = false;
            }
            else if (SearchMode == ReaderDeviceSearchMode.Standard)
            {
                // In Standard mode, hardware whose configured devices are all keyboards goes to
                // the advisory list; any other mix is held. In other modes the flags keep their
                // previous values.
                input.IsInHoldBuffer = !input.Device.IsKeyboardsAll;
                input.IsInAdvisoryBuffer = input.Device.IsKeyboardsAll;
            }

            var buffer = GetCheckBuffer(input);

            // Once manual, an input stays manual.
            input.IsManualOnly = input.IsManualOnly || CheckManualOnly(input);

            if (input.IsManualOnly)
            {
                if (AllowAddKeyboard(input))
                {
                    // Manual input releases the whole device buffer, or the input alone when the
                    // buffer is empty.
                    ReleaseInputAsManual((buffer.LastOrDefault() ?? input), ref nonBlockingActions);
                }
                else
                {
                    ReleaseInputSilently((buffer.LastOrDefault() ?? input), ref nonBlockingActions);
                }
            }
            else
            {
                HoldInput(input, ref nonBlockingActions);
            }

            // A device timeout of 0 means every non-keyboard reader ends scans by suffix, so a
            // match is tried on each keystroke.
            if (!input.IsManualOnly && device.CardRolledTimeout == 0 && input.IsInHoldBuffer)
            {
                CheckCardRolled(input, true, ref nonBlockingActions);
                // A recognised track needs neither a roll start check nor timers.
                if (input.Handled) return;
            }

            CheckCardRolling(input);
            // Every keystroke not yet handled gets timers, manual ones included.
            ScheduleCheckBufferSignal(input);
        }

        private void ProcessRawMouseReceivedSignal(ref List<Action> nonBlockingActions)
        {
            if (lastReceivedInput == null) return;
            var buffer = GetCheckBuffer(lastReceivedInput);

            if (!buffer.Any()) return;
            // Mouse activity releases the last device's buffer only when none of its items carries
            // a character, such as modifier keys alone.
            if (buffer.Any(item => item.CharCode != 0)) return;

            ReleaseInputSilently(buffer.Last(), ref nonBlockingActions);
        }

        private void ProcessTimeoutSignal(RawInputItem input, RawSignal signal, ref List<Action> nonBlockingActions)
        {
            if (signal == RawSignal.ManualTimedOut)
            {
                // The manual timeout implies the card-roll wait is over, so CheckBuffer also runs
                // a pending card-roll check; with an ambiguous 70 ms manual timeout and 200 ms
                // card-roll timeout, that check runs at 70 ms.
                input.ReceivedSignals |= RawSignal.CardRollTimedOut;
            }

            CheckBuffer(input, signal, ref nonBlockingActions);
        }

        private static void CancelCheckBufferSignal(RawInputItem input)
        {
            input?.CheckBufferCts?.Cancel();
        }

        /// <summary>
        /// Skips handled or cancelled inputs and waits for a responsive UI, then runs the card-roll
        /// check before the manual one; the manual check runs only if no track was released.
        /// </summary>
        private void CheckBuffer(RawInputItem input, RawSignal signal, ref List<Action> nonBlockingActions)
        {
            if (input.Handled)
            {
                return;
            }

            if (input.CheckBufferCts != null && input.CheckBufferCts.IsCancellationRequested)
            {
                return;
            }

            // Except on the UI callback itself, an unresponsive UI defers the check: the service
            // gets a callback that re-enters OnSignal with OnUiResponsive under the same token, so
            // a cancelled input makes it return early.
            if (signal != RawSignal.OnUiResponsive &&
                input.CheckBufferCts != null &&
                !service.CheckUiResponsiveOrSubscribe(() => OnSignal(input, RawSignal.OnUiResponsive, input.CheckBufferCts.Token), input.CheckBufferCts.Token))
            {
                Log.Trace("Ui thread unresponsive");
                return;
            }

            if (!input.IsManualOnly)
            {
                CheckCardRolledIfSignaled(input, RawSignal.CardRollTimedOut, ref nonBlockingActions);
            }
            if (!input.Handled)
            {
                CheckManualIfSignaled(input, RawSignal.ManualTimedOut, ref nonBlockingActions);
            }
        }

        private void CheckCardRolledIfSignaled(RawInputItem input, RawSignal signal, ref List<Action> nonBlockingActions)
        {
            // ProcessedSignals makes each check run at most once per input, even if the signal
            // arrives again.
            if (input.Handled || (input.ReceivedSignals & signal) == 0 || (input.ProcessedSignals & signal) != 0)
                return;

            CheckCardRolled(input, false, ref nonBlockingActions);
            input.ProcessedSignals |= RawSignal.CardRollTimedOut;
        }

        private void CheckManualIfSignaled(RawInputItem input, RawSignal signal, ref List<Action> nonBlockingActions)
        {
            if (input.Handled || (input.ReceivedSignals & signal) == 0 || (input.ProcessedSignals & signal) != 0)
                return;

            CheckManual(input, ref nonBlockingActions);
            input.ProcessedSignals |= RawSignal.ManualTimedOut;
        }

        private void ScheduleCheckBufferSignal(RawInputItem input)
        {
            if (input.Handled) return;

            // A fresh token per keystroke; cancelling it stops both timers and any UI callback for
            // this input.
            input.CheckBufferCts = new CancellationTokenSource();

            if (!input.IsManualOnly)
            {
                // A timeout of 0 already triggered the per-keystroke check; this timer still gives
                // a final check after 200 ms.
                var timeout = input.Device.CardRolledTimeout == 0 ? DefaultCardRollTimeout : input.Device.CardRolledTimeout;
                ScheduleSignal(input, RawSignal.CardRollTimedOut, timeout, input.CheckBufferCts.Token);
            }

            // Manual input gets only the manual timer.
            ScheduleSignal(input, RawSignal.ManualTimedOut, input.Device.ManualOrErrorTimeout, input.CheckBufferCts.Token);
        }

        private void ScheduleSignal(RawInputItem input, RawSignal signal, int interval, CancellationToken token)
        {
            // Cancelling the token cancels the delay, but the continuation still runs; the token
            // check makes it return without signalling.
            Task.Delay(interval, token).ContinueWith(_ =>
            {
                if (token.IsCancellationRequested)
                {
                    return;
                }

                OnSignal(input, signal, token);
            });
        }

        private void CheckStartAdvisoryPerformanceWatch(ref List<Action> nonBlockingActions)
        {
            if (advisoryNonBlockingInputs.Any(item => !item.Handled))
            {
                nonBlockingActions.Add(() => service.StartPerformanceWatch(this));
            }
        }

        private void CheckStopAdvisoryPerformanceWatch(ref List<Action> nonBlockingActions)
        {
            if (advisoryNonBlockingInputs.All(item => item.Handled))
            {
                nonBlockingActions.Add(() => service.StopPerformanceWatch(this));
            }
        }

        private void HoldInput(RawInputItem input, ref List<Action> nonBlockingActions)
        {
            if (input.IsInHoldBuffer)
            {
                // The service call is deferred, but the cached buffer gets the input at once so
                // later checks in this pass see it.
                nonBlockingActions.Add(() => service.HoldInput(this));
                input.Device.HoldBufferCached.Add(input);
            }
            else if (input.IsInAdvisoryBuffer)
            {
                advisoryNonBlockingInputs.Add(input);
            }
        }

        private IList<RawInputItem> GetCheckBuffer(RawInputItem input)
        {
            // Held input lives in the device's cached hold buffer; everything else in the shared
            // advisory list.
            return input.IsInHoldBuffer ? input.Device.HoldBufferCached : advisoryNonBlockingInputs;
        }

        /// <summary>
        /// Order matters: advisory input first, then the per-keystroke path, then the mode and port
        /// rules. Example: HID device with configured readers in Standard mode gets
        /// OnlyConfiguredDevices on its timer; a PS/2 device gets AllowNewDeviceWithSuffix.
        /// </summary>
        private TrackSearchPermission GetTrackSearchPermission(RawInputItem input, bool ignoreCardRollTimeout)
        {
            if (input.IsInAdvisoryBuffer)
            {
                return TrackSearchPermission.AllowNewDeviceWithSuffix;
            }
            if (ignoreCardRollTimeout)
            {
                return TrackSearchPermission.OnlyConfiguredDevices;
            }
            if (SearchMode == ReaderDeviceSearchMode.Full || !input.Device.ConnectedDevices.Any())
            {
                return TrackSearchPermission.AllowNewDevice;
            }
            if (OverrideWithUseFullSearchMode(input.Device))
            {
                return TrackSearchPermission.AllowNewDeviceWithSuffix;
            }
            return TrackSearchPermission.OnlyConfiguredDevices;
        }

        /// <summary>
        /// Manual input may create a keyboard device in Full mode or on any non-HID port; otherwise
        /// it is released silently.
        /// </summary>
        private bool AllowAddKeyboard(RawInputItem input) => SearchMode == ReaderDeviceSearchMode.Full ||
                                                             input.Device.ConnectionPort !=
                                                             HardwareKeyboardDevice.ConnectionPortType.Hid;
    }
}
