using System;
using Newtonsoft.Json.Linq;

namespace ValheimTwitch.Commands
{
    /// <summary>Validated portrait payload.</summary>
    public sealed class ViewerPortraitCommand
    {
        public string Name;
        public string Url;

        /// <summary>
        /// Name is required and at most 30 characters, and url is required and at most 300
        /// characters.
        /// </summary>
        public static bool TryParse(JObject p, out ViewerPortraitCommand command, out string error)
        {
            command = null;
            string name;
            if (!Payload.TryGetSanitizedString(p, "name", required: true, maxLength: 30, value: out name, error: out error)) return false;
            string url;
            if (!Payload.TryGetString(p, "url", required: true, maxLength: 300, value: out url, error: out error)) return false;
            if (!url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                error = "Field 'url' must be an https:// URL.";
                return false;
            }

            command = new ViewerPortraitCommand { Name = name, Url = url };
            return true;
        }
    }
}
