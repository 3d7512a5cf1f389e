using log4net;
using s2industries.ZUGFeRD;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace ZUGFeRDComposer
{
  /// <summary>
  /// Parses parameters, see also usage.
  /// </summary>
  public class CommandLineArguments
  {
    /// <summary>
    /// Configuration and units are always from the executable path ("..\Defaults\DefaultExtractConfiguration.txt"
    /// and "..\Defaults\DefaultUnits.txt").
    /// </summary>
    private const string DefaultConfigurationFile= @"Defaults\DefaultExtractConfiguration.txt";
    private const string DefaultUnitsFile = @"Defaults\DefaultUnits.txt";
    private const string DefaultAliasFile = @"Defaults\AliasTable.txt";
    private const ZUGFeRDVersion DefaultVersion = ZUGFeRDVersion.Version23;
    private const Profile DefaultProfile = Profile.XRechnung;
    private const ZUGFeRDFormats DefaultFormat = ZUGFeRDFormats.CII;
    private readonly ILog log;

    /// <summary>
    /// Gets the file containing the content needed to generate XML file for XRechnung or
    /// Zugferd value.
    /// </summary>
    /// <value>
    /// The input text file.
    /// </value>
    public string InputTextFile { get; private set; }

    /// <summary>
    /// Gets the file to get the text from using IFilter technology.
    /// IFilter uses document type for filtering whose type names are stored in the Windows registry.
    /// See "https://docs.microsoft.com/en-us/windows/desktop/search/-search-ifilters-filtering-in-document-text-and-properties".
    /// </summary>
    /// <value>
    /// The input text file.
    /// </value>
    public string InputFilterFile { get; private set; }

    /// <summary>
    /// Job log file contains for each call a single entry containing some information and the result.
    /// </summary>
    /// <value>
    /// The log file.
    /// </value>
    public string OutputJobLogFile { get; private set; }

    /// <summary>
    /// Gets name of the PDF file to be embedded.
    /// </summary>
    /// <value>
    /// The input PDF file.
    /// </value>
    public string InputPDFFile { get; private set; }

    /// <summary>
    /// Gets a value indicating whether the input text should be taken from the clipboard.
    /// </summary>
    /// <value>
    ///   <c>true</c> if input text given from clipboard, otherwise, <c>false</c>.
    /// </value>
    public bool InputFromClipboard { get; private set; }

    /// <summary>
    /// If no text/filter file is given, the configuration contains either key
    /// INVOICENUMBER and INVOICEDATE nor have the default values (like in ZUGFeRD 1 profiles).
    /// </summary>
    public bool InputNoTextFile { get; private set; }

    /// <summary>
    /// Gets the name of the dest file for embedded XML file. This file will be needed by
    /// the Validator.
    /// </summary>
    /// <value>
    /// The output embedded XRechnung XML file.
    /// </value>
    public string OutputXRechnungFile { get; private set; }

    /// <summary>
    /// Gets the name of the PDF file which is the result of embedding the generated XML file.
    /// </summary>
    /// <value>
    /// The output ZUGFeRD PDF file.
    /// </value>
    public string OutputPDFFile { get; private set; }

    /// <summary>
    /// Gets the name of the output file for debugging reasons for the result of the filter mechanism.
    /// Meaningful only if a filter source is used.
    /// </summary>
    /// <value>
    /// The output filter file.
    /// </value>
    public string OutputFilterFile { get; private set; }

    /// <summary>
    /// Content of the clipboard in case the /iC option is set.
    /// </summary>
    /// <value>
    /// Output file for the content of the clipboard (for debugging or automatic processing?).
    /// </returns>
    public string OutputClipboardContent { get; private set; }

    /// <summary>
    /// Gets a value indicating whether the output folder content should be shown on success.
    /// </summary>
    /// <value>
    ///   <c>true</c> if output folder content should be shown, otherwise, <c>false</c>.
    /// </value>
    public bool ShowMessageBoxOk { get; private set; }

    /// <summary>
    /// Gets a value indicating whether the log file should be shown on error.
    /// </summary>
    /// <value>
    ///   <c>true</c> if the log file should be opened otherwise, <c>false</c>.
    /// </value>
    public bool ShowMessageBoxError { get; private set; }

    /// <summary>
    /// Gets a value indicating whether the output folder content should be shown on success.
    /// </summary>
    /// <value>
    ///   <c>true</c> if output folder content should be shown, otherwise, <c>false</c>.
    /// </value>
    public bool OpenExplorer { get; private set; }

    /// <summary>
    /// Gets a value indicating whether the RechnungToZUGFeRD log file should be opened on error.
    /// </summary>
    /// <value>
    ///   <c>true</c> if the RechnungToZUGFeRD log file should be opened otherwise, <c>false</c>.
    /// </value>
    public bool OpenLog4Net { get; private set; }

    /// <summary>
    /// Gets a value indicating whether additional validation should take place using Validator
    /// tool .
    /// </summary>
    /// <value>
    ///   <c>true</c> if validation should take place, otherwise, <c>false</c>.
    /// </value>
    public bool Validate { get; private set; }

    /// <summary>
    /// Gets a value indicating whether a html report file should be created for the validation.
    /// </summary>
    /// <value>
    ///   <c>true</c> if the validation report should be created other, <c>false</c>.
    /// </value>
    public bool ValidateReportHtml { get; private set; }

    /// <summary>
    /// Gets a value indicating whether a html report file should be opened after validation.
    /// </summary>
    /// <value>
    ///   <c>true</c> if the validation report should be opened after validation
    /// </value> 
    public bool ValidateOpenReport { get; private set; }

    /// <summary>
    /// Output text to any text file.
    /// </summary>
    /// <value>
    /// The complete text from the text file or filter result file.
    /// </returns>
    public string OutputExtractResultsFile { get; private set; }

    /// <summary>
    /// Gets the encoding of the input text file. Useful to get values correctly
    /// from a file with no UTF8-BOM encoding. 
    /// </summary>
    /// <value>
    /// The text file encoding.
    /// </value>
    public string TextFileEncoding { get; private set; }

    /// <summary>
    /// Gets the name of the units file.
    /// </summary>
    /// <value>
    /// The units file.
    /// </value>
    public string UnitsFile { get; private set; }

    /// <summary>
    /// Gets the name of the Alias Filetable.
    /// </summary>
    /// <value>
    /// The Aliasfile.
    /// </value>
    public string AliasFile { get; private set; }

    /// <summary>
    /// Gets the ZUGFeRDVersion attribute.
    /// </summary>
    /// <value>
    /// The ZUGFeRD version
    /// </value>
    public ZUGFeRDVersion ZugferdVer { get; private set; }

    /// <summary>
    /// Gets the ZUGFeRDProfile attribute.
    /// </summary>
    /// <value>
    /// The ZUGFeRD profile attribute.
    /// </value>
    public Profile ZUGFeRDProfile { get; private set; }

    /// <summary>
    /// Gets the ZUGFeRDFormat.
    /// </summary>
    /// <value>
    /// The ZUGFeRD format attribute.
    /// </value>
    public ZUGFeRDFormats ZUGFeRDFormat { get; private set; }

    /// <summary>
    /// Gets the name of the configuration file.
    /// </summary>
    /// <value>
    /// The name of the configuration file.
    /// </value>
    public string ConfigurationFile { get; private set; }

    /// <summary>
    /// Initializes a new instance of the <see cref="CommandLineArguments"/> class.
    /// </summary>
    public CommandLineArguments()
    {
      log= LogManager.GetLogger(typeof(CommandLineArguments));
      var exeFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
      ConfigurationFile = exeFolder + Path.DirectorySeparatorChar + DefaultConfigurationFile;
      UnitsFile = exeFolder + Path.DirectorySeparatorChar + DefaultUnitsFile;
      AliasFile = exeFolder + Path.DirectorySeparatorChar + DefaultAliasFile;

      var validVersion = Enum<ZUGFeRDVersion>.TryParseExact(Properties.Settings.Default.ZUGFeRDVersion, true, out var zVersion);
      if (!validVersion)
      {
        log.Warn($"Invalid ZUGFeRD version in the *.exe.config: '{Properties.Settings.Default.ZUGFeRDVersion}'!");
        zVersion = DefaultVersion;
      }
      var validProfile = Enum<Profile>.TryParseExact(Properties.Settings.Default.ZUGFeRDProfile, true, out var profile);
      if (!validProfile)
      {
        log.Warn($"Invalid ZUGFeRD profile in the *.exe.config: '{Properties.Settings.Default.ZUGFeRDProfile}'!");
        profile = DefaultProfile;
      }
      var validFormat = Enum<ZUGFeRDFormats>.TryParseExact(Properties.Settings.Default.ZUGFeRDFormat, true, out var format);
      if (!validFormat)
      {
        log.Warn($"Invalid ZUGFeRD format in the *.exe.config: '{Properties.Settings.Default.ZUGFeRDFormat}'!");
        format = DefaultFormat;
      }
      ZugferdVer = zVersion;
      ZUGFeRDProfile = profile;
      ZUGFeRDFormat = format;
    }

    /// <summary>
    /// Parses the arguments.
    /// </summary>
    /// <param name="args">The arguments.</param>
    /// <returns><c>true</c> if execution should continue, <c>false</c> if no execution due to errors or help output.</returns>
    /// <exception cref="System.Exception">
    /// Missing argument for option
    /// or
    /// Unknown option
    /// </exception>
    public bool ParseArguments(string[] args)
    {
      // No arguments at all count as a help request. Usage is printed, and false tells the caller
      // not to run.
      if (args.Length == 0)
      {
        Usage();
        return false;
      }
      // First pass: help options are looked for anywhere on the command line before any other
      // option is parsed, so help is printed even when the rest would throw. Any argument equal to
      // a help option triggers this, even one meant as the value of /IT or a similar option.
      for (int i= 0; i < args.Length; i++)
      {
        // A option requested without further processing.
        var option  = args[i];
        switch (option)
        {
          case "/?V" :
          case "-?V" :
            // Passes the units file next to the executable, since no option changes UnitsFile.
            ShowEnumerations(UnitsFile);
            return false;
          case "/?" :
          case "-?" :
            Usage();
            return false;
          case "/?E" :
          case "-?E" :
            // As the header line says, either the code page or the name column is meant as a value
            // for /CE.
            var encodings = Encoding.GetEncodings();
            Console.WriteLine("Use CodePage or Name\r\n");
            Console.WriteLine("CodePage;Name;Display Name");
            foreach (var e in encodings)
            {
              Console.WriteLine(string.Format("{0};{1};{2}", e.CodePage, e.Name, e.DisplayName));
            }
            return false;
        }
      }
      // Second pass. Options are matched case-sensitively without the leading '-' or '/'. An
      // argument without one of these prefixes, or a bare '-' or '/', ends in the syntax error
      // below.
      for (int i = 0; i < args.Length; i++)
      {
        var a = args[i];
        if (a.StartsWith("-") || a.StartsWith("/"))
        {
          if (a.Length > 1)
          {
            var option = a.Substring(1);
            // The case of the first letter after the prefix decides whether an option takes a
            // value. /IT, /OX or /ZV consume the next argument, while /iC, /mE or /v do not. A new
            // option must follow this rule, or its value is parsed as an option. The help text
            // describes the same rule.
            var hasArgument = char.IsUpper(a[1]);
            string arg = null;
            if (hasArgument)
            {
              // A value-taking option given as the last argument has nothing to consume.
              if (i == args.Length - 1)
              {
                throw new Exception("Missing argument at the end of the command line");
              }
              // The next argument is taken as it is, even if it starts with '-' or '/'. For
              // example, '/IT /OX' makes '/OX' the text file name.
              arg = args[i + 1];
            }
            switch (option)
            {
              // Input files
              case "IT":
                InputTextFile = arg;
                break;
              case "IF":
                InputFilterFile = arg;
                break;
              case "iC":
                InputFromClipboard = true;
                break;
              case "iE":
                InputNoTextFile= true;
                break;
              case "IP":
                InputPDFFile = arg;
                break;
              // Output files
              case "OX":
                OutputXRechnungFile = arg;
                break;
              case "OP":
                OutputPDFFile = arg;
                break;
              case "OF":
                OutputFilterFile = arg;
                break;
              case "OC":
                OutputClipboardContent = arg;
                break;
              // Messages
              case "mE":
                ShowMessageBoxError= true;
                break;
              case "mO":
                ShowMessageBoxOk = true;
                break;
              // Open folders and files
              case "fO":
                OpenExplorer = true;
                break;
              case "fL":
                OpenLog4Net = true;
                break;
              // Validating
              case "v":
                Validate = true;
                break;
              case "vH":
                ValidateReportHtml = true;
                break;
              case "OJ":
                OutputJobLogFile = arg;
                break;
              case "OE":
                OutputExtractResultsFile = arg;
                break;
              case "ZV":
                // Names match ignoring case, and numeric codes are accepted too. Unlike the
                // exe.config values, a bad command-line value aborts and lists the allowed names.
                var validVersion = Enum<ZUGFeRDVersion>.TryParseExact(arg, true, out var zVersion);
                if (!validVersion)
                {
                  throw new Exception($"Invalid version '{arg}'. Allowed: " + string.Join(",", Enum.GetNames(typeof(ZUGFeRDVersion))));
                }
                ZugferdVer = zVersion;
                break;
              case "ZP":
                var validProfile = Enum<Profile>.TryParseExact(arg, true, out var profile);
                if (!validProfile)
                {
                  throw new Exception($"Invalid profile '{arg}'. Allowed: " + string.Join(",", Enum.GetNames(typeof(Profile))));
                }
                ZUGFeRDProfile = profile;
                break;
              case "ZF":
                var validFormat = Enum<ZUGFeRDFormats>.TryParseExact(arg, true, out var format);
                if (!validFormat)
                {
                  throw new Exception($"Invalid format'{arg}'. Allowed: " + string.Join(",", Enum.GetNames(typeof(ZUGFeRDFormats))));
                }
                ZUGFeRDFormat = format;
                break;
              case "CF":
                ConfigurationFile = arg;
                break;
              case "CE":
                TextFileEncoding = arg;
                break;
              // Options that differ only in case are different options here: '/it' is unknown
              // rather than /IT.
              default:
                throw new Exception("Unknown option " + a + ". Use /? to get possible parameters\r\n");
            }
            // Skips the value consumed above so it is not parsed as an option.
            if (hasArgument)
            {
              i++;
            }
            // Bypasses the syntax error below, which is reached only for arguments without a
            // prefix or with nothing after it.
            continue;
          }
        }
        throw new Exception("Syntax error: Unknown option '"+ a + "'! Please check the command line\r\n");
      }
      // simple input checking
      if (!string.IsNullOrEmpty(InputTextFile) && !string.IsNullOrEmpty(InputFilterFile))
      {
        log.Warn($"Text file is ignored because a text extraction from filter source file '{InputFilterFile}' is used");
        InputTextFile = null;
      }
      else if (string.IsNullOrEmpty(InputTextFile) && string.IsNullOrEmpty(InputFilterFile) 
                                                   && !InputFromClipboard && !InputNoTextFile)
      {
        throw new Exception("A text (/IT) or filter (/IF) source file must be provided or input by clipboard (/iC) choosen");
      }
      
      // A missing filter file is only logged, and parsing still returns true. A missing text file
      // below aborts instead.
      if (InputFilterFile != null && !File.Exists(InputFilterFile))
      {
        log.Error($"The file to filter '{InputFilterFile} could not be found");
      }

      if (InputTextFile != null && !File.Exists(InputTextFile))
      {
        throw new Exception($"The text file '{InputTextFile} could not be found");
      }

      if (!string.IsNullOrEmpty(OutputFilterFile) && string.IsNullOrEmpty(InputFilterFile))
      {
        log.Warn("Output filter file is ignored (/OF) since no filtering takes place");
      }
      // Embedding is requested by /OP alone. It then needs an existing input PDF whose name ends
      // in '.pdf' in any case. /IP without /OP is not checked.
      if (OutputPDFFile != null)
      {
        if (InputPDFFile == null || !File.Exists(InputPDFFile))
        {
          throw new Exception($"The input PDF file '{InputPDFFile} could not be found. Needed for embedding");
        }
        if (!InputPDFFile.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
        {
          throw new Exception($"Embedding only possible in PDF files! Here: {InputPDFFile}");
        }
      }
      // Checked last, so the file tested is the /CF override if one is given. Without /CF it is
      // the default next to the executable.
      if (!File.Exists(ConfigurationFile))
      {
        throw new Exception($"The configuration file '{ConfigurationFile} could not be found");
      }

      return true;
    }

    /// <summary>
    /// Shows the enumerations of possible values.
    /// </summary>
    /// <param name="unitsFile">The file to decode units.</param>
    private static void ShowEnumerations(string unitsFile)
    {
      Console.WriteLine("ZUGFeRD Versions (/ZV)");
      Console.WriteLine("----------------");
      foreach (var v in Enum.GetValues(typeof(ZUGFeRDVersion)))
      {
        Console.WriteLine(string.Format("- {0}", v));
      }
      Console.WriteLine("");
      Console.WriteLine("ZUGFeRD Profiles (/ZP)");
      Console.WriteLine("----------------");
      foreach (var v in Enum.GetValues(typeof(Profile)))
      {
        Console.WriteLine(string.Format("- {0}", v));
      }
      Console.WriteLine("");
      Console.WriteLine("ZUGFeRD Formats (/ZF)");
      Console.WriteLine("----------------");
      foreach (var v in Enum.GetValues(typeof(ZUGFeRDFormats)))
      {
        Console.WriteLine(string.Format("- {0}", v));
      }
      Console.WriteLine("");
      Console.WriteLine("Allowed keys configuration file");
      Console.WriteLine("-------------------------------");
      // The BT number comes from each key's BTNumber attribute. A key without one is printed as
      // 'BT-0'.
      foreach (var v in Enum.GetValues(typeof(ContentExtractor.AllowedKeys)))
      {
        Console.WriteLine($"- {v}:BT-{BTNumber.Get(v)}");
      }
      Console.WriteLine("");
      Console.WriteLine("Invoice Type: BT-3 (Default: Invoice=22)");
      Console.WriteLine("----------------------------------------");
      foreach (var value in Enum.GetValues(typeof(InvoiceType)))
      {
        // The numeric value is printed next to the name; Enum<T>.TryParseExact accepts either
        // form.
        Console.WriteLine("- " + value + ": " + (int)value);
      }
      // The units file is read with the same splitter as the configuration. If it is missing or
      // malformed, the unit section is left out and the error text is not shown.
      var unitsSplitter = ConfigurationSplitter.SplitFile(unitsFile, out var error);
      if (unitsSplitter != null)
      {
        var unitList = unitsSplitter.KeyValuesList;
        Console.WriteLine("");
        Console.WriteLine("Unit codes: BT-130 (Default: C62): Use left or right side");
        Console.WriteLine("---------------------------------------------------------");
        foreach (var v in unitList.Values)
        {
          // v[0] is the left-hand code as written in the file, while the dictionary key is lower
          // case; v[1] is the right-hand side. SplitFile requires two fields, so v[1] always
          // exists.
          Console.WriteLine(string.Format("- {0,-10} -> {1}", v[0], v[1]));
        }
      }
      Console.WriteLine("");
      Console.WriteLine("CurrencyCodes");
      Console.WriteLine("-------------");
      foreach (var value in Enum.GetValues(typeof(CurrencyCodes)))
      {
        Console.WriteLine("- " + value + ": " + (int)value);
      }
      Console.WriteLine("");
      Console.WriteLine("Country codes");
      Console.WriteLine("-------------");
      foreach (var value in Enum.GetValues(typeof(CountryCodes)))
      {
        Console.WriteLine("- " + value + ": " + (int)value);
      }
      Console.WriteLine("");
      Console.WriteLine("PaymentMeansTypeCodes: BT-81");
      Console.WriteLine("----------------------------");
      foreach (var value in Enum.GetValues(typeof(PaymentMeansTypeCodes)))
      {
        Console.WriteLine("- " + value + ": " + (int)value);
      }
      Console.WriteLine("");
      Console.WriteLine("TaxCategoryCodes: BT-151 (Default: S)");
      Console.WriteLine("-------------------------------------");
      foreach (var value in Enum.GetNames(typeof(TaxCategoryCodes)))
      {
        Console.WriteLine("- " + value);
      }
      Console.WriteLine("");
      Console.WriteLine("TaxExemptionReasonCodes: BT-121 (Automatically filled for TaxCodes: G, K, AE");
      Console.WriteLine("----------------------------------------------------------------------------");
      foreach (var value in Enum.GetNames(typeof(TaxExemptionReasonCodes)))
      {
        Console.WriteLine("- " + value);
      }
      Console.WriteLine("");
      Console.WriteLine("PaymentMeansTypeCodes: BT-81 (30: Sepa with BIC, 58: Sep without BIC, 68 Electronic like PayPal)");
      Console.WriteLine("-----------------------------------------------------------------------------------------------");
      foreach (var value in Enum.GetValues(typeof(PaymentMeansTypeCodes)))
      {
        Console.WriteLine("- " + value + ": " + (int)value);
      }
      Console.WriteLine("");
      Console.WriteLine("AllowanceReasonCodes: BT-140/145");
      Console.WriteLine("-----------------------------------------------------------------------------------------------");
      foreach (var value in Enum.GetValues(typeof(AllowanceReasonCodes)))
      {
        Console.WriteLine("- " + value + ": " + (int)value);
      }
    }

    /// <summary>
    /// Usages this instance.
    /// </summary>
    private void Usage()
    {
      Console.WriteLine("ZUGFeRDComposer [options]");
      Console.WriteLine("options can be:");
      Console.WriteLine("Help:           [/?] [/?E] [/?V]");
      Console.WriteLine("Input:          [/IT text_file] [/IF filter_file] [/iC] [/iE] [/IP pdf_file]");
      Console.WriteLine("Output:         [/OX xrechnung_file] [/OP zugferd_pdf_file]");
      Console.WriteLine("Messages:       [/mO] [/mE]");
      Console.WriteLine("File/Folder:    [/fO] [/fL]");
      Console.WriteLine("Validating:     [/v] [/vH]");
      Console.WriteLine("Logging         [/OF filter_output_file] [/OJ job_log_file] [/OE extract_results_file]");
      Console.WriteLine("Adjust default: [/ZV Version] [/ZP Profile] [/ZF Format]");
      Console.WriteLine("Configuration:  [/CF configuration_file] [/CE text_file_encoding]");
      Console.WriteLine("");
      Console.WriteLine("The application generates XRechnung or ZUGFeRD-compliant XML files from a text file and a rules file\r\n" +
	      "by extracting values with the help of the ZUGFeRD library ‘ZUGFeRD-csharp’\r\n" +
	      "(https://github.com/stephanstapel/ZUGFeRD-csharp) to generate XML files.\r\n" +
		    "The generated XML file can also be embedded in a provided PDF file.\r\n"
        );
		  Console.WriteLine("The name of the text file can be specified (/IT) or the data can be generated from a specified file name (/IF)\r\n"+
                        "using IFilter technology which is used by Windows for full-text searches. \r\n");
      Console.WriteLine("When printing a document, PrintMulti's WriteText2File option can be used to create a text file in a suitable format.\r\n");
      // This sentence describes the upper-case rule applied in ParseArguments, so both must change
      // together.
      Console.WriteLine("Options in detail (Can start with '-' or '/', options in upper case requires an additional parameter)");
      Console.WriteLine(" /?  : Print this help");
      Console.WriteLine(" /?V : Print the list of allowed values for different patterns (from ZUGFeRD_charp library)");
      Console.WriteLine(" /?E : Print the list of allowed encodings for the /CE option for text files using special formats\r\n");
      Console.WriteLine("Input options:");
      Console.WriteLine(" /IT : filename of a text file (should be UTF with BOM to handle special characters carefully)");
      Console.WriteLine(" /IF : filename of a file to extract text from. Depends on filters installed in windows.");
      Console.WriteLine(" /iC : Get text from clipboard" );
      Console.WriteLine(" /iE : No text file - configuration has constant values");
      Console.WriteLine(" /IP : PDF file to embed the generated XML data (ZUGFeRD requirement).\r\n");
      Console.WriteLine("Output options: ({I} inside output names is replaced by the input file name from /IT or /IF) }");
      Console.WriteLine(" /OX : Name of the XML file containing the ZUGFeRD-compliant data.");
      Console.WriteLine(" /OP : Name of the PDF file with the embedded XML\r\n");
      Console.WriteLine("Messages:");
      Console.WriteLine(" /mO : Show a message box at the end for success");
      Console.WriteLine(" /mE : Show a message box at the end for errors\r\n");
      Console.WriteLine("File/Folder opening:");
      Console.WriteLine(" /fO : Open output folder in Explorer if successful");
      Console.WriteLine(" /fL : Open log4net debug file in case of an error\r\n");
      Console.WriteLine("Validating:");
      Console.WriteLine(" /v  : Activate validating; Java (> 21) must be installed and JAVA_HOME set or path configured.");
      Console.WriteLine(" /vH : Create html report\r\n");
      Console.WriteLine("Logging:");
      Console.WriteLine(" /OF : Output file with the results of the IFilter call for error detection");
      Console.WriteLine(" /OC : Output clipboard content if /iC is used");
      Console.WriteLine(" /OJ : Job log files contains for each call a single entry containing some information and the result");
      Console.WriteLine(" /OE : Writes all extracted text into a single file starting with the well defined key.\r\n");
      Console.WriteLine("Change of default values (in ZUGFeRDComposer.exe.config:");
      // These defaults come from exe.config or the constants. Usage runs from the first pass,
      // before /ZV, /ZP or /ZF are applied.
      Console.WriteLine($" /ZV : Version (Default:{ZugferdVer}): '{string.Join(",", Enum.GetNames(typeof(ZUGFeRDVersion)))}'");
      Console.WriteLine($" /ZP : Profile (Default:{ZUGFeRDProfile}): '{string.Join(",", Enum.GetNames(typeof(Profile)))}'");
      Console.WriteLine($" /ZF : Format  (Default:{ZUGFeRDFormat}): '{string.Join(",", Enum.GetNames(typeof(ZUGFeRDFormats)))}'\r\n");
      Console.WriteLine("Configuration:");
      // Shows the executable-relative default even when /CF is given, because /CF is not yet
      // parsed at this point.
      Console.WriteLine(" /CF : Configuration file (Default:"+ ConfigurationFile +"):");
      Console.WriteLine(" /CE : Choose an encoding for input text file:\r\n");
      Console.WriteLine("Examples:");
      Console.WriteLine(" Using IFIlter on a Word document and embedding the xml data into the given PDF file:");
      Console.WriteLine(" Creates log files for extracted data, IFilter generated text file and 'job' log:\r\n");
      Console.WriteLine(" ZUGFeRDComposer /IF invoice_two_vat.docx /IP invoice_two_vat.pdf /OX ..\\Output\\{I}.xml");
      Console.WriteLine("                 /OP ..\\Output\\{I}_embedded.pdf   /OF ..\\Output\\{I}_filter.txt");
      Console.WriteLine("                 /OJ ..\\Output\\JobLog.csv /OE ..\\Output\\{I}_ifilter_extract.txt\r\n");
      Console.WriteLine("ZUGFeRDComposer.exe.config:");
      Console.WriteLine(" Contains settings for the log4net file and default settings for ZUGFeRD version, profile and format:");
    }
  }
}
