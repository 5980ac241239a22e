using System.Text.RegularExpressions;

namespace MeetingCopilot.Core;

/// <summary>The checks a sign-up and a sign-in share, kept out of the UI so they decide the same way
/// wherever they run.</summary>
public static partial class AuthRules
{
    public const int MinPassword = 8;
    public const int MaxPassword = 128;
    public const int CodeLength = 6;
    /// <summary>
    /// Also the ceiling of ResendRemaining, so a send time in the future never reports more than
    /// this.
    /// </summary>
    public const int ResendSeconds = 30;

    /// <summary>Why a sign-in email cannot be accepted, or null when it can.</summary>
    public static string? EmailProblem(string? email) =>
        EmailPattern().IsMatch((email ?? "").Trim()) && (email ?? "").Trim().Length <= 254
            ? null
            : "Enter a valid email address.";

    /// <summary>Why a name cannot be accepted, or null when it can.</summary>
    public static string? NameProblem(string? name) =>
        string.IsNullOrWhiteSpace(name) ? "Enter your name." : null;

    public static string? PasswordProblem(string? password, string? confirm = null)
    {
        // Null and empty stop here; whitespace is not trimmed, so eight spaces pass.
        if (string.IsNullOrEmpty(password)) return "Enter a password.";
        if (password.Length < MinPassword) return $"Use at least {MinPassword} characters for your password.";
        if (password.Length > MaxPassword) return $"Use at most {MaxPassword} characters for your password.";
        // A null confirm skips the match check; an empty one still has to equal the password.
        return confirm is not null && confirm != password ? "The two passwords do not match." : null;
    }

    /// <summary>Only the characters that can belong to a <see cref="CodeLength"/>-digit code survive, so
    /// pasting an email, its subject or a code with spaces still produces the code.</summary>
    public static string NormalizeCode(string? text)
    {
        var digits = new string((text ?? "").Where(char.IsAsciiDigit).ToArray());
        // More than six digits keeps the first six, so "12345678" becomes "123456"; fewer are
        // returned as is and fail IsCode.
        return digits.Length <= CodeLength ? digits : digits[..CodeLength];
    }

    public static bool IsCode(string? text) =>
        text is { Length: CodeLength } && text.All(char.IsAsciiDigit);

    /// <summary>
    /// Normalizes first, so "code: 123 456" passes where IsCode on the raw text would reject it.
    /// </summary>
    public static string? CodeProblem(string? text) => IsCode(NormalizeCode(text))
        ? null
        : $"Enter the {CodeLength}-digit code from your email.";

    /// <summary>Seconds before sending another code is allowed, counted from when the last one went.</summary>
    public static int ResendRemaining(DateTimeOffset sentAt, DateTimeOffset now) =>
        (int)Math.Clamp(Math.Ceiling((sentAt.AddSeconds(ResendSeconds) - now).TotalSeconds), 0, ResendSeconds);

    /// <summary>True when a failed sign-in means the account exists but its email is not yet proven, so the
    /// view should send the code and take the user to its page rather than tell them to retype.</summary>
    public static bool IsUnverified(ServiceException e) =>
        e.Code.Equals("EMAIL_NOT_VERIFIED", StringComparison.OrdinalIgnoreCase) || e.Status == 403;

    // One non-whitespace word, an "@", another, then a dot and a last: enough to reject obvious mistakes.
    [GeneratedRegex("^[^\\s@]+@[^\\s@]+\\.[^\\s@]+$")]
    private static partial Regex EmailPattern();
}
