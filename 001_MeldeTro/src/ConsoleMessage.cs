/*
 * Holds one console log line with its type and the short local time taken at construction, and
 * maps the type to a brush for display.
 */
using System.Windows.Media;

namespace MeldeTro
{
    public class ConsoleMessage
    {
        public string Text { get; private set; }

        public MessageType MessageType { get; private set; }

        public string Time { get; private set; }

        public ConsoleMessage(string text, MessageType type)
        {
            Text = text;
            MessageType = type;
            Time = System.DateTime.Now.ToShortTimeString();
        }

        public SolidColorBrush Color
        {
            get
            {
                switch (MessageType)
                {
                    case MessageType.Success: return Brushes.ForestGreen;
                    case MessageType.Warning: return Brushes.Orange;
                    case MessageType.Error: return Brushes.Red;
                    // Any other MessageType value falls back to WhiteSmoke.
                    default: return Brushes.WhiteSmoke;
                }
            }
        }
    }
}
