/*
 * Validates a written XML invoice by running an external Java validator jar and turning its output
 * into a ValidateResults value. DoValidate finds java.exe through settings or JAVA_HOME and the
 * validator folder through DetectValidatorPath. It then resolves the scenario file, picks the jar
 * that sorts last, starts java with redirected output and waits for it to exit. Failures and
 * exceptions inside DoValidate come back as error results rather than being thrown. A run fails
 * when the validator writes to standard error, reports rejected documents, or exits with a
 * positive code.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using log4net;
using Application = System.Windows.Forms.Application;

namespace ZUGFeRDComposer
{
  static class Validate
  {
    /// <summary>
    /// Values are tested with HasFlag; CreateHtmlReport adds the validator's -h switch.
    /// </summary>
    [Flags]
    public enum ValidateOptions
    {
      None = 0,
      CreateHtmlReport = 1,
    }

    /// <summary>
    /// Properties have private setters and are set only by the two factory methods, so an error
    /// result carries only ErrorMsg and a success result only the two report paths.
    /// </summary>
    internal class ValidateResults
    {
      public bool Success { get; private set; }
      public string ErrorMsg { get; private set; }
      public string ReportHtml { get; private set; }
      public string ReportXml { get; private set; }

      internal static ValidateResults CreateError(string errorMsg)
      {
        return new ValidateResults
        {
          Success = false,
          ErrorMsg = errorMsg
        };
      }

      /// <summary>
      /// Stores the report paths as given, without checking that the files exist.
      /// </summary>
      internal static ValidateResults CreateSuccess(string reportHtml, string reportXml)
      {
        return new ValidateResults
        {
          Success = true,
          ReportHtml = reportHtml,
          ReportXml = reportXml
        };
      }
    }

    /// <summary>
    /// Lookup order is settings JavaHome first, then the JAVA_HOME environment variable. The
    /// validator folder comes from settings or from an upward search. The scenario file is taken as
    /// configured or relative to the validator folder. The report path is the validator's results
    /// folder with xmlFile's name, for example "C:\a\inv.xml" with results in "C:\r" gives
    /// "C:\r\inv-report.html", and the XML report path swaps in ".xml".
    /// </summary>
    public static ValidateResults DoValidate(string xmlFile, string resultPath, ValidateOptions opts)
    {
      var log = LogManager.GetLogger(typeof(Validate));
      log.Info("Starting DoValidate()");
      log.Debug($"Parameters -> xmlFile: {xmlFile}, resultPath: {resultPath}, options: {opts}");

      try
      {
        // 1. Get JAVA_HOME from .NET settings or environment
        string javaHome = System.Environment.ExpandEnvironmentVariables(Properties.Settings.Default.JavaHome);

        if (string.IsNullOrEmpty(javaHome))
        {
          log.Debug("JAVA_HOME not set in application settings, checking system environment variable...");
          javaHome = System.Environment.GetEnvironmentVariable("JAVA_HOME");
        }

        // 2. Fail if JAVA_HOME is not configured
        if (string.IsNullOrEmpty(javaHome))
        {
          string javaHomeMsg = "JAVA_HOME not configured. Validation cannot continue. If not installed, install Java or remove validation options.";
          log.Error(javaHomeMsg);
          return ValidateResults.CreateError(javaHomeMsg);
        }

        // 3. Compose full path to java.exe
        string javaExe = Path.Combine(javaHome, "bin", "java.exe");
        log.Debug("Resolved Java executable path: " + javaExe);

        // 4. Ensure java.exe exists
        if (!File.Exists(javaExe))
        {
          string javaExeMsg = "java.exe not found at path: " + javaExe + ". If not installed, install Java or remove validation options.";
          log.Error(javaExeMsg);
          return ValidateResults.CreateError(javaExeMsg);
        }

        // get settings
        string validatorJavaOptions = Properties.Settings.Default.JavaOptions;
        string validatorJarMask = Properties.Settings.Default.ValidatorJarMask;
        string extValidatorOptions = Properties.Settings.Default.ValidatorExtOptions;
        string validatorResultPath = Properties.Settings.Default.ValidatorResultsPath;
        string validatorScenarioFile = Properties.Settings.Default.ValidatorScenarioFile;
        string validatorPath = DetectValidatorPath();

        log.Info("Validator environment initialized.");
        log.Debug("Validator path: " + validatorPath);

        // Full Path to results
        resultPath = Path.GetFullPath(resultPath);

        if (string.IsNullOrEmpty(validatorPath))
        {
          log.Error("Validator folder not found.");
          return ValidateResults.CreateError("Validator folder not found. Please configure ValidatorPath or place a 'Validator' folder in a parent directory.");
        }

        // An empty ValidatorResultsPath setting sends the reports to resultPath, which Program
        // passes as the XML file's folder.
        if (string.IsNullOrEmpty(validatorResultPath))
        {
          validatorResultPath = resultPath;
          log.Debug("Validator result path not configured, using default: " + validatorResultPath);
        }

        // Resolve scenario file
        if (!File.Exists(validatorScenarioFile))
        {
          string altScenario = Path.Combine(validatorPath, validatorScenarioFile);
          log.Debug("Validator scenario file not found in settings, trying local path: " + altScenario);

          if (!File.Exists(altScenario))
          {
            log.Error("Validator scenario file not found: " + altScenario);
            return ValidateResults.CreateError("Validator scenario file '" + altScenario + "' not found.");
          }

          validatorScenarioFile = Path.GetFullPath(altScenario);
        }

        log.Info("Using validator scenario file: " + validatorScenarioFile);

        // Detect correct validator jar
        var jarFiles = Directory.GetFiles(validatorPath, validatorJarMask);
        Array.Sort(jarFiles);
        if (jarFiles.Length == 0)
        {
          log.Error("Validator JAR file not found in path: " + validatorPath);
          return ValidateResults.CreateError("Validator jar '" + validatorJarMask + "' not found in '" + validatorPath + "'.");
        }

        string validatorJar = jarFiles[jarFiles.Length - 1];
        log.Info("Using validator JAR: " + validatorJar);

        // Report paths
        string reportFile = Path.GetFullPath(Path.Combine(validatorResultPath, Path.GetFileNameWithoutExtension(xmlFile)) + "-report.html"); // validator writes to xmlFile-report.html in its -o folder

        // Made absolute after the report name is taken and before it is passed to java, whose
        // working directory is the validator folder.
        xmlFile = Path.GetFullPath(xmlFile);

        log.Debug("Report output path resolved: " + reportFile);

        // Build command-line arguments
        string cmdArgs = string.Empty;
        if (opts.HasFlag(ValidateOptions.CreateHtmlReport))
        {
          cmdArgs += " -h";  // generates HTML report
          log.Debug("HTML report generation enabled.");
        }

        log.Info("Launching Java-based validator process...");
        var timer = Stopwatch.StartNew();

        // Start Java process
        var psi = new ProcessStartInfo
        {
          RedirectStandardOutput = true,
          RedirectStandardError = true,
          FileName = javaExe,
          Arguments = $"{validatorJavaOptions} -jar \"{validatorJar}\" -s \"{validatorScenarioFile}\" {extValidatorOptions} \"{xmlFile}\" -o \"{validatorResultPath}\" {cmdArgs}",
          CreateNoWindow = true,
          ErrorDialog = false,
          UseShellExecute = false,
          WorkingDirectory = validatorPath,
          WindowStyle = ProcessWindowStyle.Hidden
        };

        log.Debug("ProcessStartInfo arguments: " + psi.Arguments);

        using (var process = Process.Start(psi))
        {
          // Process.Start returns null when no new process was started, which is reported as an
          // error result.
          if (process == null)
          {
            log.Error("Failed to start Java process for validation.");
            return ValidateResults.CreateError("Failed to start Java process for validation.");
          }

          // Standard error is drained in the background while standard output is read to the end,
          // so neither pipe can fill up and stall the validator while the other is read.
          var stderrTask = process.StandardError.ReadToEndAsync();
          string stdout = process.StandardOutput.ReadToEnd();

          // The timer covers process start-up and the whole run until exit.
          process.WaitForExit();
          timer.Stop();

          string finishMsg = $"Validation of '{xmlFile}' completed in {timer.ElapsedMilliseconds} ms (ExitCode: {process.ExitCode}).";
          log.Info(finishMsg);

          // An exception from the stderr task would surface here wrapped in an AggregateException
          // and be caught by the outer handler.
          string stderr = stderrTask.Result;

          // Any text on standard error fails the validation, whatever the exit code or summary
          // says.
          if (!string.IsNullOrWhiteSpace(stderr))
          {
            log.Error("Validator stderr: " + stderr);
            Console.WriteLine(stderr);
            return ValidateResults.CreateError("Validation Command line error: " + stderr);
          }

          if (!string.IsNullOrWhiteSpace(stdout))
            log.Debug("Validator stdout: " + stdout);

          // \s* also matches line breaks. For example "Acceptable:  1  Rejected:  0" gives
          // acceptable 1 and rejected 0, which passes unless the exit code is positive.
          string pattern = @"Acceptable:\s*(\d+)\s*Rejected:\s*(\d+)";
          Match match = Regex.Match(stdout, pattern);

          if (match.Success)
          {
            int acceptable = int.Parse(match.Groups[1].Value);
            int rejected = int.Parse(match.Groups[2].Value);

            log.Info($"Validator results: Acceptable={acceptable}, Rejected={rejected}");

            if (rejected > 0 || process.ExitCode > 0)
            {
              log.Warn("Validation result indicates rejection. Check report for details.");
              Console.WriteLine(stdout);
              return ValidateResults.CreateError("Validation failed! Check report.");
            }
          }
          else if (process.ExitCode > 0)
          {
            // Without a summary, a positive exit code still fails; an exit code of zero or below
            // counts as success.
            log.Warn("Validation failed without standard match output. Exit code > 0.");
            Console.WriteLine(stdout);
            return ValidateResults.CreateError("Validation failed! Check report.");
          }
        }

        log.Info("Validation completed successfully, returning success result.");
        return ValidateResults.CreateSuccess(reportFile, Path.ChangeExtension(reportFile, ".xml"));
      }
      catch (Exception ex)
      {
        log.Error($"Exception during validation: {ex}");
        // Any exception becomes an error result holding only its message, while the log keeps the
        // full exception with its stack trace.
        return ValidateResults.CreateError("Exception during validation: " + ex.Message);
      }
      finally
      {
        log.Debug("Exiting DoValidate()");
      }
    }

    /// <summary>
    /// Returns the ValidatorPath setting when it names an existing folder. Otherwise it returns the
    /// first 'Validator' folder found walking up from the executable, or null when none is found or
    /// an exception occurs.
    /// </summary>
    private static string DetectValidatorPath()
    {
      var log = LogManager.GetLogger(typeof(Validate));
      log.Debug("Starting DetectValidatorPath()");

      try
      {
        // 1. Try from settings
        string validatorPath = Properties.Settings.Default.ValidatorPath;
        if (!string.IsNullOrEmpty(validatorPath) && Directory.Exists(validatorPath))
        {
          log.Info("Validator path found in settings: " + validatorPath);
          return validatorPath;
        }

        // 2. Search upward in folder hierarchy for 'Validator' folder
        DirectoryInfo dir = new DirectoryInfo(Application.ExecutablePath);
        while (dir != null)
        {
          string testPath = Path.Combine(dir.FullName, "Validator");
          log.Debug("Checking for Validator folder in: " + testPath);

          if (Directory.Exists(testPath))
          {
            log.Info("Validator folder detected: " + testPath);
            return testPath;
          }

          dir = dir.Parent;
        }

        log.Warn("Validator folder not found in any parent directories.");
        return null;
      }
      catch (Exception ex)
      {
        log.Error("Error while detecting validator path: " + ex.Message);
        return null;
      }
      finally
      {
        log.Debug("Exiting DetectValidatorPath()");
      }
    }
  }
}
