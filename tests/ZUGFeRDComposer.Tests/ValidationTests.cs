/*
 * Validates the written XML through the validator bundled next to the program. With JAVA_HOME set
 * it writes an HTML report; without it the run fails with a message naming the variable.
 */
using System.IO;
using Xunit;

namespace ZUGFeRDComposer.Tests
{
  /// <summary>
  /// Validation of the written XML (/v, /vH).
  /// </summary>
  public class ValidationTests
  {
    [Fact]
    public void ValidXmlGetsItsHtmlReport()
    {
      using (var composer = new Composer())
      {
        composer.Write("invoice.txt", Composer.ExampleInvoice);
        // JAVA_HOME points to the Validator folder beside the program, set only for the runs of
        // this composer.
        composer.Environment["JAVA_HOME"] = Path.Combine(Composer.ExeFolder, "Validator");
        Assert.Equal(0, composer.Run("/IT", "invoice.txt", "/OX", "inv.xml", "/v", "/vH"));
        // The report is named after the XML file with -report.html in place of its extension.
        Assert.Contains("Verdict: <b>acceptable</b>", composer.Read("inv-report.html"));
      }
    }

    [Fact]
    public void ValidationNeedsJava()
    {
      using (var composer = new Composer())
      {
        composer.Write("invoice.txt", Composer.ExampleInvoice);
        Assert.Equal(1, composer.Run("/IT", "invoice.txt", "/OX", "out.xml", "/v"));
        Assert.Contains(";ERROR;XML data validated faulty for file:out.xml! Message: JAVA_HOME not configured.", composer.Output);
      }
    }
  }
}
