namespace Brarovo.Input.Processors.Services.Keyboard
{
	#region Using Directives

	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Linq;
	using System.Runtime.InteropServices;
	using System.Text;
	using System.Threading;
	using System.Windows.Forms;
	using System.Windows.Interop;

	using Brarovo.Framework.Common;
	using Brarovo.Framework.Windows;
    using Brarovo.Framework.Common.Log;

    #endregion

    #region Keyboard Buffer

    /// <summary>
    /// Keyboard buffer.
    /// </summary>
    internal sealed class KeyboardBuffer
	{
		/// <summary>
		/// Inputs for resend.
		/// </summary>
		private readonly List<RawInputItem> inputsForResend = new List<RawInputItem>();

		/// <summary>
		/// Expected messages.
		/// </summary>
		private readonly List<RawInputItem> expectedMessages = new List<RawInputItem>();

		/// <summary>
		/// Injected inputs.
		/// </summary>
		private readonly List<RawInputItem> injectedInputs = new List<RawInputItem>();

		/// <summary>
		/// Reverse inputs.
		/// </summary>
		private readonly List<RawInputItem> reverseInputs = new List<RawInputItem>();

		/// <summary>
		/// Gate.
		/// </summary>
		private readonly object gate = new object();

		/// <summary>
		/// Gets the last received input.
		/// </summary>
		public RawInputItem LastReceivedInput
		{
			get;
			private set;
		}

	    /// <summary>
	    /// Gets the last injected input.
	    /// </summary>
	    public RawInputItem LastInjectedInput
	    {
	        get;
	        private set;
	    }

        /// <summary>
        /// Ignores injected inputs.
        /// </summary>
        public RawInputItem LastNonInjectedReceivedInput
	    {
	        get;
	        private set;
	    }

		/// <summary>
		/// Appends the input to the queue.
		/// </summary>
		/// <param name="input">
		/// The input.
		/// </param>
		public void EnqueueExpectedMessages(RawInputItem input)
		{
			lock (gate)
			{
				LastReceivedInput = input;
			    if (!input.IsInjected)
			    {
			        LastNonInjectedReceivedInput = input;
			    }

				expectedMessages.Add(input);
			}
		}

		/// <summary>
		/// Appends the reverse input to the queue.
		/// </summary>
		/// <param name="input">
		/// The input.
		/// </param>
		public void EnqueueReverseInput(RawInputItem input)
		{
			lock (gate)
			{
				reverseInputs.Add(input);
			}
		}

		/// <summary>
		/// Removes the reverse input from the queue.
		/// </summary>
		/// <param name="input">
		/// The input.
		/// </param>
		/// <returns>
		/// The reverse input.
		/// </returns>
		public RawInputItem DequeueReverseInput(RawInputItem input)
		{
			// Key-down inputs return without taking the lock or changing the queue.
			if (input.IsKeyDown)
			{
				// We are interested only in KEY_UP event.
				return null;
			}

			lock (gate)
			{
				var reverseInput = reverseInputs.LastOrDefault(item => RawInputItem.IsReverse(input, item));
				if (reverseInput != null)
				{
					// Matching uses the newest reverse input, but older entries of the same device
					// are dropped with it.
					RemoveUntil(reverseInputs, reverseInput);
				}

				return reverseInput;
			}
		}

		/// <summary>
		/// Tries to remove the expected message from the queue.
		/// </summary>
		/// <param name="e">
		/// The keyboard message.
		/// </param>
		/// <returns>
		/// The matched input.
		/// </returns>
		public RawInputItem DequeueExpectedMessages(KeyboardMessageEventArgs e)
		{
			if (e == null)
			{
				throw new ArgumentNullException("e");
			}

			lock (gate)
			{
				// LastReceivedInput is tried first; only if it does not match is the queue
				// searched from its oldest entry.
				var input =
					LastReceivedInput != null && LastReceivedInput.IsMatchingMessage(e) ?
						LastReceivedInput : expectedMessages.FirstOrDefault(rawInput => rawInput.IsMatchingMessage(e));

				// Exit if there is no matched input.
				if (input == null)
				{
					return null;
				}

				// Hold buffer receives message.
				foreach (var item in input.Device.HoldBuffer)
				{
					// Every hold-buffer entry of the device up to and including the matched one is
					// marked as received. If the match is not in the hold buffer, every entry gets
					// marked.
					item.MessageReceived = true;

					// Exit if we have reached to matched input.
					if (item.Id == input.Id)
					{
						break;
					}
				}

				// Message received successfully.
				input.MessageReceived = true;

				// We can't remove only the single input, because sometimes Windows generates more messages that there are inputs.
				RemoveUntil(expectedMessages, input);

				return input;
			}
		}

		/// <summary>
		/// Appends the injected inputs to the queue.
		/// </summary>
		/// <param name="inputs">
		/// The inputs.
		/// </param>
		private void EnqueueInjectedInput(IList<RawInputItem> inputs)
		{
			lock (gate)
			{
			    if (inputs.Any())
			    {
                    // LastInjectedInput keeps its previous value when an empty batch is enqueued.
                    LastInjectedInput = inputs.Last();
			    }
			    
				injectedInputs.AddRange(inputs);
			}
		}

		/// <summary>
		/// Retrives the matching injected message.
		/// </summary>
		/// <param name="injectedInput">
		/// The injected input.
		/// </param>
		/// <returns>
		/// The injected message.
		/// </returns>
		public RawInputItem DequeueInjectedInput(RawInputItem injectedInput)
		{
			if (injectedInput == null)
			{
				throw new ArgumentNullException("injectedInput");
			}

			lock (gate)
			{
				// Exit if there is no matched input.
				var input = injectedInputs.FirstOrDefault(injectedInput.IsMatch);
				if (input == null)
				{
					return null;
				}

				// We can't remove only the single input, because sometimes Windows generates more messages that there are inputs.
				RemoveUntil(injectedInputs, input);

				return input;
			}
		}

		/// <summary>
		/// Retrives the matching injected message, if necessary.
		/// </summary>
		/// <param name="e">
		/// The keyboard message.
		/// </param>
		/// <returns>
		/// The injected message.
		/// </returns>
		public RawInputItem TryDequeueInjectedInput(KeyboardMessageEventArgs e)
		{
		    // Handle only injected inputs from external devices.
			if (e.VirtualCode != (int) WinApi.VirtualKeyCode.VK_PACKET)
			{
				return null;
			}

			lock (gate)
			{
				var injectedInput = injectedInputs.FirstOrDefault(item => item.IsMatchingMessage(e));
				if (injectedInput != null)
				{
					RemoveUntil(injectedInputs, injectedInput);
				}

				return injectedInput;
			}
		}

		/// <summary>
		/// Appends the inputs to the queue.
		/// </summary>
		/// <param name="inputs">
		/// The inputs.
		/// </param>
		public void EnqueueInputsForResend(IList<RawInputItem> inputs)
		{
			lock (gate)
			{
				inputsForResend.AddRange(inputs);
			}
		}

		/// <summary>
		/// Removes all inputs from the queue and appends them to the injected inputs.
		/// </summary>
		/// <returns>
		/// The inputs.
		/// </returns>
		public IReadOnlyList<RawInputItem> DequeueInputsForResendAndEnqueueInjected()
		{
			lock (gate)
			{
				// A copy is returned, so the caller can iterate it after the queue is cleared.
				var inputs = inputsForResend.ToList();
				inputsForResend.Clear();
				// The call takes gate again on the same thread; Monitor locks are reentrant, so
				// the move from resend to injected happens as one step.
				EnqueueInjectedInput(inputs);

				return inputs;
			}
		}

		/// <summary>
		/// Indicates if any input is resending right now
		/// </summary>
		/// <returns>Returns true if there are any inputs for resend and injected inputs.</returns>
		public bool IsResendInProgress()
		{
			lock (gate)
			{
				// Resend counts as in progress until every injected input has been matched back,
				// not only until it has been sent.
				return inputsForResend.Any() || injectedInputs.Any();
			}
		}

		/// <summary>
		/// Finds all matching up/down events for the specified input.
		/// </summary>
		/// <param name="buffer">
		/// The keyboard buffer.
		/// </param>
		/// <param name="input">
		/// The input.
		/// </param>
		/// <returns>
		/// The matching up/down events.
		/// </returns>
		public static IEnumerable<RawInputItem> FindMatchingUpDown(IList<RawInputItem> buffer, IRawInputItem input)
		{
			if (buffer == null)
			{
				throw new ArgumentNullException("buffer");
			}

			if (input == null)
			{
				throw new ArgumentNullException("input");
			}

			// An input that is not in the buffer yields an empty sequence rather than searching.
			if (buffer.All(item => item.Id != input.Id))
			{
				return Enumerable.Empty<RawInputItem>();
			}

			// For key down, this takes the first unbroken run of reverse items after the input.
			// For key up, it scans the items before the input backwards and takes the nearest
			// unbroken run of reverse items, in the original order.
			return
				input.IsKeyDown ?
					buffer.
						SkipWhile(item => item.Id != input.Id).
						Skip(1).
						SkipWhile(item => !RawInputItem.IsReverse(input, item)).
						TakeWhile(item => RawInputItem.IsReverse(input, item)) :
					buffer.
						TakeWhile(item => item.Id != input.Id).
						Reverse().
						SkipWhile(item => !RawInputItem.IsReverse(input, item)).
						TakeWhile(item => RawInputItem.IsReverse(input, item)).
						Reverse();
		}

		/// <summary>
		/// Removes the inputs of the same device from the collection.
		/// </summary>
		/// <param name="inputs">
		/// The inputs.
		/// </param>
		/// <param name="lastInput">
		/// The last input.
		/// </param>
		public static void RemoveUntil(IList<RawInputItem> inputs, RawInputItem lastInput)
		{
			// Only entries with the same DeviceHeader as lastInput are removed, up to and
			// including lastInput; other devices' entries keep their place. For example, [A1, B1,
			// A2, A3] with lastInput A2 becomes [B1, A3]. If lastInput is absent, every entry of
			// that device is removed.
			for (var i = 0; i < inputs.Count; )
			{
				var input = inputs[i];
				if (input.DeviceHeader == lastInput.DeviceHeader)
				{
					inputs.RemoveAt(i);
					if (input.Id == lastInput.Id)
					{
						break;
					}
				}
				else
				{
					i++;
				}
			}
		}
	}

	#endregion

	#region Keyboard Message Event Args

	/// <summary>
	/// Keyboard message event args.
	/// </summary>
	public sealed class KeyboardMessageEventArgs : EventArgs
	{
		/// <summary>
		/// The message.
		/// </summary>
		public int Msg;

		/// <summary>
		/// The virtual code.
		/// </summary>
		public int VirtualCode;

		/// <summary>
		/// The scan code.
		/// </summary>
		public int ScanCode;

		/// <summary>
		/// The value indicating whether the key is down.
		/// </summary>
		public bool IsKeyDown;

		/// <summary>
		/// The value indicating whether the key is extended.
		/// </summary>
		public bool IsExtended;

		/// <summary>
		/// The value indicating whether the message is handled by us.
		/// </summary>
		public bool Handled;

		/// <summary>
		/// The ascii char.
		/// </summary>
		public ushort AsciiChar;

		/// <summary>
		/// The unicode char.
		/// </summary>
		public ushort UnicodeChar;
	}

	#endregion

	#region Filter

	/// <summary>
	/// The filter.
	/// </summary>
	public sealed class Filter : IMessageFilter
	{
		/// <summary>
		/// The comparison timeout.
		/// </summary>
		private const int ComparisonTimeout = 100;

		/// <summary>
		/// The Windows Forms message.
		/// </summary>
		private Message? lastWindowsFormsMessage;

		/// <summary>
		/// The Windows Forms message stopwatch.
		/// </summary>
		private readonly Stopwatch windowsFormsMessageStopwatch = new Stopwatch();

		/// <summary>
		/// The WPF message.
		/// </summary>
		private MSG? lastWpfMessage;

		/// <summary>
		/// The WPF message stopwatch.
		/// </summary>
		private readonly Stopwatch wpfMessageStopwatch = new Stopwatch();

		/// <summary>
		/// Keyboard message received.
		/// </summary>
		public event EventHandler<KeyboardMessageEventArgs> KeyboardMessageReceived;

		#region Implementation of IMessageFilter

		public bool PreFilterMessage(ref Message msg)
		{
			// Skip events not related to keyboard.
            // Skip system char event, because we are processing key down event for barcode.
			if ((msg.Msg < 0x100) || (msg.Msg > 0x109) || (msg.Msg == 0x102) || KeyboardMessageReceived == null)
			{
				return false;
			}

            // Timer resets if the message has already been handled by WPF message handler
			if (AppendAndCompare(ref msg))
			{
				return false;
			}

			try
			{
				var e = new KeyboardMessageEventArgs
				{
				    Msg = msg.Msg,
				    VirtualCode = (int) ((long) msg.WParam & 0xff),
				    ScanCode = (int) ((long) msg.LParam >> 16 & 0xff),
				    IsExtended = (((long) msg.LParam >> 24) & 1) != 0,
				    Handled = false
				};
                
			    // For VK_PACKET the character travels in the upper 16 bits of
			    // wParam. For every other key UnicodeChar stays 0 here.
			    e.UnicodeChar = e.VirtualCode == (int) WinApi.VirtualKeyCode.VK_PACKET ? (ushort) ((long) msg.WParam >> 16 & 0xffff) : (ushort)0;
			    // 0x100 is WM_KEYDOWN and 0x104 is WM_SYSKEYDOWN; every other message in the range
			    // counts as key up.
			    e.IsKeyDown = e.Msg == 0x100 || e.Msg == 0x104;

				KeyboardMessageReceived?.Invoke(this, e);
				// Returning true removes the message from the Windows Forms queue, so a subscriber
				// that sets Handled swallows the keystroke.
				return e.Handled;
			}
			catch (Exception ex)
			{
				// An exception from a subscriber is written out and the message then passes
				// through unhandled.
				Console.WriteLine(ex);
			}

		    return false;
		}

		#endregion

		#region Helpers

		/// <summary>
		/// Compares the messages.
		/// </summary>
		/// <returns>
		/// The value indicating whether the messages are equivalent.
		/// </returns>
		private bool CompareMessages()
		{
		    var msg1 = lastWindowsFormsMessage;
		    var msg2 = lastWpfMessage;

			// Two messages count as one only if both were recorded within the last
			// ComparisonTimeout ms and match on window, message id, wParam and lParam.
			return
				msg1.HasValue && msg2.HasValue &&
				this.windowsFormsMessageStopwatch.Elapsed.TotalMilliseconds < ComparisonTimeout &&
				this.wpfMessageStopwatch.Elapsed.TotalMilliseconds < ComparisonTimeout &&
				msg2.Value.hwnd == msg1.Value.HWnd &&
				msg2.Value.message == msg1.Value.Msg &&
				msg2.Value.lParam == msg1.Value.LParam &&
				msg2.Value.wParam == msg1.Value.WParam;
		}

		/// <summary>
		/// Compares the Windows Forms's message with the last appended message.
		/// </summary>
		/// <param name="windowsFormsMessage">
		/// The Windows Forms's message.
		/// </param>
		/// <returns>
		/// The value indicating whether the Windows Forms's message has been handled by WPF message handler.
		/// </returns>
		private bool AppendAndCompare(ref Message windowsFormsMessage)
		{
			// Recording this side and then clearing the other side means one WPF message can
			// suppress at most one Windows Forms message.
			this.lastWindowsFormsMessage = windowsFormsMessage;
			this.windowsFormsMessageStopwatch.Restart();

			var result = this.CompareMessages();
			this.lastWpfMessage = null;

			return result;
		}

		/// <summary>
		/// Compares the WPF's message with the last appended message.
		/// </summary>
		/// <param name="wpfMessage">
		/// The WPF's message.
		/// </param>
		/// <returns>
		/// The value indicating whether the WPF's message has been handled by WPF message handler.
		/// </returns>
		public bool AppendAndCompare(ref MSG wpfMessage)
		{
			// This mirrors the Windows Forms overload, so one Windows Forms message can suppress
			// at most one WPF message.
			this.lastWpfMessage = wpfMessage;
			this.wpfMessageStopwatch.Restart();

			var result = this.CompareMessages();
			this.lastWindowsFormsMessage = null;

			return result;
		}

		#endregion
	}

	#endregion

	#region Dispatch Window

	/// <summary>
	/// Dispatch window.
	/// </summary>
	public sealed class DispatchWindow : NativeWindow, IDisposable
	{
		#region Static Fields

		/// <summary>
		/// The keyboard state.
		/// </summary>
		static byte[] keyboardState = new byte[256];

		/// <summary>
		/// The filter.
		/// </summary>
		private static readonly Filter Filter = new Filter();

		#endregion

		#region Constants

        /// <summary>
        /// Default timer interval in ms (30 ms)
        /// </summary>
        private const int TimerInterval = 30;

	    /// <summary>
	    /// Minimum interval between OnTimer calls (15 ms), which is taken to be valid.
	    /// Otherwise some unwanted freeze occured.
	    /// </summary>
        private const int MinValidInterval = 15;

	    /// <summary>
	    /// Maximum interval between OnTimer calls (60 ms), which is taken to be valid.
	    /// Otherwise some unwanted freeze occured.
	    /// </summary>
        private const int MaxValidInterval = 60;

		#endregion

		#region Static Fields

        /// <summary>
        /// Logger
        /// </summary>
	    private static readonly log4net.ILog Log = LogFactory.Instance.GetLogger(typeof(KeyboardDriver));

        #endregion

		#region Events

		/// <summary>
		/// Raw input received.
		/// </summary>
		public event EventHandler<EventArgs<IntPtr>> RawInputReceived;

	    /// <summary>
		/// Keyboard message received.
		/// </summary>
		public event EventHandler<KeyboardMessageEventArgs> KeyboardMessageReceived;

		/// <summary>
		/// Hardware devices changed.
		/// </summary>
		public event EventHandler HardwareDevicesChanged;

	    #endregion

        #region Properties

        /// <summary>
        /// Performance tick counter.
        /// </summary>
        public int? PerformanceTickCounter
        {
            get; 
            private set;
        }

	    #endregion

	    #region Fields

	    /// <summary>
	    /// Gate.
	    /// </summary>
	    private readonly object gate = new object();

		/// <summary>
		/// The disposed value.
		/// </summary>
		private bool disposed;

		/// <summary>
		/// The filter added value.
		/// </summary>
		private bool filterAdded;

        /// <summary>
        /// Previous tick count
        /// </summary>
        private int? lastTickCount;
        
        /// <summary>
        /// Number of valid ticks, which occured in a raw
        /// NOTE: this value is always 0 if performance timer hasn't run
        /// </summary>
        private int validTickInARow;
        
        /// <summary>
        /// Performance timer started or not
        /// </summary>
        private bool performanceTimerStarted;

        /// <summary>
        /// Performance watchers.
        /// </summary>
        private readonly List<Pair<Action, CancellationToken>> performanceWatchers =
            new List<Pair<Action, CancellationToken>>();

	    #endregion

        #region Constructors and Destructors

        /// <summary>
        /// Initializes a new instance of the <see cref="DispatchWindow"/> class.
        /// </summary>
		public DispatchWindow()
        {
            // Both message hooks are per thread, so construction must happen on the UI thread
            // whose messages are filtered.
            if (!UiDispatcher.CheckAccess())
            {
                throw new InvalidOperationException("DispatchWindow must be created in UI thread.");
            }

            // Create a window.
            CreateHandle(new CreateParams { Caption = string.Empty });

			// Register raw input devices.
			var rids = new[]
			{
				// Keyboard.
				new WinApi.RawInputDevice
				{
					// Usage page 1 is Generic Desktop. InputSink delivers raw input to this hidden
					// window even when it is not in the foreground.
					UsagePage = 1,
					Usage = WinApi.HidUsage.GenericDesktopKeyboard,
					Flags = WinApi.RawInputDeviceFlags.InputSink,
					Target = Handle
				},

				// Mouse.
				new WinApi.RawInputDevice
				{
					UsagePage = 1,
					Usage = WinApi.HidUsage.GenericDesktopMouse,
					Flags = WinApi.RawInputDeviceFlags.InputSink,
					Target = Handle
				}
			};
			WinApi.RegisterRawInputDevices(rids, (uint) rids.Length, (uint) Marshal.SizeOf(typeof(WinApi.RawInputDevice)));

			// Add window message filters (WPF and Windows Forms).
			this.AddWpfMessageFilter();
			this.AddWindowsFormsMessageFilter();
        }

		/// <summary>
		/// Cleans up any resources being used.
		/// </summary>
		public void Dispose()
		{
			if (this.disposed)
			{
				return;
			}

			// The disposed flag is set last, so a second Dispose call is a no-op only after all
			// three steps have run.
			this.DestroyHandle();
			this.RemoveWpfMessageFilter();
			this.RemoveWindowsFormsMessageFilter();
			this.disposed = true;
		}

		#endregion

		#region Helpers

		/// <summary>
		/// Adds the WPF message filter.
		/// </summary>
		private void AddWpfMessageFilter()
		{
            ComponentDispatcher.ThreadFilterMessage += this.ComponentDispatcher_ThreadFilterMessage;
		}

		/// <summary>
		/// Removes the WPF message filter.
		/// </summary>
		private void RemoveWpfMessageFilter()
		{
			ComponentDispatcher.ThreadFilterMessage -= this.ComponentDispatcher_ThreadFilterMessage;
		}

		/// <summary>
		/// Adds the Windows Forms message filter.
		/// </summary>
		private void AddWindowsFormsMessageFilter()
		{
			Application.AddMessageFilter(Filter);
			Filter.KeyboardMessageReceived += this.Filter_KeyboardMessageReceived;
			this.filterAdded = true;
		}

		/// <summary>
		/// Removes the Windows Forms message filter.
		/// </summary>
		private void RemoveWindowsFormsMessageFilter()
		{
			if (!this.filterAdded)
			{
				return;
			}

			Application.RemoveMessageFilter(Filter);
			Filter.KeyboardMessageReceived -= this.Filter_KeyboardMessageReceived;
			this.filterAdded = false;
		}

		/// <summary>
		/// Component dispatcher thread filter message.
		/// </summary>
		/// <param name="msg">
		/// The message.
		/// </param>
		/// <param name="handled">
		/// The handled value.
		/// </param>
		private void ComponentDispatcher_ThreadFilterMessage(ref MSG msg, ref bool handled)
		{
            // Skip events not related to keyboard
		    // Skip system char event, because we are processing key down event for barcode
            if ((msg.message < 0x100) || (msg.message > 0x109) || (msg.message == 0x102) || KeyboardMessageReceived == null)
			{
				return;
			}

            // Timer resets if the message has already been handled by WPF message handler
            if (Filter.AppendAndCompare(ref msg))
            {
                return;
            }

			// UnicodeChar is not read from wParam here; for VK_PACKET DoKeyboardMessageReceived
			// fills it in.
			var e = new KeyboardMessageEventArgs
			{
			    Msg = (int) msg.message,
			    VirtualCode = (int) ((long) msg.wParam & 0xff),
			    ScanCode = (int) ((long) msg.lParam >> 16 & 0xff),
			    IsKeyDown = msg.message == 0x100 || msg.message == 0x104,
			    IsExtended = (((long) msg.lParam >> 24) & 1) != 0, 
                Handled = false
			};

			this.DoKeyboardMessageReceived(this, e);
			// The flag is OR-ed so a handled flag already set by another filter is never cleared.
			handled |= e.Handled;
		}

		/// <summary>
		/// Keyboard message received in a filter.
		/// </summary>
		/// <param name="sender">
		/// The sender.
		/// </param>
		/// <param name="e">
		/// The event args.
		/// </param>
		private void Filter_KeyboardMessageReceived(object sender, KeyboardMessageEventArgs e)
		{
			// This guards against a message that is already being delivered while the filter is
			// removed.
			if (!this.filterAdded)
			{
				return;
			}

			this.DoKeyboardMessageReceived(this, e);
		}

		/// <summary>
		/// The do keyboard message received.
		/// </summary>
		/// <param name="sender">
		/// The sender.
		/// </param>
		/// <param name="e">
		/// The event args.
		/// </param>
		private void DoKeyboardMessageReceived(object sender, KeyboardMessageEventArgs e)
		{
			// For VK_PACKET the character is resolved from the keyboard state. If neither
			// conversion yields a character, the message is not raised at all.
			if (e.VirtualCode == (int) WinApi.VirtualKeyCode.VK_PACKET)
			{
			    if (!UpdateUnicodeChar(e))
				{
					return;
				}
			}

		    KeyboardMessageReceived?.Invoke(sender, e);
		}

		/// <summary>
		/// Invokes the default window procedure associated with this window.
		/// </summary>
		/// <param name="message">
		/// A <see cref="T:System.Windows.Forms.Message"/> that is associated with the current Windows message.
		/// </param>
		protected override void WndProc(ref Message message)
		{
			switch (message.Msg)
			{
				// WM_INPUT: the handle to the raw input data is in lParam.
				case 0xff:
					// Handle raw input.
                    RawInputReceived?.Invoke(this, new EventArgs<IntPtr>(message.LParam));
					break;

				// WM_DEVICECHANGE.
				case 0x219:
					// Devices changed.
				    HardwareDevicesChanged?.Invoke(this, EventArgs.Empty);
					break;

				// WM_TIMER from StartPerformanceTimer.
				case 0x113:
                    // Timer.
					this.OnTimer();
					break;
			}
            
			// The default procedure runs for every message, including the ones handled above.
			base.WndProc(ref message);
		}

		/// <summary>
		/// Updates the unicode char.
		/// </summary>
		/// <param name="e">
		/// The args.
		/// </param>
		private static bool UpdateUnicodeChar(KeyboardMessageEventArgs e)
		{
			var sb = new StringBuilder(256);

			// keyboardState is a static buffer shared by all instances. Modifiers from
			// MainThreadKeyboardState overwrite the ones read from this thread.
			WinApi.GetKeyboardState(keyboardState);
			KeyboardState.ModifiersToKeyboardState(MainThreadKeyboardState.Instance.Modifiers, ref keyboardState);
			var asciiConverted = WinApi.ToAscii((uint) e.VirtualCode, 0, keyboardState, sb, 0) > 0;
			if (asciiConverted)
			{
				e.AsciiChar = sb[0];
			}
            
			// ToUnicode writes into the same StringBuilder as ToAscii, so sb[0] now holds the
			// Unicode result.
			var unicodeConverted = WinApi.ToUnicode((uint) e.VirtualCode, 0, keyboardState, sb, 256, 0) > 0;
			if (unicodeConverted)
			{
				e.UnicodeChar = sb[0];
			}

		    return asciiConverted || unicodeConverted;
		}

	    #endregion

        #region Performance checking
        
        /// <summary>
        /// Starts performance timer. Every timer tick increments 
        /// perfomance tick counter.
        /// </summary>
        public void StartPerformanceTimer()
        {
            lock (gate)
            {
                if (performanceTimerStarted)
                {
                    return;
                }

                performanceTimerStarted = true;
                lastTickCount = null;
                PerformanceTickCounter = 0;

                if (Log.Logger.IsEnabledFor(log4net.Core.Level.Trace))
                {
                    Log.Trace("StartPerformanceTimer");
                }
            }

            // SetTimer runs outside the lock with timer id 0, the same id that
            // StopPerformanceTimer kills. Ticks arrive as WM_TIMER on this window's thread.
            WinApi.SetTimer(Handle, new IntPtr(0), TimerInterval, IntPtr.Zero);
        }

        /// <summary>
        /// Stops performance timer and invalidates perfomance tick counter
        /// </summary>
        public void StopPerformanceTimer()
        {
            lock (gate)
            {
                if (!performanceTimerStarted)
                {
                    return;
                }

                performanceTimerStarted = false;
                lastTickCount = null;

                WinApi.KillTimer(Handle, new IntPtr(0));
                PerformanceTickCounter = null;

                if (Log.Logger.IsEnabledFor(log4net.Core.Level.Trace))
                {
                    Log.Trace("StopPerformanceTimer");
                }
            }
        }

        /// <summary>
        /// Sets perfomance tick counter to 0
        /// </summary>
        public void ResetPerformanceTickCounter()
        {
            lock (gate)
            {
                PerformanceTickCounter = 0;
            }
        }
        
        /// <summary>
        /// Timer event processing
        /// </summary>
        private void OnTimer()
        {
            var currentTime = Environment.TickCount;
            // The freeze check uses lastTickCount from the previous tick, before it is updated at
            // the end of this method.
            var isAfterFreeze = IsAfterFreeze(currentTime);

            List<Pair<Action, CancellationToken>> responsivePerformanceWatchers = null;
            lock (gate)
            {
                if (!performanceTimerStarted)
                {
                    return;
                }

                // The counter counts every tick, including ones that come after a freeze.
                PerformanceTickCounter = PerformanceTickCounter.GetValueOrDefault() + 1;

                if (isAfterFreeze)
                {
                    validTickInARow = 0;
                }
                else
                {
                    validTickInARow++;

                    // Watchers are released only on a valid tick, once the UI is judged
                    // responsive.
                    if (performanceWatchers.Any() && CheckUiResponsive(currentTime))
                    {
                        responsivePerformanceWatchers = performanceWatchers.ToList();
                        performanceWatchers.Clear(); // Clear performance watchers - they are called only once.
                    }
                }
            }

            // Callbacks run outside the lock on the UI thread. Cancelled watchers are skipped but
            // still removed, since the list was cleared.
            responsivePerformanceWatchers?.ForEach(pw =>
            {
                if (!pw.Second.IsCancellationRequested)
                {
                    pw.First();
                }
            });
            // This is reached only while the timer is started, so a stopped timer leaves
            // lastTickCount null.
            lastTickCount = currentTime;
        }

        /// <summary>
        /// Determines if event occured after freeze or not
        /// </summary>
        /// <param name="currentTickCount">Current tick count</param>
        /// <returns>True if event occurred after freeze.</returns>
        private bool IsAfterFreeze(int currentTickCount)
        {
            // The first tick after start has nothing to compare with and counts as valid.
            if (!lastTickCount.HasValue)
            {
                return false;
            }

            var interval = currentTickCount - lastTickCount.Value;
            // With a 30 ms timer, valid intervals are 15–60 ms. For example, ticks at 1000, 1031
            // and 1060 give intervals of 31 and 29, so both are valid. A tick at 1200 after 1060
            // is a freeze and resets the run.
            return (interval < MinValidInterval || interval > MaxValidInterval);
        }

        /// <summary>
        /// Determines if UI is responsive or not.
        /// </summary>
        /// <param name="currentTickCount">Current tick count</param>
        /// <returns>True if UI is responsive.</returns>
        private bool CheckUiResponsive(int currentTickCount)
        {
            lock (gate)
            {
                // Called from OnTimer, this measures the current tick's interval. Called from
                // CheckUiResponsiveOrSubscribe, it measures the time since the last tick, so more
                // than 60 ms without a tick counts as unresponsive.
                return lastTickCount.HasValue && validTickInARow >= 2 && // minimum 2 valid ticks in a row
                       (currentTickCount - lastTickCount.Value <= MaxValidInterval); // last valid interval is normal
            }
        }

        /// <summary>
        /// Checks if UI is responsive and calls callback when it is responsible.
        /// </summary>
        /// <param name="onResponsive">Method to call when UI is responsive.</param>
        /// <param name="token">Cancellation token.</param>
        /// <returns>True if UI is responsive already.</returns>
        public bool CheckUiResponsiveOrSubscribe(Action onResponsive, CancellationToken token)
        {
            lock (gate)
            {
                var currentTickCount = Environment.TickCount;
                // When the timer has never ticked, lastTickCount is null, so the caller is always
                // subscribed. The callback then fires only after later timer ticks.
                if (CheckUiResponsive(currentTickCount))
                {
                    return true;
                }
                else
                {
                    // Each subscriber is called at most once, on the first responsive tick after
                    // subscribing.
                    performanceWatchers.Add(new Pair<Action, CancellationToken>(onResponsive, token));
                    return false;
                }
            }
        }

        #endregion
    }

    #endregion
}
