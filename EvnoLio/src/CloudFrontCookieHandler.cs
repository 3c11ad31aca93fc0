/*
 * Keeps the cookies that responses set and sends them back on later requests through the same
 * handler. SendAsync attaches the matching stored cookies, passes the request to the inner
 * handler, and then records any Set-Cookie headers from the response. The store lives as long as
 * the handler instance and is keyed by cookie name alone, so a newer cookie with the same name
 * replaces the older one whatever its domain or path.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace EvnoLio
{
    /// <summary>
    /// HttpMessageHandler decorator that captures and replays Set-Cookie headers
    /// for CloudFront signed cookies. Host-scoped and thread-safe.
    /// </summary>
    public class CloudFrontCookieHandler : DelegatingHandler
    {
        private readonly ConcurrentDictionary<string, CookieEntry> _cookies =
            new ConcurrentDictionary<string, CookieEntry>();

        public CloudFrontCookieHandler(HttpMessageHandler innerHandler) : base(innerHandler)
        {
        }

        protected override async Task<HttpResponseMessage> SendAsync(
            HttpRequestMessage request, CancellationToken cancellationToken)
        {
            AddCookiesToRequest(request);

            var response = await base.SendAsync(request, cancellationToken)
                                      .ConfigureAwait(false);

            ExtractCookies(response, request.RequestUri);

            return response;
        }

        private void ExtractCookies(HttpResponseMessage response, Uri requestUri)
        {
            if (!response.Headers.TryGetValues("Set-Cookie", out var setCookieHeaders))
                return;

            foreach (var header in setCookieHeaders)
            {
                // The name=value pair is the text before the first semicolon, so for x=1; Path=/a
                // it is x=1. Headers with no '=' or an empty name are skipped below.
                var semicolonIndex = header.IndexOf(';');
                var nameValue = semicolonIndex > 0 ? header.Substring(0, semicolonIndex) : header;

                var eqIndex = nameValue.IndexOf('=');
                if (eqIndex <= 0)
                    continue;

                var name = nameValue.Substring(0, eqIndex);
                var domain = ParseAttribute(header, "Domain") ?? requestUri.Host;
                var path = ParseAttribute(header, "Path") ?? "/";

                // A cookie is not stored when its domain fails the host check against the request
                // host. When there is no Domain attribute, the request host itself is used.
                if (!UrlSecurity.IsHostOrSubdomainOf(requestUri.Host, domain))
                {
                    continue;
                }

                // Leading dots are stripped from the domain so that later matching compares bare
                // host names.
                _cookies[name] = new CookieEntry
                {
                    NameValue = nameValue,
                    Domain = domain.TrimStart('.'),
                    Path = path
                };
            }
        }

        private void AddCookiesToRequest(HttpRequestMessage request)
        {
            if (_cookies.IsEmpty)
                return;

            var cookieStrings = _cookies.Values
                                        .Where(c => UrlSecurity.IsHostOrSubdomainOf(request.RequestUri.Host, c.Domain) &&
                                                    IsPathMatch(request.RequestUri.AbsolutePath, c.Path))
                                        .Select(c => c.NameValue);

            // An empty join means no stored cookie fits this host and path, and the request's own
            // Cookie header is then left alone. Otherwise any existing header is replaced, and
            // TryAddWithoutValidation keeps the joined value from being parsed.
            var joined = string.Join("; ", cookieStrings);
            if (!string.IsNullOrEmpty(joined))
            {
                request.Headers.Remove("Cookie");
                request.Headers.TryAddWithoutValidation("Cookie", joined);
            }
        }

        /// <summary>
        /// Empty and root paths match every request. For a cookie path /docs/ the trimmed form is
        /// /docs, so /docs and /docs/a match but /docsx does not.
        /// </summary>
        private static bool IsPathMatch(string requestPath, string cookiePath)
        {
            if (string.IsNullOrEmpty(cookiePath))
                return true;

            var normalizedCookiePath = cookiePath.TrimEnd('/');
            if (normalizedCookiePath.Length == 0)
                return true;

            return requestPath.Equals(cookiePath, StringComparison.Ordinal) ||
                   requestPath.Equals(normalizedCookiePath, StringComparison.Ordinal) ||
                   requestPath.StartsWith(normalizedCookiePath + "/", StringComparison.Ordinal);
        }

        private static string ParseAttribute(string header, string attrName)
        {
            // Tries the attribute with a space after the semicolon first and then without one,
            // ignoring case. The value runs to the next semicolon or to the end, so in x=1;
            // Path=/a it is /a. A missing attribute gives null.
            var token = "; " + attrName + "=";
            var idx = header.IndexOf(token, StringComparison.OrdinalIgnoreCase);
            if (idx < 0)
            {
                token = ";" + attrName + "=";
                idx = header.IndexOf(token, StringComparison.OrdinalIgnoreCase);
            }
            if (idx < 0) return null;

            var start = idx + token.Length;
            var end = header.IndexOf(';', start);
            return end > 0 ? header.Substring(start, end - start) : header.Substring(start);
        }

        private class CookieEntry
        {
            public string NameValue;
            public string Domain;
            public string Path;
        }
    }
}
