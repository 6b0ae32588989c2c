namespace Brarovo.Front.Localization.Resources
{
    /// <summary>
    /// Строки, которые читает сервис клавиатуры (plain English texts). A "...NameFormat" takes the
    /// device number as {0}.
    /// </summary>
    public static class InputProcessorsLocalResources
    {
        public const string CardProcessorInvalidMask = "The mask is invalid.";
        public const string CardProcessorInvalidRegex = "The regular expression is invalid.";
        public const string ErrorUnknownLayout = "The card was read under an unknown keyboard layout. Switch the layout and try again.";
        public const string ErrorReaderConfig = "The reader is set up as a keyboard. Check the reader configuration.";

        public const string BarcodeName = "Barcode scanner";
        public const string BarcodeNameFormat = "Barcode scanner {0}";
        public const string Ps2BarcodeName = "PS/2 barcode scanner";
        public const string Ps2BarcodeNameFormat = "PS/2 barcode scanner {0}";
        public const string HidBarcodeName = "USB barcode scanner";
        public const string HidBarcodeNameFormat = "USB barcode scanner {0}";
        public const string RdpBarcodeName = "Remote barcode scanner";
        public const string RdpBarcodeNameFormat = "Remote barcode scanner {0}";
        public const string VirtualBarcodeName = "Virtual barcode scanner";
        public const string VirtualBarcodeNameFormat = "Virtual barcode scanner {0}";

        public const string KeyboardName = "Keyboard";
        public const string KeyboardNameFormat = "Keyboard {0}";
        public const string Ps2KeyboardName = "PS/2 keyboard";
        public const string Ps2KeyboardNameFormat = "PS/2 keyboard {0}";
        public const string HidKeyboardName = "USB keyboard";
        public const string HidKeyboardNameFormat = "USB keyboard {0}";
        public const string DigitizerKeyboardName = "Touch keyboard";
        public const string DigitizerKeyboardNameFormat = "Touch keyboard {0}";
        public const string RdpKeyboardName = "Remote keyboard";
        public const string RdpKeyboardNameFormat = "Remote keyboard {0}";
        public const string VirtualKeyboardName = "Virtual keyboard";
        public const string VirtualKeyboardNameFormat = "Virtual keyboard {0}";

        public const string MsrName = "Card reader";
        public const string MsrNameFormat = "Card reader {0}";
        public const string Ps2MsrName = "PS/2 card reader";
        public const string Ps2MsrNameFormat = "PS/2 card reader {0}";
        public const string HidMsrName = "USB card reader";
        public const string HidMsrNameFormat = "USB card reader {0}";
        public const string RdpMsrName = "Remote card reader";
        public const string RdpMsrNameFormat = "Remote card reader {0}";
        public const string VirtualMsrName = "Virtual card reader";
        public const string VirtualMsrNameFormat = "Virtual card reader {0}";
    }
}
