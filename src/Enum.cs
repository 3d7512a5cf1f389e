using System;
using System.Linq;

namespace ZUGFeRDComposer
{
  /// <summary>
  /// An enum that also has a value (TryParseExact). Names same as enum.
  /// </summary>
  /// <typeparam name="T"></typeparam>
  public class Enum<T> where T: struct,  IConvertible 
  {
    /// <summary>
    /// Parses the given enumNameOrCode. Range for name is defined in the enum. Range for code starts
    /// 0. Examples: <see cref="s2industries.ZUGFeRD.TaxCategoryCodes"/>. Ok: "1296" or "A", Failed: "@" or 2900 (not defined).
    /// </summary>
    /// <param name="enumNameOrCode">The enum name or a numeric value in its range.</param>
    /// <param name="ignoreCase">if set to <c>true</c> [ignore case].</param>
    /// <param name="value">The value.</param> 
    /// <returns><c>true</c> on success, <c>false</c> if enumNameOrCode not found or numeric enumNameOrCode is out of range.</returns>
    public static bool TryParseExact(string enumNameOrCode, bool ignoreCase, out T value)
    {
      // enumNameOrCode must not be null, since All is called on it directly.
      value  = default;
      // Check for integer number. Empty strings are no numbers.
      if (enumNameOrCode.All(char.IsDigit) && int.TryParse(enumNameOrCode, out int numValue))
      {
        // GetName returns null for a number without a defined member. Undefined codes and combined
        // flag values are therefore rejected here.
        var name = Enum.GetName(typeof(T), numValue);
        if (name != null)
        {
          value = (T)Enum.Parse(typeof(T), name, ignoreCase);
          return true;
        }
      }
      else if (Enum.TryParse(enumNameOrCode, ignoreCase, out value) && Enum.IsDefined(typeof(T), value))
      {
        return true;
      }
      return false;
    }
  }
}
