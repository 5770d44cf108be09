using Newtonsoft.Json.Linq;

namespace ValheimTwitch.Commands
{
    /// <summary>
    /// Parsed "show_notification" payload. The message is required, rejected if empty
    /// and truncated to <see cref="MaxMessageLength"/>.
    /// </summary>
    public sealed class ShowNotificationCommand
    {
        public const int MaxMessageLength = 300;

        public string Message;

        public static bool TryParse(JObject p, out ShowNotificationCommand command, out string error)
        {
            command = null;

            // Trimming precedes the empty check, so whitespace alone fails. A 400-character
            // message keeps its first 300.
            if (!Payload.TryGetString(p, "message", required: true, MaxMessageLength, out string message, out error))
                return false;

            command = new ShowNotificationCommand { Message = message };
            return true;
        }
    }
}
