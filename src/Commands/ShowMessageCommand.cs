/*
 * Parses a show_message payload into a title and message through Payload.TryGetString, which trims
 * and truncates each one. A command object is returned only when both reads succeed; otherwise the
 * first error is kept and command stays null.
 */
using Newtonsoft.Json.Linq;

namespace ValheimTwitch.Commands
{
    /// <summary>
    /// Parsed "show_message" payload — an optional title plus a message.
    /// </summary>
    public sealed class ShowMessageCommand
    {
        public const int MaxTitleLength = 80;
        public const int MaxMessageLength = 300;

        public string Title;
        public string Message;

        public static bool TryParse(JObject p, out ShowMessageCommand command, out string error)
        {
            command = null;

            // The title is optional, so a missing or null title yields null rather than an error,
            // while an empty string becomes "".
            if (!Payload.TryGetString(p, "title", required: false, MaxTitleLength, out string title, out error))
                return false;
            if (!Payload.TryGetString(p, "message", required: true, MaxMessageLength, out string message, out error))
                return false;

            command = new ShowMessageCommand { Title = title, Message = message };
            return true;
        }
    }
}
