/*
 * Signs immediate-or-cancel market orders and creates short-lived auth tokens by calling a native
 * Windows x64 signing library through P/Invoke. The constructor normalizes and range-checks the
 * key and indexes, and the static validators apply the same checks to raw strings before an
 * instance exists. Each signing operation takes one process-wide lock, re-creates the native
 * client with this instance's host, key, chain id and indexes, and then makes one native call. It
 * copies the returned UTF-8 pointers into managed strings and frees every non-zero pointer in a
 * finally block, so failures still release native memory.
 */
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;

namespace bianokxnew;

internal sealed class LighterOrderSigner
{
    internal const string Mainnet = "https://mainnet.zklighter.elliot.ai";
    internal const string Testnet = "https://testnet.zklighter.elliot.ai";
    private const byte CreateOrderTransaction = 14;
    private const int MarketOrder = 1;
    private const int ImmediateOrCancel = 0;
    private const string Library = "lighter-signer-windows-amd64.dll";
    /// <summary>
    /// Static, so every signer instance shares it; another instance cannot re-initialize the native
    /// client between this instance's initialization and its signing call.
    /// </summary>
    private static readonly object NativeGate = new();
    private readonly string _privateKey;
    private readonly string _host;
    private readonly int _chainId;
    private readonly int _apiKeyIndex;
    private readonly long _accountIndex;

    /// <summary>
    /// Repeats the platform test in InitializeClient, so callers can check support without loading
    /// the library.
    /// </summary>
    internal static bool IsPackaged => OperatingSystem.IsWindows()
        && RuntimeInformation.ProcessArchitecture == Architecture.X64;

    internal LighterOrderSigner(string privateKey, int apiKeyIndex, long accountIndex, bool testnet = false)
    {
        // A "0x" prefix is accepted and stripped; the remaining key must be exactly 80 hex digits.
        var key = privateKey.Trim();
        if (key.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            key = key[2..];
        // 281,474,976,710,655 is 2^48 − 1, the largest account index accepted here and in
        // TryIndexes.
        if (!IsSecret(key) || apiKeyIndex is < 2 or > 254 || accountIndex is < 0 or > 281_474_976_710_655)
            throw new ArgumentException("Lighter API 私钥、密钥编号或账户编号无效。");
        _privateKey = key;
        _apiKeyIndex = apiKeyIndex;
        _accountIndex = accountIndex;
        _host = testnet ? Testnet : Mainnet;
        _chainId = testnet ? 300 : 304;
    }

    private static bool IsSecret(string key)
        => key.Length == 80 && key.All(Uri.IsHexDigit);

    /// <summary>
    /// An empty secret passes, so only the indexes are checked; a non-empty secret gets the same
    /// prefix stripping and hex-length test as the constructor.
    /// </summary>
    internal static bool ValidCredentials(string account, string secret, string key)
        => TryIndexes(account, key, out _, out _)
        && (secret.Length == 0
            || IsSecret(secret.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? secret[2..] : secret));

    /// <summary>
    /// The non-short-circuit &amp; makes both TryParse calls always run, so both out values are
    /// assigned. NumberStyles.None rejects signs, spaces and separators, so "+5" or " 5" fail.
    /// </summary>
    internal static bool TryIndexes(string account, string key, out long accountIndex, out int keyIndex)
        => (int.TryParse(key, NumberStyles.None, CultureInfo.InvariantCulture, out keyIndex)
        && keyIndex is >= 2 and <= 254)
        & (long.TryParse(account, NumberStyles.None, CultureInfo.InvariantCulture, out accountIndex)
        && accountIndex is >= 0 and <= 281_474_976_710_655);

    internal string CreateAuthToken(DateTimeOffset now)
    {
        lock (NativeGate)
        {
            InitializeClient();
            // The deadline is five minutes after now in Unix seconds; for example, 1,000,000
            // becomes 1,000,300.
            var result = CreateAuthToken(
                now.AddMinutes(5).ToUnixTimeSeconds(),
                _apiKeyIndex,
                _accountIndex);
            try
            {
                // A null or empty token counts as failure, just like a non-zero error pointer.
                if (result.Error != 0 || Marshal.PtrToStringUTF8(result.Value) is not { Length: > 0 } token)
                    throw new InvalidOperationException("Lighter 无法生成账户查询凭证。");
                return token;
            }
            finally
            {
                Release(result.Value, result.Error);
            }
        }
    }

    internal SignedOrder SignMarketOrder(int marketId, long clientId, long scaledQuantity, uint scaledLimit, bool sell, bool reduceOnly, long nonce)
    {
        // The client id shares the 48-bit upper bound, and zero is rejected.
        if (marketId < 0
            || clientId is <= 0 or > 281_474_976_710_655
            || scaledQuantity <= 0
            || scaledLimit == 0
            || nonce < 0)
        {
            throw new ArgumentException("Lighter 委托参数无效。");
        }
        lock (NativeGate)
        {
            InitializeClient();
            // The cast reinterprets the uint's bits, so 3,000,000,000 arrives as −1,294,967,296.
            // The eight zeros after reduceOnly leave trigger price, expiry, integrator fees and
            // self-trade fields at zero.
            var result = SignCreateOrder(
                marketId,
                clientId,
                scaledQuantity,
                unchecked((int)scaledLimit),
                sell ? 1 : 0,
                MarketOrder,
                ImmediateOrCancel,
                reduceOnly ? 1 : 0,
                0,
                0,
                0,
                0,
                0,
                0,
                0,
                0,
                nonce,
                _apiKeyIndex,
                _accountIndex);
            try
            {
                // The type byte must equal the create-order code, and both the JSON and the hash
                // must be non-empty.
                if (result.Error != 0 || result.Type != CreateOrderTransaction
                    || Marshal.PtrToStringUTF8(result.Json) is not { Length: > 0 } json
                    || Marshal.PtrToStringUTF8(result.Hash) is not { Length: > 0 } hash)
                {
                    throw new InvalidDataException("Lighter 无法签署带价格保护的 IOC 委托。");
                }
                return new SignedOrder(result.Type, json, hash);
            }
            finally
            {
                // MessageToSign is never read, but it is still freed along with the other
                // pointers.
                Release(result.Json, result.Hash, result.MessageToSign, result.Error);
            }
        }
    }

    private void InitializeClient()
    {
        if (!OperatingSystem.IsWindows()
            || RuntimeInformation.ProcessArchitecture != Architecture.X64)
        {
            throw new PlatformNotSupportedException("Lighter 交易需要 Windows x64 客户端。");
        }
        nint status;
        // Only load and binding failures are wrapped; any other exception propagates unchanged.
        try { status = CreateClient(_host, _privateKey, _chainId, _apiKeyIndex, _accountIndex); }
        catch (Exception ex) when (ex is DllNotFoundException or BadImageFormatException or EntryPointNotFoundException)
        {
            throw new InvalidOperationException("当前客户端无法加载兼容的 Lighter 官方签名库。", ex);
        }
        // A zero status means success; a non-zero status is a native pointer, which is freed
        // before throwing.
        if (status == 0) return;
        Release(status);
        throw new InvalidOperationException("Lighter 无法初始化签名客户端，请检查 API 私钥和编号。");
    }

    /// <summary>
    /// Zero pointers are skipped, so partly filled results can be passed as they are.
    /// </summary>
    private static void Release(params nint[] values)
    {
        foreach (var value in values)
            if (value != 0) Free(value);
    }

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    private static extern nint CreateClient(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string host,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string key,
        int chainId,
        int apiKeyIndex,
        long accountIndex);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    private static extern NativeResult CreateAuthToken(long deadline, int apiKeyIndex, long accountIndex);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    private static extern NativeOrder SignCreateOrder(
        long marketIndex,
        long clientOrderIndex,
        long baseAmount,
        int price,
        int isAsk,
        int orderType,
        int timeInForce,
        int reduceOnly,
        int triggerPrice,
        long orderExpiry,
        long integratorIndex,
        int integratorTakerFee,
        int integratorMakerFee,
        byte selfTradeBehavior,
        byte selfTradeEquality,
        byte skipNonce,
        long nonce,
        int apiKeyIndex,
        long accountIndex);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    private static extern void Free(nint value);

    internal sealed record SignedOrder(byte Type, string Json, string Hash);

    /// <summary>
    /// The field order and types must match the native struct returned by value, because the
    /// runtime lays the fields out in declaration order.
    /// </summary>
    private struct NativeOrder
    {
        public byte Type;
        public nint Json;
        public nint Hash;
        public nint MessageToSign;
        public nint Error;
    }

    private struct NativeResult
    {
        public nint Value;
        public nint Error;
    }
}
