// Plain stand-in for the licence, store and update service that the window calls as `Licensing.*`. The real
// client (src/A/LicenseService.cs, src/A/UpdateChecker.cs, CredentialStore) reads every address, key and text
// from a string table that is not in the sources, so it stays out of the build and this takes its place with
// only the members the window uses: every licence is refused, no credentials are kept, nothing is sold, and no
// newer version is ever reported.
using System.Reflection;

namespace Licensing;

public sealed class LicenseClient
{
    private static readonly LicenseClient _instance = new();

    public static LicenseClient Instance() => _instance;

    /// <summary>
    /// Never licensed: the licence service is not available, which the window treats as a network failure.
    /// </summary>
    public Task<Result> VerifyAsync(string email, string code, bool bindDevice, CancellationToken token) =>
        Task.FromResult(new Result(false, "授权服务不可用，无法验证授权。", null, nameof(Failure.Network)));

    // No credentials are kept, so there are none to forget, delete or load.
    public bool ShouldForgetCredentials(Failure failure) => false;

    public void DeleteCredentials() { }

    public Credentials? LoadCredentials() => null;

    public enum Failure { Network }

    public sealed record Credentials(string Email, string Code);

    public sealed record Result(bool Success, string Message, DateOnly? ExpiresOn, string Status);
}

public static class Store
{
    // There is no registration service; the page opened is blank.
    public static Uri RegistrationPage { get; } = new("about:blank");

    public static Task<Uri> CreatePaymentPageAsync(string email, Guid requestId) => Unavailable();

    public static Task<Uri> CreatePaymentPageAsync(string email, string code) => Unavailable();

    private static Task<Uri> Unavailable() => Task.FromException<Uri>(new StoreException("授权购买和续费服务不可用。"));

    public sealed class StoreException(string message) : Exception(message);
}

public static class Release
{
    public static bool IsPreview() => false;

    /// <summary>
    /// The version of the program itself; this assembly is only its stand-in library.
    /// </summary>
    public static string CurrentVersion() => Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "";

    public static Task<(string, Uri)?> CheckForUpdateAsync() => Task.FromResult<(string, Uri)?>(null);
}

public static class LicenseClock
{
    /// <summary>
    /// Today's date in China (UTC+8), the day licences expire by.
    /// </summary>
    public static DateOnly Today() => DateOnly.FromDateTime(DateTime.UtcNow.AddHours(8));
}
