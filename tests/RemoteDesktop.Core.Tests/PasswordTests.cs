/*
 * Checks generated session and permanent passwords and the permanent password policy. Check
 * reports the first rule that fails: too short, then too common, then too simple. Describe gives
 * text for every failure and null only for Ok.
 */
using RemoteDesktop.Core.Auth;

namespace RemoteDesktop.Core.Tests;

public class PasswordTests
{
    [Fact]
    public void Generated_passwords_pass_the_policy()
    {
        var session = SessionPassword.Generate();
        Assert.Equal(SessionPassword.DefaultLength, session.Length);
        // Session passwords must contain none of the look-alike characters 0, O, 1, l and I.
        Assert.DoesNotContain(session, c => "0O1lI".Contains(c));

        var permanent = PasswordPolicy.Generate();
        Assert.Equal(PasswordPolicy.GeneratedLength, permanent.Length);
        Assert.Equal(PasswordCheck.Ok, PasswordPolicy.Check(permanent));
        Assert.Null(PasswordPolicy.Describe(PasswordCheck.Ok));

        Assert.Throws<ArgumentOutOfRangeException>(() => SessionPassword.Generate(0));
    }

    [Theory]
    [InlineData(null, PasswordCheck.TooShort)]
    [InlineData("Kisa-Sifre1", PasswordCheck.TooShort)]
    [InlineData("Password1234", PasswordCheck.TooCommon)]
    [InlineData("YÖNETİM2024!!", PasswordCheck.TooCommon)]
    [InlineData("1907FENERBAHÇE!", PasswordCheck.TooCommon)]
    [InlineData("abababababab", PasswordCheck.TooSimple)]
    [InlineData("abcdefghijklm", PasswordCheck.TooSimple)]
    [InlineData("9876543210zy", PasswordCheck.Ok)]
    [InlineData("Ağaç-Kovuğu-91", PasswordCheck.Ok)]
    public void Policy_reports_the_first_rule_that_fails(string? password, PasswordCheck expected)
    {
        var check = PasswordPolicy.Check(password!);
        Assert.Equal(expected, check);
        Assert.Equal(expected == PasswordCheck.Ok, PasswordPolicy.Describe(check) is null);
    }
}
