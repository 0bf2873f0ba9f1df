/*
 * Fetches a small JSON document over HTTP and decides whether it names a usable HTTPS endpoint
 * whose expiry date is later than this build's date. CheckAsync downloads and parses the response,
 * then passes the root element to Evaluate together with the build date read from assembly
 * metadata and the packaged flag from LighterOrderSigner. Evaluate returns null when the document
 * is switched off, when its date is not later than the build date, or when a packaged build's
 * endpoint path fails to match. It throws on unparsable dates or on an endpoint that fails the
 * scheme, host, port or user-info checks.
 */
using System;
using System.Globalization;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using bianokxnew;

namespace A
{
    internal static class UpdateChecker
    {
        private const string DownloadHost = "dl.updates.example";
        /// <summary>
        /// The client is shared by every call: redirects are not followed, and requests time out
        /// after 10 seconds. A body larger than 32768 bytes makes the buffered read throw.
        /// </summary>
        private static readonly HttpClient Client = new((HttpMessageHandler)new HttpClientHandler { AllowAutoRedirect = false })
        {
            Timeout = TimeSpan.FromSeconds(10.0),
            MaxResponseContentBufferSize = 32768L
        };
        /// <summary>
        /// Single throws unless exactly one assembly metadata entry has this key, so a missing or
        /// duplicated entry makes the first use of the class fail.
        /// </summary>
        private static readonly string buildDate = ((AssemblyMetadataAttribute)Attribute.GetCustomAttributes(typeof(UpdateChecker).Assembly, typeof(AssemblyMetadataAttribute)).Single((Attribute attribute) => ((AssemblyMetadataAttribute)attribute).Key == ai.bmp.ag())).Value;
        private static readonly bool metadataFlag = Attribute.GetCustomAttributes(typeof(UpdateChecker).Assembly, typeof(AssemblyMetadataAttribute)).Any((Attribute attribute) => ((AssemblyMetadataAttribute)attribute).Key == ai.bmp.aH() && ((AssemblyMetadataAttribute)attribute).Value == ai.bmp.ah());

        internal static string BuildDate => buildDate;

        internal static bool MetadataFlag => metadataFlag;

        internal static async Task<(string ExpireDate, Uri Endpoint)?> CheckAsync()
        {
            using HttpResponseMessage response = await Client.GetAsync(ai.bmp.aI());
            // A non-success status throws here, before any parsing.
            response.EnsureSuccessStatusCode();
            byte[] bytes = await response.Content.ReadAsByteArrayAsync();
            using (JsonDocument document = JsonDocument.Parse(bytes))
                return Evaluate(document.RootElement, BuildDate, LighterOrderSigner.IsPackaged);
        }

        internal static (string ExpireDate, Uri Endpoint)? Evaluate(JsonElement root, string executableDate, bool packaged = false)
        {
            // GetProperty throws if the key is absent, and GetBoolean throws if the value is not a
            // JSON boolean.
            if (!root.GetProperty(ai.bmp.p()).GetBoolean())
                return null;

            string rawExpireDate = root.GetProperty(ai.bmp.Q()).GetString()!;
            // Both raw dates get the same prefix and the same exact format, so they are parsed and
            // compared the same way.
            if (!DateOnly.TryParseExact(ai.bmp.q() + rawExpireDate, ai.bmp.R(), CultureInfo.InvariantCulture, DateTimeStyles.None, out DateOnly expireDate)
                || !DateOnly.TryParseExact(ai.bmp.q() + executableDate, ai.bmp.R(), CultureInfo.InvariantCulture, DateTimeStyles.None, out DateOnly buildDate))
                throw new InvalidOperationException(ai.bmp.r());

            // An expiry equal to the build date counts as not newer.
            if (expireDate <= buildDate)
                return null;

            // An absolute URI is required, with HTTPS, the expected host, the default port and no
            // user info. Any failure throws rather than returning null.
            if (!Uri.TryCreate(root.GetProperty(ai.bmp.S()).GetString(), UriKind.Absolute, out Uri? endpoint)
                || endpoint.Scheme != Uri.UriSchemeHttps
                || endpoint.Host != ai.bmp.s()
                || !endpoint.IsDefaultPort
                || endpoint.UserInfo.Length != 0)
                throw new InvalidOperationException(ai.bmp.T());

            // The expiry string is escaped so that any regex characters in it match literally.
            if (packaged && !Regex.IsMatch(endpoint.AbsolutePath, ai.bmp.t() + Regex.Escape(rawExpireDate) + ai.bmp.U()))
                return null;

            return (rawExpireDate, endpoint);
        }
    }
}
