/*
 * Stores an email and code pair as JSON through UserProtectedJson in a file under the local
 * application data folder, and reads it back.
 */
using System.IO;

namespace bianokxnew;

internal sealed class CredentialStore
{
    private string _path;

    public CredentialStore(string path)
    {
        this._path = path;
    }

    internal static CredentialStore Instance => _instance;

    internal CredentialStore.Credentials Load()
    {
        CredentialStore.Credentials credentials = UserProtectedJson.Load<CredentialStore.Credentials>(_path);
        // A null result from UserProtectedJson.Load, or a blank or whitespace-only email or code,
        // yields null, so callers get both values or none.
        if (string.IsNullOrWhiteSpace(credentials?.Email)
            || string.IsNullOrWhiteSpace(credentials.Code))
        {
            return null;
        }

        return credentials;
    }

    internal void Save(string email, string code)
    {
        UserProtectedJson.Save(_path, new CredentialStore.Credentials(email, code));
    }

    /// <summary>
    /// The shared path is built once, when the type is initialised.
    /// </summary>
    private static readonly CredentialStore _instance = new CredentialStore(Path.Combine(
              Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData
              ),
              global::ai.bmp.A(),
              global::ai.bmp.a()
            )
        );

    internal sealed record Credentials(string Email, string Code);
}
