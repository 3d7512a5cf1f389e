using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ZUGFeRDComposer
{
  /// <summary>
  /// Converts to invariant culture string.
  /// </summary>
  public static class Extensions
  {    
    /// <summary>
    /// Converts to invariant culture string.
    /// </summary>
    /// <param name="value">The value.</param>
    /// <returns>Decimal with blank delimited by invariant culture for decimal point.</returns>
    public static string ToCIString(this decimal value)
    {
      // The result always has a '.' decimal point and no group separator, whatever the current
      // culture. For example, 1234.50m gives '1234.50'.
      return value.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// A dictionary of escape characters and their corresponding escapes
    /// </summary>
    private static Dictionary<char, char> EscapeChars = new Dictionary<char, char> {
	    { 'b', '\b' }, { 'f', '\f' }, { 'n', '\n' }, { 'r', '\r' }, { 't', '\t' }, { '\\', '\\' }
    };

    /// <summary>
    /// Removes backslash, f.i. \r, \n and operates for cr (0x0d) and nl (x0a) occurences.
    /// </summary>
    /// <param name="value">The original string.</param>
    /// <returns>Modified string.</returns>
    public static string ReplaceEscape(this string value)
    {
      // Without a backslash, the same instance is returned.
      if (!value.Contains(@"\"))
      {
        return value;
      }
      var builder = new StringBuilder();
      for (int i = 0; i < value.Length; i++)
      {
        // Copies any character not following or preceding a backslash
        var ch = value[i];
        // A backslash is kept when it is last or is followed by a character not in EscapeChars, so
        // '\x' stays two characters. Two backslashes followed by 'n' yield one backslash and 'n'.
        if (ch != '\\' || i >= value.Length-1 || !EscapeChars.TryGetValue(value[i+1], out var c))
        {
          builder.Append(ch);
        }
        else
        {
          // Skip a backslash and don't evaluate the following character 
          builder.Append(c); i++;
        }
      }
      return builder.ToString();
    }

    /// <summary>
    /// For strings that may contain unit at the end removes all other characters and return only numeric characters.
    /// </summary>
    /// <param name="value">The original string.</param>
    /// <returns>Result string.</returns>
    public static string NumberOnly(this string value)
    {
      // Only trailing non-digits are cut: '12,50 EUR' gives '12,50', 'EUR 5' stays unchanged, and
      // 'kg' gives an empty string.
      if (value == null) { return null; }
      var i = value.Length - 1;
      for (; i >= 0; i--)
      {
        if (char.IsDigit(value[i])) { break; }
      }
      if (i < 0) { return string.Empty; }
      return value.Substring(0, i + 1);
    }
  }
}
