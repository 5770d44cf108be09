using Newtonsoft.Json.Linq;

namespace ValheimTwitch.Commands
{
    /// <summary>
    /// Parsed request to remove a viewer's portrait.
    /// </summary>
    public sealed class ViewerPortraitRemoveCommand
    {
        public string Name;

        /// <summary>
        /// Parses a payload carrying the viewer name whose portrait is removed.
        /// </summary>
        public static bool TryParse(JObject p, out ViewerPortraitRemoveCommand command, out string error)
        {
            command = null;
            // The name loses angle brackets, is trimmed and capped at 30 characters, and a name
            // that is empty after stripping fails.
            if (!Payload.TryGetSanitizedString(p, "name", required: true, 30, out string name, out error))
                return false;

            command = new ViewerPortraitRemoveCommand { Name = name };
            return true;
        }
    }
}
