using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace ZUGFeRDComposer
{
  /// <summary>
  /// A splitter to split content of the configuration file lines. Keys are changed to lower case.
  /// Values can be used to add additional security checks.
  /// <remarks>Mostly used for debugging.</remarks>
  /// <para>Special alias: Following key contain lists for each configuration file:
  /// Files/dateformat.txt: key: list containing dateformats in .Net input format</para>
  /// </summary>
  public class ConfigurationSplitter
  {
    // Key + all values. Key always is at index 0
    private Dictionary<string, string[]> _keyValuesList = new Dictionary<string, string[]>();
    private const char DefaultSeparator = ';';
    private const string SepText = "sep=";

    /// <summary>
    /// Kinds of configuration content with the number of fields each line requires.
    /// </summary>
    public enum ValueType
    {
      /// <summary>
      /// Extraction rules: key, optional flag, operator and first pattern.
      /// </summary>
      ValuesMultilines = 4,
    }

    /// <summary>
    /// Gets the key, lines start with "sep=" can overwrite separator from 1 to set it to any character.
    /// Useful for .csv files.
    /// </summary>
    public IDictionary<string, string[]> KeyValuesList => _keyValuesList;

    /// <summary>
    /// Gets all with key -> value1 without any additional values.
    /// </summary>
    public IDictionary<string, string> KeyValues{
      get
      {
        var result = new Dictionary<string, string>();
        // Built anew on each access and keeps only the first value. It relies on every entry
        // having at least two fields, which SplitFile ensures with minParts 2.
        foreach (var keyValue in _keyValuesList) { result[keyValue.Key] = keyValue.Value[1]; }
        return result;
      }
    }

    /// <summary>
    /// Splits the given file.
    /// </summary>
    /// <param name="fileToSplit">The file to split.</param>
    /// <param name="errorMessage">On error errorMessage contains the reason for it.</param>
    /// <returns>Splitted file content or null for a call error or split error.</returns>
    public static ConfigurationSplitter SplitFile(string fileToSplit, out string errorMessage)
    {
      errorMessage = null;
      if (File.Exists(fileToSplit))
      {
        var result = new ConfigurationSplitter();
        // Read as UTF-8, though a byte order mark of another Unicode encoding still takes
        // precedence. Every line must have a key and at least one value.
        var content = File.ReadAllText(fileToSplit, Encoding.UTF8);
        if (!result.Split(content, 2, out var splitError)) { errorMessage = $"Split error in file: '{fileToSplit}': {splitError}!"; return null; }
        return result;
      }
      errorMessage = $"Split file '{fileToSplit}' not found!";
      return null;
    }

    /// <summary>
    /// Split a given input string whose lines require the fields of the given value type.
    /// </summary>
    /// <param name="configuration">The configuration file content.</param>
    /// <param name="valueType">The kind of content.</param>
    /// <param name="errorMsg">Error message on error.</param>
    /// <returns>
    /// <c>true</c> if succeed, <c>false</c> if an error occurred.
    /// </returns>
    public bool Split(string configuration, ValueType valueType, out string errorMsg)
    {
      return Split(configuration, (int)valueType, out errorMsg);
    }

    /// <summary>
    /// Split a given input string.
    /// </summary>
    /// <param name="configuration">The configuration file content..</param>
    /// <param name="minParts">The minimum number of values/".</param>
    /// <param name="errorMsg">Error message on error.</param>
    /// <returns>
    /// <c>true</c> if succeed, <c>false</c> if an error occurred.
    /// </returns>
    public bool Split(string configuration, int minParts, out string errorMsg)
    {
      var separator = DefaultSeparator;
      errorMsg = string.Empty;
      // Line numbers in messages count from 1 and include blank and comment lines, so they match
      // an editor.
      var lines = configuration.Split(new string[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
      int lineCounter = 0;
      foreach (var text in lines)
      {
        lineCounter++;
        if (!string.IsNullOrWhiteSpace(text))
        {
          if (text.StartsWith(SepText, StringComparison.Ordinal))
          {
            if (text.Length <= SepText.Length)
            {
              errorMsg = string.Format("{0}: Separator character missing: {1}", lineCounter, text);
              return false;
            }
            // Only the first character after 'sep=' is used, and it applies only to the lines that
            // follow. For example, 'sep=|' splits 'kg|KGM' into two fields.
            separator = text[SepText.Length];
          }
          else
          {
            // Comment markers count only at the very start of a line; leading blanks turn the line
            // into data.
            if (!text.StartsWith("//", StringComparison.Ordinal) &&
                !text.StartsWith("#", StringComparison.Ordinal))
            {
              var parts = text.Split(new char[] { separator }, StringSplitOptions.None);
              // A line whose first field is blank is skipped without an error.
              if (!string.IsNullOrWhiteSpace(parts[0]))
              {

                for (int i = 0; i < parts.Length; i++)
                {
                  // Trim before the escapes are replaced, so escaped blanks like \n or \t stay.
                  parts[i] = parts[i].Trim().ReplaceEscape();

                }
                // Keys become case-insensitive through lower case, while parts[0] keeps its
                // original spelling.
                var key = parts[0].ToLowerInvariant();
                // On failure the method stops, and entries from earlier lines remain in the
                // dictionary.
                if (parts.Length < minParts)
                {
                  errorMsg = string.Format("{0}: Each line requires at least {1} parameters: {2}", lineCounter, minParts, text);
                  return false;
                }
                // Duplicates are detected after lower-casing, so 'Unit' and 'unit' collide.
                if (_keyValuesList.ContainsKey(key))
                {
                  errorMsg = string.Format("{0}: Key '{1}' already defined.", lineCounter, key);
                  return false;
                }
                _keyValuesList[key] = parts;

              }
            }
          }

        }
      }
      return true;
    }
  }
}
