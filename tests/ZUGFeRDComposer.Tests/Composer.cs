using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace ZUGFeRDComposer.Tests
{
  /// <summary>
  /// Runs the built ZUGFeRDComposer.exe under Mono in a folder of its own, as a user does.
  /// </summary>
  public sealed class Composer : IDisposable
  {
    /// <summary>
    /// The example invoice text of the README, in the layout the default configuration reads.
    /// </summary>
    public const string ExampleInvoice =
      "Invoice number: RE-2026-0042\n" +
      "Invoice date: 14.12.2026\n" +
      "Currency: EUR\n" +
      "Buyer reference: 04011000-12345-34\n" +
      "Order number: PO-7731\n" +
      "Delivery date: 10.12.2026\n" +
      "Payment due: 28.12.2026\n" +
      "Payment terms: Payable within 14 days without deduction\n" +
      "Seller: Muster Software GmbH\n" +
      "Seller street: Hauptstraße 1\n" +
      "Seller postcode: 10115\n" +
      "Seller city: Berlin\n" +
      "Seller country: Deutschland\n" +
      "Seller VAT ID: DE123456789\n" +
      "Seller phone: +49 30 1234567\n" +
      "Seller email: billing@muster-software.example\n" +
      "Buyer: Beispiel AG\n" +
      "Buyer street: Marktplatz 5\n" +
      "Buyer postcode: 80331\n" +
      "Buyer city: München\n" +
      "Buyer country: Germany\n" +
      "Buyer VAT ID: DE987654321\n" +
      "Buyer email: invoices@beispiel.example\n" +
      "IBAN: DE02120300000000202051\n" +
      "BIC: BYLADEM1001\n" +
      "Account holder: Muster Software GmbH\n" +
      "Item 1: Consulting\n" +
      "Item 1 quantity: 8\n" +
      "Item 1 unit: h\n" +
      "Item 1 price: 95,00\n" +
      "Item 1 VAT: 19 %\n" +
      "Item 2: Software licence\n" +
      "Item 2 quantity: 2\n" +
      "Item 2 unit: Stk\n" +
      "Item 2 price: 250,00\n" +
      "Item 2 VAT: 19 %\n" +
      "Total net: 1.260,00\n" +
      "Total gross: 1.499,40\n" +
      "Amount due: 1.499,40\n";

    public static readonly string ExeFolder = FindExeFolder();

    public Composer()
    {
      Folder = Path.Combine(Path.GetTempPath(), "zugferd-test-" + Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(Folder);
    }

    /// <summary>The working folder of the run; ALLUSERSPROFILE points into it.</summary>
    public string Folder { get; }

    /// <summary>Environment variables for the next runs, besides MONO_IOMAP and ALLUSERSPROFILE.</summary>
    public Dictionary<string, string> Environment { get; } = new Dictionary<string, string>();

    public int ExitCode { get; private set; }

    public string Output { get; private set; }

    public string PathOf(string name) => Path.Combine(Folder, name);

    public string Write(string name, string text, Encoding encoding = null)
    {
      File.WriteAllText(PathOf(name), text, encoding ?? new UTF8Encoding(false));
      return PathOf(name);
    }

    public string Read(string name) => File.ReadAllText(PathOf(name));

    /// <summary>
    /// Starts the exe with the arguments in the working folder and waits for it; the output of
    /// stdout and stderr is kept in Output.
    /// </summary>
    public int Run(params string[] args)
    {
      using (var process = Start(args))
      {
        var error = process.StandardError.ReadToEndAsync();
        Output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Output += error.Result;
        ExitCode = process.ExitCode;
        return ExitCode;
      }
    }

    public Process Start(params string[] args)
    {
      var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(ExeFolder, "ZUGFeRDComposer.exe") + "\" " + string.Join(" ", Array.ConvertAll(args, a => "\"" + a + "\"")))
      {
        WorkingDirectory = Folder,
        UseShellExecute = false,
        RedirectStandardOutput = true,
        RedirectStandardError = true,
      };
      psi.EnvironmentVariables["MONO_IOMAP"] = "all";
      psi.EnvironmentVariables["ALLUSERSPROFILE"] = Folder;
      psi.EnvironmentVariables.Remove("JAVA_HOME");
      psi.EnvironmentVariables.Remove("CLIPBOARD_FILE");
      foreach (var variable in Environment)
      {
        psi.EnvironmentVariables[variable.Key] = variable.Value;
      }
      return Process.Start(psi);
    }

    public void Dispose()
    {
      try { Directory.Delete(Folder, true); } catch (IOException) { }
    }

    /// <summary>
    /// The exe's folder in the build output of src, in the test's own configuration.
    /// </summary>
    private static string FindExeFolder()
    {
      var testFolder = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
      var configuration = testFolder.Parent.Name;
      var dir = testFolder;
      while (!File.Exists(Path.Combine(dir.FullName, "src", "ZUGFeRDComposer.csproj")))
      {
        dir = dir.Parent;
      }
      return Path.Combine(dir.FullName, "src", "bin", configuration, testFolder.Name);
    }
  }
}
