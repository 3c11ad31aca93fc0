using System;

namespace EvnoLio
{
    // Validates URLs before they are fetched, so that values taken from project metadata
    // cannot point the plugin at arbitrary hosts, files or plain-http endpoints.
    public static class UrlSecurity
    {
        // Hosts the plugin is allowed to fetch from; subdomains are matched as well.
        private static readonly string[] AllowedDomains = new[]
        {
            "platform.example",
            "inference.example",
        };

        // Returns true only for URLs the plugin should fetch from. Rejects file://, plain
        // http://, malformed strings, and hosts outside the allowed domains.
        public static bool TryValidateZensavoUrl(string url, out Uri uri)
        {
            // Clear the out value first so every rejection path leaves it null.
            uri = null;
            if (string.IsNullOrWhiteSpace(url)) return false;
            if (!Uri.TryCreate(url, UriKind.Absolute, out var candidate)) return false;
            // Only https passes, compared case-insensitively, so http, file and other schemes all
            // fail here.
            if (!candidate.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)) return false;
            // Reject userinfo (user:pass@host), explicit non-443 port, and IP-literal hosts.
            if (!string.IsNullOrEmpty(candidate.UserInfo)) return false;
            if (!candidate.IsDefaultPort) return false;
            if (candidate.HostNameType == UriHostNameType.IPv4 || candidate.HostNameType == UriHostNameType.IPv6) return false;
            // IdnHost gives the punycode form, so Unicode look-alike hosts are compared in ASCII
            // against the allowed list.
            if (!IsZensavoHost(candidate.IdnHost)) return false;
            // The out value is set only after every check has passed.
            uri = candidate;
            return true;
        }

        // Throws on rejection so callers can fail loudly.
        public static Uri ValidateZensavoUrlOrThrow(string url, string operation)
        {
            if (!TryValidateZensavoUrl(url, out var uri))
                throw new InvalidOperationException($"Refusing {operation} — disallowed URL.");
            return uri;
        }

        // Variant for the optional-fetch path: on URL rejection it logs only the attempted
        // host through Logging.CaptureWarning and returns false so the caller can skip the
        // fetch. The full URL is not logged, so no query strings leave the machine.
        public static bool TryValidateOptionalZensavoUrl(string url, string operation, out Uri uri)
        {
            if (TryValidateZensavoUrl(url, out uri))
                return true;

            // When the URL cannot even be parsed, a placeholder is logged in its place, so raw
            // input never reaches the log.
            var attemptedHost = Uri.TryCreate(url, UriKind.Absolute, out var bad)
                ? bad.Host
                : "<unparseable>";
            Logging.CaptureWarning($"Refusing {operation} fetch from disallowed URL host: {attemptedHost}");
            return false;
        }

        /// <summary>
        /// True only when <paramref name="uri"/> is HTTPS and its host exactly equals the
        /// host of the plugin's configured ApiBaseUrl. Trailing dots are stripped from both
        /// hosts before the case-insensitive comparison.
        /// </summary>
        public static bool IsOwnApiHost(Uri uri, IEnvironmentConfig plugin)
        {
            if (uri is null) return false;
            if (!uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)) return false;
            string apiBaseUrl;
            try
            {
                // Any exception from the settings lookup counts as a foreign host, not an error.
                apiBaseUrl = plugin.GetSetting("ApiBaseUrl");
            }
            catch
            {
                // No ApiBaseUrl available — treat the host as foreign.
                return false;
            }
            var ownHost = NormalizeHost(apiBaseUrl);
            if (string.IsNullOrEmpty(ownHost)) return false;
            // This is an exact host match only; unlike IsHostOrSubdomainOf, subdomains of the API
            // host are rejected.
            return StripTrailingDot(uri.IdnHost).Equals(ownHost, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True only when <paramref name="host"/> equals <paramref name="domain"/> exactly or
        /// is a subdomain of it (ends with "." + <paramref name="domain"/>).
        ///
        /// Requiring a leading dot anchors the match to a DNS label boundary, so a host such
        /// as <c>evil-fendavan.com</c> does not match <c>fendavan.com</c>.
        ///
        /// A trailing dot (canonical FQDN form) is stripped before matching.
        /// </summary>
        public static bool IsHostOrSubdomainOf(string host, string domain)
        {
            if (string.IsNullOrEmpty(host) || string.IsNullOrEmpty(domain)) return false;
            host = StripTrailingDot(host);
            // A leading dot on the domain is dropped, so ".fendavan.com" behaves the same as
            // "fendavan.com".
            domain = StripTrailingDot(domain).TrimStart('.');
            // A domain made only of dots is empty after trimming and must not match every host.
            if (domain.Length == 0) return false;
            return host.Equals(domain, StringComparison.OrdinalIgnoreCase)
                || host.EndsWith("." + domain, StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsZensavoHost(string host)
        {
            foreach (var allowed in AllowedDomains)
            {
                if (IsHostOrSubdomainOf(host, allowed)) return true;
            }
            return false;
        }

        /// <summary>
        /// A host of just "." is returned unchanged because of the length check.
        /// </summary>
        private static string StripTrailingDot(string host)
        {
            // FQDN form: "host.com." is the same host as "host.com" for DNS purposes.
            if (!string.IsNullOrEmpty(host) && host.Length > 1 && host[host.Length - 1] == '.')
                return host.Substring(0, host.Length - 1);
            return host;
        }

        private static string NormalizeHost(string hostOrUrl)
        {
            if (string.IsNullOrWhiteSpace(hostOrUrl)) return null;
            // Without a scheme, Uri.TryCreate would fail on a bare host, so https is assumed here.
            // If parsing still fails, the raw string with its trailing dot removed is used.
            var input = hostOrUrl.Contains("://") ? hostOrUrl : "https://" + hostOrUrl;
            return Uri.TryCreate(input, UriKind.Absolute, out var parsed)
                ? StripTrailingDot(parsed.IdnHost)
                : StripTrailingDot(hostOrUrl);
        }
    }
}
