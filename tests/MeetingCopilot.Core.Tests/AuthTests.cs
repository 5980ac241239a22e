/*
 * Checks AuthRules validation, code extraction and resend timing, and AuthConfig parsing, all as
 * pure functions with no server.
 */
using System.Text.Json.Nodes;

namespace MeetingCopilot.Core.Tests;

public class AuthTests
{
    [Fact]
    public void Sign_up_and_sign_in_input_is_checked_the_same_way_everywhere()
    {
        Assert.Null(AuthRules.EmailProblem(" ada@example.com "));
        Assert.NotNull(AuthRules.EmailProblem("ada@example"));
        // 250 letters plus the domain make a 255-character address, which is refused.
        Assert.NotNull(AuthRules.EmailProblem(new string('a', 250) + "@x.io"));
        Assert.Equal("Enter your name.", AuthRules.NameProblem(" "));
        Assert.Equal("Use at least 8 characters for your password.", AuthRules.PasswordProblem("short"));
        Assert.Equal("Use at most 128 characters for your password.", AuthRules.PasswordProblem(new string('p', 129)));
        Assert.Equal("The two passwords do not match.", AuthRules.PasswordProblem("long enough", "long enougH"));
        // 128 is inclusive: 128 matching characters pass while 129 fail.
        Assert.Null(AuthRules.PasswordProblem(new string('p', 128), new string('p', 128)));
    }

    [Fact]
    public void Codes_are_taken_from_pasted_text_and_resending_waits()
    {
        // The digits of the trailing validity note are not appended; only the six code digits come
        // back.
        Assert.Equal("123456", AuthRules.NormalizeCode("Your code: 123 456 (valid 10 min)"));
        Assert.Null(AuthRules.CodeProblem(" 12-34-56 "));
        Assert.NotNull(AuthRules.CodeProblem("12345"));
        var sent = new DateTimeOffset(2026, 12, 14, 12, 0, 0, TimeSpan.Zero);
        // Resend waits 30 seconds from the send time. Five seconds before it still shows 30, 9.5 s
        // after it shows 21 (20.5 rounded up), and a minute after it shows 0.
        Assert.Equal((30, 21, 0), (AuthRules.ResendRemaining(sent, sent.AddSeconds(-5)), AuthRules.ResendRemaining(sent, sent.AddSeconds(9.5)), AuthRules.ResendRemaining(sent, sent.AddMinutes(1))));
        Assert.True(AuthRules.IsUnverified(new ServiceException(400, "email_not_verified", "")));
        Assert.True(AuthRules.IsUnverified(new ServiceException(403, "", "")));
        Assert.False(AuthRules.IsUnverified(new ServiceException(401, "INVALID_EMAIL_OR_PASSWORD", "")));
    }

    [Fact]
    public void The_auth_config_turns_on_only_what_the_server_says_is_on()
    {
        // Only a JSON true enables a feature; the string yes leaves password reset off, and an
        // empty object gives Off.
        Assert.Equal(new AuthConfig(true, false), AuthConfig.Parse(JsonNode.Parse("""{"emailVerification":true,"passwordReset":"yes"}""")!));
        Assert.Equal(AuthConfig.Off, AuthConfig.Parse(new JsonObject()));
    }
}
