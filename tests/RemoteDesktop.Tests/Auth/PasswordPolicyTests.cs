/*
 * Checks the two password rules: short session passwords drawn from an alphabet with no look-alike
 * characters, and persistent passwords that must be long enough and not common. Each case feeds a
 * sample string to the policy and compares the verdict, so a change to either rule means changing
 * these samples.
 */
using RemoteDesktop.Core.Auth;

namespace RemoteDesktop.Tests.Auth;

public sealed class PasswordPolicyTests
{
    [Fact]
    public void Session_passwords_have_the_chosen_length_and_only_unambiguous_characters()
    {
        // Each length must come out exact, pass IsWellFormed and avoid every look-alike character.
        foreach (var length in new[] { 6, 8, 10 })
        {
            var pw = SessionPassword.Generate(length);
            Assert.Equal(length, pw.Length);
            Assert.True(SessionPassword.IsWellFormed(pw));
            Assert.DoesNotContain(pw, c => "0o1li".Contains(c));
        }
        // A length of 4 is below the minimum, so Generate raises it to 6 rather than refusing.
        Assert.Equal(6, SessionPassword.Generate(4).Length);
        // Two ten-character passwords must differ, so generation cannot be deterministic.
        Assert.NotEqual(SessionPassword.Generate(10), SessionPassword.Generate(10));
        Assert.False(SessionPassword.IsWellFormed(null));
        Assert.False(SessionPassword.IsWellFormed("abc23"));       // too short
        Assert.False(SessionPassword.IsWellFormed("abc2345678x9")); // too long
        Assert.False(SessionPassword.IsWellFormed("ABC234"));      // not from the alphabet
    }

    [Fact]
    public void Persistent_password_needs_twelve_characters_and_must_not_be_common()
    {
        // This sample has eleven characters, one short of the twelve that the TooShort message
        // mentions.
        Assert.Equal(PasswordCheck.TooShort, PasswordPolicy.Check("kisa-sifre1"));
        Assert.Equal(PasswordCheck.Common, PasswordPolicy.Check("Password1234"));
        Assert.Equal(PasswordCheck.Ok, PasswordPolicy.Check("mavi-kapi-dokuz-elma"));
        Assert.Null(PasswordPolicy.Describe(PasswordCheck.Ok));
        Assert.Contains("12", PasswordPolicy.Describe(PasswordCheck.TooShort));
        Assert.NotNull(PasswordPolicy.Describe(PasswordCheck.Common));

        // A generated password must itself pass Check, so Generate has to respect both the length
        // rule and the common-password rule.
        var generated = PasswordPolicy.Generate();
        Assert.Equal(PasswordCheck.Ok, PasswordPolicy.Check(generated));
        Assert.NotEqual(generated, PasswordPolicy.Generate());
    }
}
