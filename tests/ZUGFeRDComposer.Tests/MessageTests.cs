using System.Diagnostics;
using System.Threading;
using Xunit;

namespace ZUGFeRDComposer.Tests
{
  /// <summary>
  /// The message box at the end (/mO, /mE), on an X server of its own (Xvfb); xdotool presses OK.
  /// </summary>
  public class MessageTests
  {
    private static string Tool(string display, string arguments)
    {
      var psi = new ProcessStartInfo("xdotool", arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
      psi.EnvironmentVariables["DISPLAY"] = display;
      using (var process = Process.Start(psi))
      {
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output.Trim();
      }
    }

    /// <summary>
    /// Runs the program and returns its exit code once OK of its message box is pressed.
    /// </summary>
    private static int RunUntilMessageBoxIsClosed(Composer composer, string display, params string[] args)
    {
      using (var run = composer.Start(args))
      {
        string window = "";
        for (int i = 0; i < 100 && window.Length == 0; i++)
        {
          Thread.Sleep(200);
          window = Tool(display, "search --name ZUGFeRDComposer");
        }
        Assert.NotEqual("", window);
        Assert.False(run.HasExited);
        Tool(display, "key --window " + window.Split('\n')[0] + " Return");
        Assert.True(run.WaitForExit(20000));
        return run.ExitCode;
      }
    }

    [Fact]
    public void MessageBoxShowsSuccessAndFailure()
    {
      // -noreset: the server must not reset when an xdotool search disconnects while the program connects.
      var xvfb = Process.Start(new ProcessStartInfo("Xvfb", "-displayfd 1 -noreset -screen 0 800x600x24") { UseShellExecute = false, RedirectStandardOutput = true });
      try
      {
        var display = ":" + xvfb.StandardOutput.ReadLine();
        using (var composer = new Composer())
        {
          composer.Environment["DISPLAY"] = display;
          composer.Write("invoice.txt", Composer.ExampleInvoice);
          Assert.Equal(0, RunUntilMessageBoxIsClosed(composer, display, "/IT", "invoice.txt", "/OX", "out.xml", "/mO", "/mE"));
          Assert.Equal(1, RunUntilMessageBoxIsClosed(composer, display, "/IT", "invoice.txt", "/OX", "out.xml", "/ZP", "Basic", "/ZV", "Version20", "/ZF", "UBL", "/mE"));
        }
      }
      finally
      {
        xvfb.Kill();
      }
    }
  }
}
