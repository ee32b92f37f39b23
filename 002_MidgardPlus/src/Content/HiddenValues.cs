using System;
using System.Text.RegularExpressions;

namespace MidgardPlus.Content
{
    /// <summary>
    /// Spots settings and values that must not be shown or sent: webhook addresses, tokens, keys and
    /// passwords, by the setting's name, its description or the value itself; and masks them in text.
    /// </summary>
    internal static class HiddenValues
    {
        private const string Hidden = "(hidden)";
        private static readonly string[] SecretWords = { "password", "passwd", "token", "secret", "webhook", "apikey", "api key", "api_key", "passphrase", "private key" };
        private static readonly Regex Webhook = new Regex(@"(https?://[^\s|""']*?/api/webhooks/)[^\s|""']+", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex Pair = new Regex(@"\b(token|key|apikey|api_key|password|secret|sig)=([^&\s|""']+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex Bearer = new Regex(@"\b(Bearer|Bot)\s+[A-Za-z0-9._\-]{16,}", RegexOptions.Compiled);

        /// <summary>A setting named like a secret: password, token, webhook, key...</summary>
        public static bool NameLooksSecret(string key)
        {
            string name = (key ?? "").ToLowerInvariant();
            foreach (string word in SecretWords)
            {
                if (name.Contains(word)) return true;
            }
            return false;
        }

        /// <summary>A value that carries a secret: a webhook address, a token in a query, a bearer token.</summary>
        public static bool ValueLooksSecret(string value)
        {
            if (string.IsNullOrEmpty(value)) return false;
            return Webhook.IsMatch(value) || Pair.IsMatch(value) || Bearer.IsMatch(value);
        }

        /// <summary>Secret by its name, by a description that says it stays on this machine, or by its value.</summary>
        public static bool IsSecret(string key, string hint, string current)
        {
            if (NameLooksSecret(key) || ValueLooksSecret(current)) return true;
            string about = (hint ?? "").ToLowerInvariant();
            return about.Contains("never sent") || about.Contains("never shown") || about.Contains("keep it secret");
        }

        /// <summary>The text with every secret it holds replaced by "(hidden)".</summary>
        public static string Mask(string text)
        {
            if (string.IsNullOrEmpty(text)) return text ?? "";
            string masked = Webhook.Replace(text, m => m.Groups[1].Value + Hidden);
            masked = Pair.Replace(masked, m => m.Groups[1].Value + "=" + Hidden);
            return Bearer.Replace(masked, m => m.Groups[1].Value + " " + Hidden);
        }
    }
}
