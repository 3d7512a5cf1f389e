/*
 * Checks how ConfigurationSplitter splits lines into keyed value lists and which line number its
 * errors carry.
 */
using Xunit;

namespace ZUGFeRDComposer.Tests
{
  public class ConfigurationSplitterTests
  {
    [Fact]
    public void EscapedEndPatternsSurviveTrimming()
    {
      var config = new ConfigurationSplitter();
      // Spaces around a field are trimmed, but an escaped \n or \t still yields its character, so
      // ' Nr: ' gives 'Nr:' while ' \t ' gives a tab.
      Assert.True(config.Split("invoice_nr;0;#; Nr: ;\\n\nitem_name;1;c;Pos:; \\t ", ConfigurationSplitter.ValueType.ValuesMultilines, out var error), error);
      Assert.Equal(new[] { "invoice_nr", "0", "#", "Nr:", "\n" }, config.KeyValuesList["invoice_nr"]);
      Assert.Equal("\t", config.KeyValuesList["item_name"][4]);
    }

    [Fact]
    public void SeparatorCommentsAndBlankKeys()
    {
      var config = new ConfigurationSplitter();
      // Both comment styles and the line with an empty key are skipped, and 'sep=|' switches the
      // separator for the lines after it, so 'x;y' stays one field; keys are stored in lowercase,
      // as the 'stk' and 'kg' lookups show.
      Assert.True(config.Split("// comment\n# comment\n;skipped\nStk;H87\nsep=|\nKg|KGM|x;y", 2, out var error), error);
      Assert.Equal(2, config.KeyValuesList.Count);
      Assert.Equal("H87", config.KeyValues["stk"]);
      Assert.Equal(new[] { "Kg", "KGM", "x;y" }, config.KeyValuesList["kg"]);
    }

    [Fact]
    public void ErrorsNameTheLine()
    {
      // The reported number counts the blank line, and 'unit' clashes with 'Unit' because keys
      // ignore case.
      Assert.False(new ConfigurationSplitter().Split("Unit;A\n\nunit;B", 2, out var error));
      Assert.Equal("3: Key 'unit' already defined.", error);
      Assert.False(new ConfigurationSplitter().Split("invoice_nr;0;=", ConfigurationSplitter.ValueType.ValuesMultilines, out error));
      Assert.Equal("1: Each line requires at least 4 parameters: invoice_nr;0;=", error);
      Assert.False(new ConfigurationSplitter().Split("sep=", 2, out error));
      Assert.StartsWith("1: Separator character missing", error);
      Assert.Null(ConfigurationSplitter.SplitFile("no-such-file.txt", out error));
      Assert.Equal("Split file 'no-such-file.txt' not found!", error);
    }
  }
}
