namespace bianokxnew;

/// <summary>
/// Keeps text shown in a one-line label on one line.
/// </summary>
internal static class UiTextSanitizer
{
    internal static string Clean(string text) => new(text.Where(ch => !char.IsControl(ch)).ToArray());
}
