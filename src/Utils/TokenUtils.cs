/*
 * Tokens pass through StripBearer, which drops an optional "Bearer " prefix and trims, and then
 * through GetPayloadJson. That method takes the middle of three dot-separated parts and decodes it
 * to UTF-8 JSON. GetExpirationTime deserialises that JSON for exp, and the email readers walk it
 * as a JsonDocument. No public method throws on bad input; each answers false, DateTime.MinValue
 * or null instead.
 */
using System;
using System.Text;
using System.Text.Json;

namespace ObveRa.Common.Utils
{
    /// <summary>
    /// Decodes the payload of a JWT just enough to read standard claims (expiry, email)
    /// without pulling in a JWT library. No signature verification — callers must not
    /// use this as a security check, only to read claims from a token they already trust.
    /// </summary>
    public class TokenUtils
    {
        public static bool CanReadToken(string token)
        {
            token = StripBearer(token);
            if (string.IsNullOrWhiteSpace(token)) return false;
            // Only the shape is checked. Three dot-separated parts, even empty ones such as
            // "a..b", pass without any decoding.
            return token.Split('.').Length == 3;
        }

        public static DateTime GetExpirationTime(string token)
        {
            try
            {
                string jsonPayload = GetPayloadJson(token);
                // MinValue stands for an unreadable token or a missing exp, and it lies before any
                // real expiry time.
                if (string.IsNullOrEmpty(jsonPayload)) return DateTime.MinValue;

                var payload = JsonSerializer.Deserialize<JwtPayload>(jsonPayload);
                // System.Text.Json matches names case-sensitively by default, so only a lowercase
                // exp claim fills the property. A non-numeric exp throws and ends in the catch
                // below.
                if (payload == null || !payload.exp.HasValue) return DateTime.MinValue;

                // exp counts seconds since the Unix epoch; the result has Kind Utc.
                return DateTimeOffset.FromUnixTimeSeconds(payload.exp.Value).UtcDateTime;
            }
            catch
            {
                return DateTime.MinValue;
            }
        }

        /// <summary>
        /// Email claim carried by the token, or null when the token can't be
        /// decoded or carries no email.
        /// </summary>
        public static string TryGetEmail(string token)
        {
            try
            {
                return TryGetEmailFromJson(GetPayloadJson(token));
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Same as <see cref="TryGetEmail(string)"/> but works off an already-decoded payload JSON string.
        /// </summary>
        public static string TryGetEmailFromJson(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;

            try
            {
                using var doc = JsonDocument.Parse(json);
                return FindEmail(doc.RootElement);
            }
            catch
            {
                return null;
            }
        }

        private static string GetPayloadJson(string token)
        {
            token = StripBearer(token);
            if (string.IsNullOrWhiteSpace(token)) return null;

            string[] tokenParts = token.Split('.');
            if (tokenParts.Length != 3) return null;

            string payloadBase64 = tokenParts[1];
            // JWT segments use base64url, so '-' and '_' are mapped back to '+' and '/', and the
            // missing '=' padding is restored before the standard decoder runs. Bad input makes
            // FromBase64String throw, and the public callers catch that.
            payloadBase64 = payloadBase64.Replace('-', '+').Replace('_', '/');
            return Encoding.UTF8.GetString(Convert.FromBase64String(AddPadding(payloadBase64)));
        }

        private static string StripBearer(string token)
        {
            if (string.IsNullOrWhiteSpace(token)) return token;
            // The prefix test ignores case, so "bearer x.y.z " also yields "x.y.z".
            if (token.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
                return token.Substring("Bearer ".Length).Trim();
            return token.Trim();
        }

        private static string FindEmail(JsonElement element)
        {
            // Each object is first checked for email-like claim names and only then searched
            // depth-first, so a top-level claim beats a nested one. A claim whose value is not an
            // address, such as a bare user name, is skipped and the search continues.
            if (element.ValueKind == JsonValueKind.Object)
            {
                foreach (var prop in element.EnumerateObject())
                {
                    if (IsEmailClaim(prop.Name))
                    {
                        string found = EmailFromElement(prop.Value);
                        if (!string.IsNullOrEmpty(found)) return found;
                    }
                }
                foreach (var prop in element.EnumerateObject())
                {
                    string found = FindEmail(prop.Value);
                    if (!string.IsNullOrEmpty(found)) return found;
                }
            }
            else if (element.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in element.EnumerateArray())
                {
                    string found = FindEmail(item);
                    if (!string.IsNullOrEmpty(found)) return found;
                }
            }
            return null;
        }

        private static bool IsEmailClaim(string name) =>
            string.Equals(name, "email", StringComparison.OrdinalIgnoreCase)
            || string.Equals(name, "emails", StringComparison.OrdinalIgnoreCase)
            || string.Equals(name, "preferred_username", StringComparison.OrdinalIgnoreCase)
            || string.Equals(name, "upn", StringComparison.OrdinalIgnoreCase)
            || string.Equals(name, "unique_name", StringComparison.OrdinalIgnoreCase);

        private static string EmailFromElement(JsonElement prop)
        {
            // An array-valued claim gives its first string entry that parses as an address;
            // entries that are not strings are ignored.
            if (prop.ValueKind == JsonValueKind.String) return AsEmail(prop.GetString());
            if (prop.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in prop.EnumerateArray())
                {
                    if (item.ValueKind != JsonValueKind.String) continue;
                    string hit = AsEmail(item.GetString());
                    if (!string.IsNullOrEmpty(hit)) return hit;
                }
            }
            return null;
        }

        private static string AsEmail(string value)
        {
            // Requiring '@' after at least one character rejects values like "@host" before
            // parsing. MailAddress then reduces a display-name form to its bare address.
            if (string.IsNullOrWhiteSpace(value) || value.IndexOf('@') < 1) return null;
            try
            {
                return new System.Net.Mail.MailAddress(value.Trim()).Address;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Pads to a multiple of four. For example, a 22-character segment gains two '=' to reach
        /// 24.
        /// </summary>
        private static string AddPadding(string base64)
        {
            while (base64.Length % 4 != 0) base64 += "=";
            return base64;
        }

        private class JwtPayload
        {
            /// <summary>
            /// Nullable, so a token without exp deserialises to null instead of zero.
            /// </summary>
            public long? exp { get; set; }
        }
    }
}
