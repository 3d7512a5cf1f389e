/*
 * Checks the exact enum parser on country codes, and the extensions that format decimals without
 * regard to culture, resolve escape sequences and cut unit text off amounts.
 */
using System.Globalization;
using System.Threading;
using s2industries.ZUGFeRD;
using Xunit;

namespace ZUGFeRDComposer.Tests
{
  public class EnumAndExtensionsTests
  {
    [Fact]
    public void EnumParsesNamesAndDefinedCodes()
    {
      Assert.True(Enum<CountryCodes>.TryParseExact("de", true, out var country));
      Assert.Equal(CountryCodes.DE, country);
      Assert.True(Enum<CountryCodes>.TryParseExact("040", true, out country));
      Assert.Equal(CountryCodes.AT, country);
      Assert.False(Enum<CountryCodes>.TryParseExact("999", true, out _));
      // With the flag false the lowercase name is rejected, while with it true a lowercase name
      // and a defined numeric code both parse.
      Assert.False(Enum<CountryCodes>.TryParseExact("de", false, out _));
      Assert.False(Enum<CountryCodes>.TryParseExact("Deutschland", true, out _));
    }

    [Fact]
    public void Extensions()
    {
      var culture = Thread.CurrentThread.CurrentCulture;
      // The thread culture is switched to one with a decimal comma to prove ToCIString ignores it,
      // and restored in finally so later tests on this thread keep theirs.
      Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
      try
      {
        Assert.Equal("1234.50", 1234.50m.ToCIString());
      }
      finally
      {
        Thread.CurrentThread.CurrentCulture = culture;
      }
      // Escapes are read left to right, so an escaped backslash followed by n yields backslash and
      // n, not a newline, while an unknown \x and a lone trailing backslash are kept as they are.
      Assert.Equal("a\nb\t\\x\\n\\", "a\\nb\\t\\x\\\\n\\".ReplaceEscape());
      // Text after the number is cut, text in front of it stays, and a string with no digit
      // becomes empty.
      Assert.Equal("12,50", "12,50 EUR".NumberOnly());
      Assert.Equal("EUR 5", "EUR 5".NumberOnly());
      Assert.Equal("", "kg".NumberOnly());
    }
  }
}
