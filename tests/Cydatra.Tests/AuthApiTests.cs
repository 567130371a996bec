using Cydatra.App;
using Xunit;

namespace Cydatra.Tests
{
    public class AuthApiTests
    {
        [Fact]
        public void WellFormedEmailPasses()
        {
            // A plus tag in the local part must be accepted, so '+' cannot count as a bad
            // character.
            Assert.Equal(AuthApi.EmailProblem.None, AuthApi.CheckEmail("user+vpn@example.com"));
        }

        [Fact]
        public void BadlyFormedEmailsAreRefusedWithTheirProblem()
        {
            // Whitespace-only input reports Empty, not HasSpaces: emptiness is judged before
            // spaces.
            Assert.Equal(AuthApi.EmailProblem.Empty, AuthApi.CheckEmail("   "));
            Assert.Equal(AuthApi.EmailProblem.NoAt, AuthApi.CheckEmail("user.mail.ru"));
            Assert.Equal(AuthApi.EmailProblem.ManyAt, AuthApi.CheckEmail("user@@mail.ru"));
            Assert.Equal(AuthApi.EmailProblem.HasSpaces, AuthApi.CheckEmail("us er@mail.ru"));
            Assert.Equal(AuthApi.EmailProblem.NonLatin, AuthApi.CheckEmail("почта@mail.ru"));
            Assert.Equal(AuthApi.EmailProblem.BadLocalPart, AuthApi.CheckEmail(".user@mail.ru"));
            // A domain without a dot and a domain starting with a hyphen both report BadDomain.
            Assert.Equal(AuthApi.EmailProblem.BadDomain, AuthApi.CheckEmail("user@mail"));
            Assert.Equal(AuthApi.EmailProblem.BadDomain, AuthApi.CheckEmail("user@-mail.ru"));
            Assert.NotEqual(string.Empty, AuthApi.EmailProblemText(AuthApi.EmailProblem.NoAt));
        }

        [Fact]
        public void CodeIsExactlySixDigits()
        {
            Assert.True(AuthApi.IsValidCode("012345"));
            Assert.False(AuthApi.IsValidCode("12345"));
            Assert.False(AuthApi.IsValidCode("1234567"));
            Assert.False(AuthApi.IsValidCode("12a456"));
            // Arabic-Indic digits are refused: only ASCII 0-9 count, though char.IsDigit would
            // accept them.
            Assert.False(AuthApi.IsValidCode("١٢٣٤٥٦"));
            Assert.False(AuthApi.IsValidCode(null));
        }
    }
}
