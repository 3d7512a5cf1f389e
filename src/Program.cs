/*
 * Runs one command-line job that turns invoice text into a ZUGFeRD/XRechnung invoice. It takes
 * text from a plain file, an IFilter-readable document or the clipboard, extracts invoice fields
 * with rules from a configuration file, builds an InvoiceDescriptor, writes it as XML and can
 * embed it into a copy of a PDF. Main drives these steps in a fixed order and turns any exception
 * into exit code 1. Its finally block reports the outcome after both success and failure: it
 * writes the extracted text, a semicolon-separated result line and optional message boxes. Output
 * paths come from expanding macros such as the input file's base name and the current time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using IFilterTextReader;
using log4net;
using s2industries.ZUGFeRD;
using s2industries.ZUGFeRD.PDF;
using ZUGFeRDComposer.Properties;

namespace ZUGFeRDComposer
{
  class Program
  {
    [DllImport("kernel32.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Auto, SetLastError = true)]
    public static extern IntPtr GetStdHandle([In] int nStdHandle);

    [DllImport("kernel32.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Auto, SetLastError = true)]
    public static extern int AllocConsole();

    private const string MacroForInputFile = "I";
    private const string MacroForResult = "R";

    // MB_TOPMOST
    private const System.Windows.Forms.MessageBoxOptions MessageBoxTopMost = (System.Windows.Forms.MessageBoxOptions)0x40000;

    /// <summary>
    /// Returns the raw invoice text chosen by the command line, checking options in a fixed
    /// priority: no text file gives an empty string, then the clipboard, then an IFilter extraction
    /// of InputFilterFile, and otherwise InputTextFile read as plain text. Each failing branch logs
    /// and throws a plain Exception whose message Main later puts in the result line.
    /// </summary>
    private static string GetContentFromArguments(CommandLineArguments cmdArgs)
    {
      var log = LogManager.GetLogger(typeof(Program));
      log.Debug("Entering GetContentFromArguments()");

      string result = string.Empty;

      if (cmdArgs.InputNoTextFile)
      {
        log.Info("Input option: No text file provided, empty content used.");
        result = string.Empty;
      }
      else if (cmdArgs.InputFromClipboard)
      {
        log.Info("Input option: Reading text from clipboard.");
        result = MyClipboard.GetText();
        // Only null is treated as missing text; an empty clipboard string passes this check and is
        // returned.
        if (result is null)
        {
          log.Error("Clipboard does not contain text.");
          throw new Exception("Option /iC provided but the clipboard does not contain text");
        }

        log.Debug($"Clipboard text length: {result.Length}");
      }
      else if (cmdArgs.InputFilterFile != null)
      {
        log.Info("Input option: Extracting text from file using IFilter: " + cmdArgs.InputFilterFile);

        //Extract text from filter
        StringBuilder resultSb = new StringBuilder();
        try
        {
          var filterReaderOptions = new FilterReaderOptions
          {
            DoCleanUpCharacters = false,
            WordBreakSeparator = " "   // one space between words
          };
          // DoCleanUpCharacters = true converst non printable char to space and removes multiple spaces

          string tempFilterFileName = null;
          // Declared outside the inner try so the finally block can dispose the reader and delete
          // any temporary copy, whichever path created it.
          FilterReader filterReader = null;
          try
          {
            try
            {
              filterReader = new FilterReader(cmdArgs.InputFilterFile, String.Empty, filterReaderOptions);
            }
            catch
            {
              // Any exception on the direct open triggers a second attempt on a temporary copy; an
              // exception from that second attempt propagates to the outer catch.
              log.Warn("Failed to read file directly, trying with a temporary copy.");
              string emptyTempFileName = Path.GetTempFileName();
              // GetTempFileName creates an empty .tmp file. The copy takes the same name with the
              // input's extension, so tmpAB12.tmp and invoice.docx give tmpAB12.docx, and the
              // empty placeholder is deleted so it is not left behind.
              tempFilterFileName = Path.ChangeExtension(emptyTempFileName, Path.GetExtension(cmdArgs.InputFilterFile));
              File.Delete(emptyTempFileName);
              // Overwrite is allowed in case a file already exists at the renamed path.
              File.Copy(cmdArgs.InputFilterFile, tempFilterFileName, true);
              filterReader = new FilterReader(tempFilterFileName, String.Empty, filterReaderOptions);
            }
            // ReadLine returns null at the end of the extracted text, which ends the loop.
            for (string line = filterReader.ReadLine(); line != null; line = filterReader.ReadLine())
            {
              // Each line keeps its line break, so the extraction rules see the document's lines.
              resultSb.AppendLine(line);
            }

            result = resultSb.ToString();

            log.Debug($"IFilter extraction completed, text length: {result.Length}");
          }
          finally
          {
            // The reader is disposed before the temporary copy is deleted, so the file is no
            // longer held open when File.Delete runs.
            filterReader?.Dispose();

            if (tempFilterFileName != null)
            {
              File.Delete(tempFilterFileName);
              log.Debug("Temporary input file deleted.");
            }
          }
        }
        catch (Exception ex)
        {
          log.Error("Exception in IFilter extraction: " + ex.Message);
          // Only the message of the original exception is kept; its type and stack trace are lost
          // here.
          throw new Exception("Exception call in IFIlterCmd:" + ex.Message);
        }
      }
      else
      {
        log.Info("Input option: Reading text file from path: " + cmdArgs.InputTextFile);

        //Read directly text file
        try
        {
          // Without an encoding option the file is read as UTF-8; otherwise the option text is
          // resolved by Static.GetEncodingCodePageOrName.
          Encoding encoding = cmdArgs.TextFileEncoding == null ? Encoding.UTF8 : Static.GetEncodingCodePageOrName(cmdArgs.TextFileEncoding);
          result = File.ReadAllText(cmdArgs.InputTextFile, encoding);

          log.Debug($"Text file read successfully, length: {result.Length}, encoding: {encoding.EncodingName}");
        }
        catch (Exception ex)
        {
          log.Error($"Invalid encoding '{cmdArgs.TextFileEncoding}': {ex.Message}");
          throw new Exception($"Invalid encoding '{cmdArgs.TextFileEncoding}': {ex.Message}");
        }
      }

      log.Debug("Exiting GetContentFromArguments()");
      return result;
    }


    /// <summary>
    /// Returns 0 when the invoice was produced and 1 on any failure, including a failed argument
    /// parse. The finally block runs for both returns and reports the outcome.
    /// </summary>
    static int Main(string[] args)
    {
      // log4net.config is looked up next to the executing assembly, not in the current directory.
      string entrypath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
      string applicationName = Assembly.GetEntryAssembly().GetName().Name;

      string log4netFile = entrypath + Path.DirectorySeparatorChar + "log4net.config";
      string log4NetLogFile = Environment.ExpandEnvironmentVariables(Settings.Default.Log4NetFile);

      string messageText = "";
      DateTime applicationStart = DateTime.Now;
      // Timestamp for the first column of the result line, taken once at start.
      string dtNow = applicationStart.ToString("yyyy-MM-dd_HH-mm-ss");

      // Output paths stay null until macro expansion. The finally block checks each one for null,
      // so a job that fails before expansion writes no output files.
      string outputPdfFile = null;
      string outxRechnungFile = null;
      string outputFilterFile = null;
      string outputJobLogFile = null;
      string outputExtractResults = null;
      string outputClipboardContent = null;

      // Invoice fields for the result line and message boxes start empty, so the CSV line can be
      // built even when extraction never ran.
      string invoiceNr = "";
      string invoiceDate = "";
      string invoiceBuyerName = "";
      string invoiceWithVat = "";
      string invoiceTotalToPay = "";

      // Stays null until text is read; the finally block skips writing the filter output while it
      // is null.
      string contentExtracted = null;

      bool isResultOk = true;

      //Always start a log output for the log4net
      log4NetLogFile = Environment.ExpandEnvironmentVariables(@"%ALLUSERSPROFILE%\" + applicationName + "\\" + applicationName + ".log");
      // Set before the configuration is loaded, so the LogName property already exists when
      // log4net reads its configuration.
      GlobalContext.Properties["LogName"] = log4NetLogFile;

      //Configure log for debugging purpose and create log4net logger for this application
      log4net.Config.XmlConfigurator.Configure(LogManager.GetRepository(Assembly.GetEntryAssembly()), new FileInfo(log4netFile));
      var log = LogManager.GetLogger(typeof(Program));


      log.Info("Start Application with parameters: " + Environment.CommandLine);

      //
      // Read command line
      CommandLineArguments cmdArgs = new CommandLineArguments();
      log.Debug("Created CommandLineArguments instance.");
      DateTime now = DateTime.Now;
      Dictionary<string, string> macroDictionary = new Dictionary<string, string>()
        {
            {MacroForInputFile,"unknown" },
            {MacroForResult,"unknown" },
            {"Date", now.ToString("yyyyMMdd") },
            {"Time",now.ToString("HHmmss") },
            {"d",now.Day.ToString("00")},
            {"M",now.Month.ToString("00")},
            {"y",now.Year.ToString("0000")},
            {"H",now.Hour.ToString("00")},
            {"m",now.Minute.ToString("00")},
            {"s",now.Second.ToString("00")},
        };

      try
      {
        log.Info("Parsing command line arguments...");

        if (!cmdArgs.ParseArguments(args))
        {
          //Error was printed by ParseArguments
          log.Warn("Failed to parse command line arguments.");
          isResultOk = false;
          return 1;
        }
        else
        {
          log.Debug("Command line arguments parsed successfully.");
        }

        //
        // Eval full paths
        string inputFileNameBase = Path.GetFileNameWithoutExtension(cmdArgs.InputFilterFile ?? cmdArgs.InputTextFile);
        macroDictionary[MacroForInputFile] = inputFileNameBase;

        //
        // Load data files (units and alias)
        log.Info("Loading unit and alias configuration files...");

        // SplitFile returns null on failure and reports the reason through messages, which becomes
        // the exception text.
        ConfigurationSplitter unitsConfig = ConfigurationSplitter.SplitFile(cmdArgs.UnitsFile, out string messages);
        if (unitsConfig == null)
        {
          log.Error("Error loading units file: " + messages);
          throw new Exception(messages);
        }
        var unitsDictionary = unitsConfig.KeyValues;

        ConfigurationSplitter aliasConfig = ConfigurationSplitter.SplitFile(cmdArgs.AliasFile, out messages);
        if (aliasConfig == null)
        {
          log.Error("Error loading alias file: " + messages);
          throw new Exception(messages);
        }
        var aliasDictionary = aliasConfig.KeyValues;
        log.Debug("Unit and alias files loaded successfully.");

        //
        // Intialize all objects, check for missing attributes, ...

        log.Info("Extracting text content based on input arguments...");
        // Text is read only after both data files have loaded, so a bad units or alias file fails
        // before the input is touched.
        contentExtracted = GetContentFromArguments(cmdArgs);

        // The extractor is built on this still-empty ConfigurationSplitter's key-value list and
        // the alias map; the creator gets the extractor and the units map.
        ConfigurationSplitter config = new ConfigurationSplitter();
        ContentExtractor contentExtractor = new ContentExtractor(config.KeyValuesList, aliasDictionary);
        ZugFerdCreator creator = new ZugFerdCreator(contentExtractor, unitsDictionary);
        log.Debug("ZUGFeRD creator and extractor initialized.");

        // Units are checked before the configuration is read, so a faulty units file stops the job
        // early.
        if (!creator.CheckUnits(out messages))
        {
          log.Error("Unit test faulty: " + messages);
          throw new Exception("Unit test faulty: " + messages);
        }

        //
        // read setting
        string text = File.ReadAllText(cmdArgs.ConfigurationFile, Encoding.UTF8);
        log.Info("Loaded configuration file: " + cmdArgs.ConfigurationFile);

        // Splits into the same config instance whose KeyValuesList was handed to the extractor
        // above.
        if (!config.Split(text, ConfigurationSplitter.ValueType.ValuesMultilines, out messages))
        {
          log.Error("Splitter faulty: " + messages);
          throw new Exception("Splitter faulty: " + messages);
        }
        log.Debug("Configuration successfully split into key-value sections.");

        //
        // run the extraction
        log.Info("Running data extraction...");
        // A failed extraction is not thrown here. Output paths and invoice fields are prepared
        // first, so the finally block can still name the invoice in the result line.
        bool resultExtractor = contentExtractor.Extract(contentExtracted, out messages);
        log.Debug(string.Format("Extraction result: {0}", resultExtractor));

        //
        //Prepare filenames
        outputFilterFile = contentExtractor.ExpandMacros(cmdArgs.OutputFilterFile, macroDictionary, true);
        outxRechnungFile = contentExtractor.ExpandMacros(cmdArgs.OutputXRechnungFile, macroDictionary, true);
        outputPdfFile = contentExtractor.ExpandMacros(cmdArgs.OutputPDFFile, macroDictionary, true);
        outputJobLogFile = contentExtractor.ExpandMacros(cmdArgs.OutputJobLogFile, macroDictionary, true);
        outputExtractResults = contentExtractor.ExpandMacros(cmdArgs.OutputExtractResultsFile, macroDictionary, true);
        outputClipboardContent = contentExtractor.ExpandMacros(cmdArgs.OutputClipboardContent, macroDictionary, true);
        log.Debug("Output file paths expanded and resolved.");

        //
        //create destination path if not exist
        Static.GetAndCreateFullPath(outxRechnungFile);
        Static.GetAndCreateFullPath(outputPdfFile);
        Static.GetAndCreateFullPath(outputFilterFile);
        Static.GetAndCreateFullPath(outputJobLogFile);
        Static.GetAndCreateFullPath(outputExtractResults);
        Static.GetAndCreateFullPath(outputClipboardContent);
        log.Info("Output directories verified and created.");

        // Invoice fields are read only when something will show them, the job log file or a
        // message box. Otherwise they stay empty, and so do those columns of the console line.
        if (outputJobLogFile != null || cmdArgs.ShowMessageBoxOk || cmdArgs.ShowMessageBoxError)
        {
          invoiceNr = contentExtractor.GetKey(ContentExtractor.AllowedKeys.invoice_nr) ?? "";
          invoiceDate = contentExtractor.GetKey(ContentExtractor.AllowedKeys.invoice_date) ?? "";
          invoiceBuyerName = contentExtractor.GetKey(ContentExtractor.AllowedKeys.buyer_name) ?? "";
          invoiceWithVat = contentExtractor.GetKey(ContentExtractor.AllowedKeys.total_with_vat) ?? "";
          invoiceTotalToPay = contentExtractor.GetKey(ContentExtractor.AllowedKeys.total_to_pay) ?? "";
        }

        //
        // Error handling Extractor
        if (!resultExtractor)
        {
          log.Error("Extractor faulty: " + messages);
          throw new Exception("Extractor faulty: " + messages);
        }

        InvoiceDescriptor invoice;
        // CreateInvoice reports failure through its return value and messages, which become the
        // exception text.
        if (!creator.CreateInvoice(out invoice, out messages))
        {
          log.Error("Invoice creation failed: " + messages);
          throw new Exception("Creator faulty: " + messages);
        }
        log.Info("Invoice object successfully created.");

        // save extraction result if requested
        if (outputExtractResults != null)
        {
          // Saved only after the invoice was created, so a creation failure leaves no extraction
          // result file.
          contentExtractor.SaveKeyValues(outputExtractResults);
          log.Debug("Extraction results saved to " + outputExtractResults);
        }

        //
        // Prepare Data from invoice
        byte[] invoiceData = null;

        try
        {
          // The invoice is serialized once into memory with the chosen version, profile and
          // format. These bytes go to the XML file below; the PDF step receives the invoice object
          // instead of the bytes.
          using (var xmlStream = new MemoryStream())
          {
            invoice.Save(xmlStream, cmdArgs.ZugferdVer, cmdArgs.ZUGFeRDProfile, cmdArgs.ZUGFeRDFormat);
            invoiceData = xmlStream.ToArray();
            log.Info($"XML Data created. Length: {invoiceData.Length} with options: Version:{cmdArgs.ZugferdVer}, Profile:{cmdArgs.ZUGFeRDProfile}, Format:{cmdArgs.ZUGFeRDFormat}");
          }
        }
        catch (Exception ex)
        {
          log.Error("Invoice save: XML file creation faulty: " + ex.Message);
          // This wrapper keeps the full exception text, including the stack trace, in its message.
          throw new Exception($"Invoice save: XML file creation faulty: {ex}");
        }

        // save xml file
        if (!string.IsNullOrEmpty(outxRechnungFile))
        {
          // A null or empty path skips the XML file, and with it validation, which works on the
          // written file.
          File.WriteAllBytes(outxRechnungFile, invoiceData);
          log.Info("Wrote XML data to file: " + outxRechnungFile);
          if (cmdArgs.Validate)
          {
            log.Info("Starting XML validation...");
            var validationOptions = cmdArgs.ValidateReportHtml ? Validate.ValidateOptions.CreateHtmlReport : Validate.ValidateOptions.None;
            // Reports go to the folder of the XML file unless Validate finds a results path
            // configured in settings.
            var validateResult = Validate.DoValidate(outxRechnungFile, Path.GetDirectoryName(Path.GetFullPath(outxRechnungFile)), validationOptions);
            // A failed validation stops the job after the XML file was written, so that file
            // remains on disk.
            if (!validateResult.Success)
            {
              log.Error("XML validation failed: " + validateResult.ErrorMsg);
              throw new Exception("XML data validated faulty for file:" + outxRechnungFile + "! Message: " + validateResult.ErrorMsg);
            }
            log.Info("XML validation succeeded for file: " + outxRechnungFile);
          }
        }

        //
        // Embed xml file in PDF
        if (outputPdfFile != null)
        {
          log.Info("Embedding XML data into PDF file: " + outputPdfFile);

          try
          {
            // The input PDF is copied to the output path first. Wait() then blocks until
            // SaveToPdfAsync finishes, and any failure there surfaces wrapped in an
            // AggregateException.
            File.Copy(cmdArgs.InputPDFFile, outputPdfFile, true);

            InvoicePdfProcessor.SaveToPdfAsync(
              outputPdfFile
              , cmdArgs.ZugferdVer
              , cmdArgs.ZUGFeRDProfile
              , cmdArgs.ZUGFeRDFormat,
                    cmdArgs.InputPDFFile,
                    invoice,
                    null
            ).Wait();
            log.Info("XML data successfully embedded into PDF: " + outputPdfFile);
          }
          catch (Exception ex)
          {
            log.Error("PDF embedding failed: " + ex.Message);
            throw new Exception("PDF embedding failed: " + ex.Message);
          }
        }


        messageText = "Successful";
        log.Info("Invoice generation process completed successfully.");
        isResultOk = true;

        // Returning here still runs the finally block before the exit code reaches the caller.
        return 0;
      }
      catch (Exception ex)
      {
        // Only the message goes to the result line; the full exception goes to the log.
        messageText = ex.Message;
        log.Error(ex.ToString());
        isResultOk = false;
        return 1;
      }
      finally
      {
        //save result to replacements
        macroDictionary[MacroForResult] = isResultOk ? "OK" : "ERROR";

        //save clipboard as file
        if (cmdArgs.InputFromClipboard && outputClipboardContent != null)
        {
          // Runs only in clipboard mode and once this output path was expanded, so a job that
          // failed before expansion writes no clipboard file.
          File.WriteAllText(outputClipboardContent, contentExtracted, Encoding.UTF8);
        }

        //Write all input data from text or filter (with options) to text file;
        if ((outputFilterFile != null) && (contentExtracted != null))
        {
          // Written with WriteAllText's default encoding, UTF-8 without a byte order mark, unlike
          // the clipboard file above.
          File.WriteAllText(outputFilterFile, contentExtracted);
          log.Debug("Filter text saved to " + outputFilterFile);
        }

        // clean text to remove invalid chars
        string messageErrorOrig = messageText;
        // Only CRLF pairs are replaced. The quoting below then doubles quotes and wraps the text,
        // so Bad "x"; y becomes "Bad ""x""; y".
        messageText = messageText.Replace("\r\n", " "); //remove new lines
        if (messageText.Contains(";") || messageText.Contains("\""))
        {
          messageText = messageText.Replace("\"", "\"\"");  // Every quote becomes double quotes
          messageText = "\"" + messageText + "\"";       //  Text with a comma inside becomes enclosed in quotes.
        }

        //Write success or failure to log file
        string Result = isResultOk ? "OK" : "ERROR";
        // The columns must stay in the order of the header written below.
        // Extracted fields are quoted like the message, so a ';' or '"' in them keeps the columns.
        string CsvField(string field) => field.Contains(";") || field.Contains("\"") ? "\"" + field.Replace("\"", "\"\"") + "\"" : field;
        // For example, a job that failed before extraction gives the timestamp, ERROR, the message
        // and five empty fields, ending in ";;;;".
        string resultCSVLine = dtNow + ";" + Result + ";" + messageText + ";" + CsvField(invoiceNr) + ";" + CsvField(invoiceDate) +";" + CsvField(invoiceBuyerName) + ";" + CsvField(invoiceWithVat) + ";"+ CsvField(invoiceTotalToPay);

        // With a job log file the line is appended there; without one it goes to standard output.
        if (outputJobLogFile != null)
        {
          try
          {
            //cleat paths
            Static.GetAndCreateFullPath(outputJobLogFile);

            // The header is written only when the file is new, with a UTF-8 byte order mark; every
            // later run appends one line.
            if (!File.Exists(outputJobLogFile))
            {
              //Write new file with header
              using (Stream stream = File.OpenWrite(outputJobLogFile))
              {
                using (StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(true)))
                {
                  writer.WriteLine("Date;Result;Message;Invoice Nr; Invoice Date;Buyer name;Invoice sum; Invoice to pay");
                }
              }
            }

            // Appending with Encoding.UTF8 to a non-empty file adds no second byte order mark.
            File.AppendAllText(outputJobLogFile, resultCSVLine + "\r\n", System.Text.Encoding.UTF8);
          }
          catch (Exception ex)
          {
            // A failure to write the log is printed instead of thrown, because this runs in
            // finally after the exit code is already decided.
            Console.WriteLine("Exception writing to log:" + ex.Message);
            Console.WriteLine(resultCSVLine);
          }
        }
        else
        {
          //Write to output
          Console.WriteLine(resultCSVLine);
        }

        //write to log4net logger
        if (isResultOk)
        {
          log.Info(resultCSVLine);

          // if no other parameter, open explorer
          if (cmdArgs.OpenExplorer)
          {
            // Opens the folder of the PDF output, or of the XML file when there is no PDF;
            // Process.Start uses shell execution to open the folder path.
            string openFile = outputPdfFile ?? outxRechnungFile;
            if (openFile != null)
            {
              openFile = Path.GetDirectoryName(openFile) + "\\";
              Process.Start(openFile);
            }
          }

          if (cmdArgs.ShowMessageBoxOk)
          {
            // MessageBoxTopMost keeps the box above other windows, which matters when the tool is
            // started from another program.
            System.Windows.Forms.MessageBox.Show("Invoice '" + invoiceNr + "' created successfully",
                      "ZUGFeRDComposer",
                      System.Windows.Forms.MessageBoxButtons.OK,
                      System.Windows.Forms.MessageBoxIcon.Asterisk,
                      System.Windows.Forms.MessageBoxDefaultButton.Button1,
                      MessageBoxTopMost);
          }
        }
        else
        {
          log.Error(resultCSVLine);

          // if no other parameter, open log4net logfile
          if (cmdArgs.OpenLog4Net)
          {
            // Opens the log4net file path built at startup with its associated program.
            Process.Start(log4NetLogFile);
          }

          if (cmdArgs.ShowMessageBoxError)
          {
            // The error box shows the original message with its line breaks, not the CSV-escaped
            // form.
            System.Windows.Forms.MessageBox.Show("Failed creating invoice '" + invoiceNr + "'\r\n" + messageErrorOrig,
                      "ZUGFeRDComposer",
                      System.Windows.Forms.MessageBoxButtons.OK,
                      System.Windows.Forms.MessageBoxIcon.Error,
                      System.Windows.Forms.MessageBoxDefaultButton.Button1,
                      MessageBoxTopMost);
          }
        }

      }
    }
  }
}
