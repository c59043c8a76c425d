/*
 * Checks user-supplied names before they become workspace folders and cloud resource names. A
 * valid name is non-empty, starts with a letter, holds only ASCII letters, digits and hyphens, and
 * is at most 63 characters long. Each failure names the rule that was broken.
 */
namespace Lorvivio.Spinup.Core.Services;

/// <summary>
/// Validation of names typed by the user.
/// </summary>
public static class InputValidator
{
    /// <summary>
    /// Longest name accepted, the common limit of DNS labels and most cloud resource names.
    /// </summary>
    public const int MaxResourceNameLength = 63;

    /// <summary>
    /// Validates a resource or stack name; Error is null when the name is valid.
    /// </summary>
    public static (bool IsValid, string? Error) ValidateResourceName(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return (false, "Name cannot be empty");

        if (!char.IsAsciiLetter(name[0]))
            return (false, $"Name '{name}' must start with a letter");

        if (!name.All(c => char.IsAsciiLetterOrDigit(c) || c == '-'))
            return (false, $"Name '{name}' may contain only letters, digits and hyphens");

        if (name.Length > MaxResourceNameLength)
            return (false, $"Name '{name}' is longer than {MaxResourceNameLength} characters");

        return (true, null);
    }
}
