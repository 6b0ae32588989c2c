using System;

namespace Brarovo.Input.Processors.Services.Keyboard
{
    /// <summary>
    /// Класс, предоставляющий сообщение о прокатывании карты
    /// </summary>
    public sealed class CardRollFailedEventArgs : EventArgs
    {
        /// <summary>
        /// Text shown to the operator when a card roll fails; set once in the constructor and
        /// read-only afterwards.
        /// </summary>
        public readonly string Message;
        public CardRollFailedEventArgs(string message)
        {
            Message = message;
        }
    }
}
