/*
 * Client-side license checks that talk to a remote license service over HTTP and tie a license to
 * this machine's network adapter hardware addresses. RequestAuthorizationAsync posts JSON and
 * returns a validated authorization URI. RedeemAsync posts form data and parses a comma-separated
 * reply; when asked, it binds an unbound license to the first adapter and redeems again. The
 * key-based authorization request and the redeem path both gather the local adapter list from
 * GetAdapterAddresses, and all requests go through the two static HttpClient instances. Rejections
 * come back as LicenseException on the JSON path and as a RedeemResult message on the form path,
 * while a non-success status on the form path throws from EnsureSuccessStatusCode.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Threading.Tasks;

namespace A
{
    internal static class LicenseService
    {
        internal const string DefaultCode = "8888";
        internal static readonly Uri BaseUri = new Uri(ai.bmp.P());
        private const string AuthBaseUrl = "https://auth.license-host.example/ea/";
        /// <summary>
        /// Used for the form-encoded redeem and bind posts. Redirects are not followed, so a 3xx
        /// reply is not a success status and EnsureSuccessStatusCode throws.
        /// </summary>
        private static readonly HttpClient FormClient = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(10) };
        /// <summary>
        /// Used for the JSON authorization posts. The 8192-byte buffer cap makes a larger response
        /// fail while it is read into memory, so it is never parsed.
        /// </summary>
        private static readonly HttpClient JsonClient = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(18), MaxResponseContentBufferSize = 8192 };

        // China-calendar day
        internal static DateOnly ChinaToday() => DateOnly.FromDateTime(DateTime.UtcNow.AddHours(8));

        internal static async Task<Uri> RequestAuthorizationAsync(string account, string licenseKey)
        {
            // Addresses have one substring replaced and are capped at 32 before being sent as an
            // array. With no qualifying adapter, no request is sent at all.
            string[] addresses = GetAdapterAddresses().Select(v => v.Replace(ai.bmp.y(), ai.bmp.Z(), StringComparison.Ordinal)).Take(32).ToArray();
            if (addresses.Length == 0)
            {
                throw new LicenseException(ai.bmp.aB());
            }
            using HttpResponseMessage httpResponseMessage = await JsonClient.PostAsJsonAsync(ai.bmp.aA(), new db<string, string, string, string, string[]>(ai.bmp.ab(), ai.bmp.b(), account, licenseKey, addresses));
            return await ReadAuthorizationAsync(httpResponseMessage);
        }

        /// <summary>
        /// Identifies the request by a Guid instead of a license key, so no adapter list is
        /// gathered or sent.
        /// </summary>
        internal static async Task<Uri> RequestAuthorizationAsync(string account, Guid requestId)
        {
            using HttpResponseMessage httpResponseMessage = await JsonClient.PostAsJsonAsync(ai.bmp.aA(), new dc<string, string, string, Guid>(ai.bmp.aa(), ai.bmp.b(), account, requestId));
            return await ReadAuthorizationAsync(httpResponseMessage);
        }

        private static async Task<Uri> ReadAuthorizationAsync(HttpResponseMessage response)
        {
            // The body is read and parsed before the status check so that an error reply can
            // supply its own message. A non-JSON body makes JsonDocument.Parse throw JsonException
            // before the status is looked at.
            byte[] array = await response.Content.ReadAsByteArrayAsync();
            using JsonDocument jsonDocument = JsonDocument.Parse(array);
            if (!response.IsSuccessStatusCode)
            {
                JsonElement jsonElement;
                // The error property's text is used only when it is a JSON string; otherwise a
                // fixed message is used.
                throw new LicenseException(jsonDocument.RootElement.TryGetProperty(ai.bmp.ae(), out jsonElement) && jsonElement.ValueKind == JsonValueKind.String ? jsonElement.GetString() : ai.bmp.aF());
            }
            return ParseAuthorizationUri(jsonDocument.RootElement);
        }

        // Accept only a well-formed UUID from the fixed license-auth host.
        internal static Uri ParseAuthorizationUri(JsonElement root)
        {
            JsonElement jsonElement;
            JsonElement jsonElement2;
            Uri uri;
            Guid guid;
            // Every check must pass: the status property must equal the expected value, and the
            // URI must be a string that is absolute HTTPS on the expected host and default port,
            // with no user info, query or fragment, and a path starting with the expected prefix.
            // The text after the first five path characters must then parse exactly as a Guid in
            // the given format, so any extra trailing segment fails.
            if (!root.TryGetProperty(ai.bmp.B(), out jsonElement) || !jsonElement.ValueEquals(ai.bmp.b()) || !root.TryGetProperty(ai.bmp.C(), out jsonElement2) || jsonElement2.ValueKind != JsonValueKind.String || !System.Uri.TryCreate(jsonElement2.GetString(), UriKind.Absolute, out uri) || uri.Scheme != System.Uri.UriSchemeHttps || uri.Host != ai.bmp.c() || !uri.IsDefaultPort || uri.UserInfo.Length != 0 || uri.Query.Length != 0 || uri.Fragment.Length != 0 || !uri.AbsolutePath.StartsWith(ai.bmp.D(), StringComparison.Ordinal) || !System.Guid.TryParseExact(uri.AbsolutePath.Substring(5), ai.bmp.d(), out guid))
            {
                throw new LicenseException(ai.bmp.E());
            }
            return uri;
        }

        /// <summary>
        /// Returns a result instead of throwing when no adapter qualifies, but HTTP failures from
        /// either post throw. When bindIfUnbound is true and the first redeem reports NeedsBinding,
        /// one bind post is made and the redeem runs once more. That second result is returned as
        /// it is, even if it still needs binding.
        /// </summary>
        internal static async Task<RedeemResult> RedeemAsync(string account, string licenseKey, bool bindIfUnbound)
        {
            List<string> list = GetAdapterAddresses();
            if (list.Count == 0)
            {
                return new RedeemResult(ai.bmp.aB(), null, false);
            }
            RedeemResult result = await RedeemWithAddressesAsync(account, licenseKey, list);
            if (!bindIfUnbound || !result.NeedsBinding)
            {
                return result;
            }
            // Unbound license: bind it to the first adapter, then redeem again.
            Dictionary<string, string> dictionary = new Dictionary<string, string>();
            dictionary[ai.bmp.ac()] = licenseKey;
            // Only the first adapter is bound, in the order GetAdapterAddresses yields them.
            dictionary[ai.bmp.af()] = list[0];
            using FormUrlEncodedContent formUrlEncodedContent = new FormUrlEncodedContent(dictionary);
            using HttpResponseMessage httpResponseMessage = await FormClient.PostAsync(ai.bmp.aG(), formUrlEncodedContent);
            httpResponseMessage.EnsureSuccessStatusCode();
            return await RedeemWithAddressesAsync(account, licenseKey, list);
        }

        private static async Task<RedeemResult> RedeemWithAddressesAsync(string account, string licenseKey, IReadOnlyList<string> addresses)
        {
            Dictionary<string, string> dictionary = new Dictionary<string, string>();
            dictionary[ai.bmp.aC()] = account;
            dictionary[ai.bmp.ac()] = licenseKey;
            dictionary[ai.bmp.aD()] = ai.bmp.ad();
            using FormUrlEncodedContent formUrlEncodedContent = new FormUrlEncodedContent(dictionary);
            using HttpResponseMessage httpResponseMessage = await FormClient.PostAsync(ai.bmp.aE(), formUrlEncodedContent);
            httpResponseMessage.EnsureSuccessStatusCode();
            // The China-calendar day is passed in, so the expiry checks follow that day rather
            // than the local one.
            return ParseRedeemResponse(await httpResponseMessage.Content.ReadAsStringAsync(), account, licenseKey, addresses, ChinaToday());
        }

        // Parse the redeem response, then enforce local adapter and expiry rules.
        internal static RedeemResult ParseRedeemResponse(string response, string account, string licenseKey, IReadOnlyList<string> addresses, DateOnly today)
        {
            string text = response.Trim();
            // The suffix is removed as the last four characters, matched without case, together
            // with any whitespace before it.
            if (text.EndsWith(ai.bmp.e(), StringComparison.OrdinalIgnoreCase))
            {
                text = text.Substring(0, text.Length - 4).TrimEnd();
            }
            string[] array = text.Split(',', StringSplitOptions.None);
            // The reply must split into exactly 12 fields with an empty last one, meaning it ends
            // with a comma. Fields 2 and 10 must both equal the key exactly, and field 3 must
            // equal the account ignoring case. For example, eleven values each followed by a comma
            // give 12 fields, the last one empty.
            if (array.Length != 12 || array[11].Length != 0 || !string.Equals(array[2], licenseKey, StringComparison.Ordinal) || !string.Equals(array[3], account, StringComparison.OrdinalIgnoreCase) || !string.Equals(array[10], licenseKey, StringComparison.Ordinal))
            {
                return new RedeemResult(ai.bmp.F(), null, false);
            }
            // Fields 7 and 8 are checked one at a time against the same expected value, so each
            // failure gets its own message.
            if (array[7] != ai.bmp.b())
            {
                return new RedeemResult(ai.bmp.f(), null, false);
            }
            if (array[8] != ai.bmp.b())
            {
                return new RedeemResult(ai.bmp.G(), null, false);
            }
            // Fields 4 and 5 are the start and end days in one exact format, and a start after the
            // end counts as malformed. Both ends are inclusive, so a today equal to either day
            // passes the checks below.
            if (!DateOnly.TryParseExact(array[4], ai.bmp.g(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var result) || !DateOnly.TryParseExact(array[5], ai.bmp.g(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var result2) || result > result2)
            {
                return new RedeemResult(ai.bmp.H(), null, false);
            }
            if (today < result)
            {
                return new RedeemResult(ai.bmp.h(), null, false);
            }
            if (today > result2)
            {
                return new RedeemResult(ai.bmp.I() + result2.ToString(ai.bmp.g()) + ai.bmp.i(), null, false);
            }
            // Field 9 holds the bound address. A fixed marker, ignoring case, means unbound, and
            // that is the only result with NeedsBinding set to true.
            string text2 = array[9].Trim();
            if (text2.Equals(ai.bmp.J(), StringComparison.OrdinalIgnoreCase))
            {
                return new RedeemResult(ai.bmp.j(), null, true);
            }
            // Dashes become colons to match the local format, so a dash-separated address matches
            // the colon-separated local one in any letter case.
            if (!addresses.Contains(text2.Replace('-', ':'), StringComparer.OrdinalIgnoreCase))
            {
                return new RedeemResult(ai.bmp.K(), null, false);
            }
            // Only this success case carries the end day in ExpiresOn.
            return new RedeemResult(ai.bmp.k() + result2.ToString(ai.bmp.g()) + ai.bmp.L(), result2, false);
        }

        // Convert physical adapters into uppercase colon-delimited MAC strings.
        private static List<string> GetAdapterAddresses()
        {
            // An adapter is skipped if its name and description, joined by a separator, contain
            // any of these texts, ignoring case.
            string[] excluded = [
                ai.bmp.l(),
                ai.bmp.M(),
                ai.bmp.m(),
                ai.bmp.N(),
                ai.bmp.n(),
                ai.bmp.O(),
                ai.bmp.o()
            ];
            // Only adapters that are up and either Ethernet or Wi-Fi count, and their addresses
            // must be six bytes and not all zero. BitConverter yields uppercase hex pairs joined
            // by dashes, which become colons. Duplicates shared by several adapters are dropped,
            // keeping the first-seen order.
            return (from n in NetworkInterface.GetAllNetworkInterfaces()
                    where n.OperationalStatus == OperationalStatus.Up && (n.NetworkInterfaceType == NetworkInterfaceType.Ethernet || n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211) && !excluded.Any((string v) => (n.Name + ai.bmp.z() + n.Description).Contains(v, StringComparison.OrdinalIgnoreCase))
                    select n.GetPhysicalAddress().GetAddressBytes() into m
                    where m.Length == 6 && m.Any((byte v) => v != 0)
                    select BitConverter.ToString(m).Replace('-', ':')).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Message carries the outcome text in every case. ExpiresOn is set only on success, and
        /// NeedsBinding only for the unbound case.
        /// </summary>
        internal sealed record RedeemResult(string Message, DateOnly? ExpiresOn = null, bool NeedsBinding = false);

        /// <summary>
        /// Thrown on the authorization path when no adapter qualifies, on error replies and on
        /// rejected URIs. Its message is the service's error text or a fixed one.
        /// </summary>
        internal sealed class LicenseException : Exception
        {
            public LicenseException(string? message) : base(message)
            {
            }
        }
    }
}
