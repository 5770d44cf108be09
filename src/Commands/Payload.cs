using Newtonsoft.Json.Linq;
using System;

namespace ValheimTwitch.Commands
{
    /// <summary>Central validation logic for payload fields.</summary>
    internal static class Payload
    {
        /// <summary>True when the field is present with a non-null JSON value.</summary>
        public static bool Has(JObject p, string key)
        {
            JToken token = p?[key];
            // A missing key and an explicit JSON null count the same.
            return token != null && token.Type != JTokenType.Null;
        }

        /// <summary>
        /// Reads an optional or required string payload field safely. Oversized strings are truncated
        /// to the given maximum length.
        /// </summary>
        public static bool TryGetString(JObject p, string key, bool required, int maxLength,
                                        out string value, out string error)
        {
            value = null;
            error = null;

            JToken token = p?[key];
            // Optional fields that are absent or null succeed with value null, so callers must
            // allow null.
            if (token == null || token.Type == JTokenType.Null)
            {
                if (required)
                {
                    error = "Missing required field '" + key + "'.";
                    return false;
                }
                return true;
            }

            // There is no coercion: numbers, booleans and objects fail even when they would print
            // as text.
            if (token.Type != JTokenType.String)
            {
                error = "Field '" + key + "' must be a string.";
                return false;
            }

            value = token.Value<string>().Trim();
            // Trimming first means "   " counts as empty. An optional field may come back as an
            // empty string rather than null.
            if (required && value.Length == 0)
            {
                error = "Field '" + key + "' must not be empty.";
                return false;
            }

            // Fail-safe: keep enormous content bounded.
            if (value.Length > maxLength)
                value = value.Substring(0, maxLength);

            return true;
        }

        /// <summary>
        /// Reads a string field like <see cref="TryGetString"/> and strips angle brackets
        /// so viewer-supplied text cannot carry markup.
        /// </summary>
        public static bool TryGetSanitizedString(JObject p, string key, bool required, int maxLength,
                                                 out string value, out string error)
        {
            // Reading 20 extra characters leaves room for brackets about to be stripped, so with
            // maxLength 30 up to 50 are read before removal.
            if (!TryGetString(p, key, required, maxLength + 20, out value, out error))
                return false;

            if (value != null)
            {
                // Removes markup characters and enforces the final trim/length after removal.
                value = value.Replace("<", "").Replace(">", "").Trim();
                // This check is repeated because text like "<>" passes the first one but is empty
                // once stripped.
                if (required && value.Length == 0)
                {
                    error = "Field '" + key + "' must not be empty.";
                    return false;
                }
                if (value.Length > maxLength)
                    value = value.Substring(0, maxLength);
            }

            return true;
        }

        /// <summary>
        /// Coerces an optional integer payload value into the supplied range. Non-numeric
        /// values are reported as validation failures.
        /// </summary>
        public static bool TryGetInt(JObject p, string key, int minimum, int maximum, out int value, out string error)
        {
            // When omitted, the value is max(min, 1).
            // Explicit out-of-range payloads are clamped rather than rejected.
            value = Math.Max(minimum, 1);
            error = null;

            JToken token = p?[key];
            if (token == null || token.Type == JTokenType.Null)
                return true;

            // Floats such as 2.5 and numeric strings such as "5" fail here.
            if (token.Type != JTokenType.Integer)
            {
                error = "Field '" + key + "' must be an integer.";
                return false;
            }

            // Clamping with min 0 and max 3600 turns 5000 into 3600 and -5 into 0.
            value = Math.Min(Math.Max(token.Value<int>(), minimum), maximum);
            return true;
        }
    }
}
