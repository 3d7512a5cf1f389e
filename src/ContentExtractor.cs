/*
 * Extracts invoice field values from a text by applying configured rules, stores them per key and
 * item position, and expands brace macros in strings from those values. Extract walks each
 * configuration entry, checks its key and operator, and calls ParseAndAddKey once per position.
 * ParseAndAddKey stores either a fixed value ("="), the text between a start and an end pattern
 * ("#"), or the text between a start pattern and any of a set of end characters ("c").
 * SplitNumberItem and ReplaceDigits map item positions onto keys and patterns. Results land in
 * keyValues, which GetKey, SetKey, NumberOfItems, ExpandMacros and SaveKeyValues read, so Extract
 * should run first; SetKey never overwrites a key that Extract already registered.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace ZUGFeRDComposer
{
    public class ContentExtractor
    {
        #region "Enums"

        /// <summary>
        /// Key names accepted in configuration entries (parsed case-insensitively by Extract) and
        /// as macro names in ExpandMacros; names starting with "item_" may hold one value per item
        /// position, and the BTNumber flag decides through BTNumber.UseAlias whether alias lookup
        /// applies.
        /// </summary>
        public enum AllowedKeys
        {
            [BTNumber(0, true)] number_format,
            [BTNumber(1)] invoice_nr,
            [BTNumber(2)] invoice_date,
            [BTNumber(3, true)] invoice_type,
            [BTNumber(5, true)] invoice_currency,
            [BTNumber(9)] invoice_payment_due_date,
            [BTNumber(10)] invoice_buyer_reference,
            [BTNumber(11)] invoice_project_reference,
            [BTNumber("11a")] invoice_project_reference_name,

            [BTNumber(12)] invoice_contract_reference,
            [BTNumber(13)] invoice_purchase_order_reference,
            [BTNumber(14)] invoice_sales_order_reference,

            [BTNumber(20)] invoice_payment_description,
            [BTNumber(22)] invoice_note,
            [BTNumber(72)] invoice_actual_delivery_date,
            [BTNumber(73)] invoice_period_start,
            [BTNumber(74)] invoice_period_end,
            [BTNumber(81, true)] payment_means_type_code,
            [BTNumber(82)] payment_means_text,
            [BTNumber(83)] payment_remittance_information,
            [BTNumber(84)] payment_account_identifier,
            [BTNumber(85)] payment_account_name,
            [BTNumber(86, true)] payment_service_provider_identifier,
            [BTNumber(89)] payment_mandate_reference_identifier,
            [BTNumber(90)] payment_creditor_identifier,

            [BTNumber(44)] buyer_name,
            [BTNumber(45)] buyer_trading_name,
            [BTNumber(46)] buyer_id,
            [BTNumber(56)] buyer_contact_name,
            [BTNumber(50)] buyer_adr1,
            [BTNumber(51)] buyer_adr2,
            [BTNumber(163)] buyer_adr3,
            [BTNumber(55, true)] buyer_country,
            [BTNumber(53)] buyer_postcode,
            [BTNumber(52)] buyer_city,
            [BTNumber(48)] buyer_vat,
            [BTNumber(32)] buyer_phone,
            [BTNumber(58)] buyer_email,

            [BTNumber(27)] seller_name,
            [BTNumber(28)] seller_trading_name,
            [BTNumber(29)] seller_id,
            [BTNumber(41)] seller_contact_name,
            [BTNumber(35)] seller_adr1,
            [BTNumber(36)] seller_adr2,
            [BTNumber(162)] seller_adr3,
            [BTNumber(40, true)] seller_country,
            [BTNumber(38)] seller_postcode,
            [BTNumber(37)] seller_city,

            [BTNumber(31)] seller_vat,

            [BTNumber(32)] seller_fiscal_nr,
            [BTNumber(33)] seller_add_legal_information,
            [BTNumber(42)] seller_phone,
            [BTNumber(43)] seller_email,

            [BTNumber(70)] deliver_to_name,
            [BTNumber(75)] deliver_to_adr1,
            [BTNumber(76)] deliver_to_adr2,
            [BTNumber(165)] deliver_to_adr3,
            [BTNumber(80)] deliver_to_country,
            [BTNumber(78)] deliver_to_postcode,
            [BTNumber(77)] deliver_to_city,

            [BTNumber(126)] item_id,
            [BTNumber(153)] item_name,
            [BTNumber(154)] item_description,
            [BTNumber(155)] item_seller_id,
            [BTNumber(129)] item_quantity,
            [BTNumber(130)] item_unit,
            [BTNumber(146)] item_netto_price,
            [BTNumber(131)] item_netto_amount,
            [BTNumber(151, true)] item_tax_category_code,
            [BTNumber(152, false)] item_tax_rate,
            [BTNumber(136)] item_allowance_amount,
            [BTNumber(138)] item_allowance_percent,
            [BTNumber(139, true)] item_allowance_reason,

            [BTNumber(141)] item_charge_amount,
            [BTNumber(143)] item_charge_percent,
            [BTNumber(144, true)] item_charge_reason,

            [BTNumber("136/141")] item_allowance_charge_amount,
            [BTNumber("138/143")] item_allowance_charge_percent,
            [BTNumber("139/144", true)] item_allowance_charge_reason,

            [BTNumber(120)] tax_vat_exemption_reason_text,
            [BTNumber(121, true)] tax_vat_exemption_reason_code,

            [BTNumber(92)] allowance_amount,
            [BTNumber(94)] allowance_percent,
            [BTNumber(97, true)] allowance_reason,
            [BTNumber(95, true)] allowance_tax_category_code,
            [BTNumber(96, false)] allowance_tax_rate,

            [BTNumber(99)] charge_amount,
            [BTNumber(101)] charge_percent,
            [BTNumber(104, true)] charge_reason,
            [BTNumber(102, true)] charge_tax_category_code,
            [BTNumber(103, false)] charge_tax_rate,

            [BTNumber("92/99")] allowance_charge_amount,
            [BTNumber("94/101")] allowance_charge_percent,
            [BTNumber("97/104", true)] allowance_charge_reason,
            [BTNumber("95/102", true)] allowance_charge_tax_category_code,
            [BTNumber("96/103")] allowance_charge_tax_rate,

            [BTNumber(109)] total_without_vat,
            [BTNumber(112)] total_with_vat,
            [BTNumber(113)] total_paid_amount,
            [BTNumber(115)] total_to_pay
        }
        #endregion

        #region "Variables"
        /// <summary>
        /// Values per key as (position, value) pairs; single fields use position 0, and a list may
        /// be empty because ParseAndAddKey registers the key before it knows whether anything
        /// matches.
        /// </summary>
        private Dictionary<AllowedKeys, List<(int, string)>> keyValues =  new Dictionary<AllowedKeys, List<(int, string)>>();
        /// <summary>
        /// Configuration key mapped to settings: [0] tested for the "item_" prefix, [1] "0" for
        /// required, [2] operator, [3] start pattern or fixed value, [4] end pattern or end
        /// characters.
        /// </summary>
        private IDictionary<string, string[]> _configuration;
        private IDictionary<string, string> _aliasTable;

        /// <summary>
        /// Exact settings array length each operator requires, counting the three leading fields;
        /// an operator missing here is rejected by Extract.
        /// </summary>
        private Dictionary<string, int> OpLength = new Dictionary<string, int>()
        {
            {"=", 4}, {"#", 5}, { "c",5} 
        };
        ILog log = LogManager.GetLogger(typeof(ContentExtractor));
        #endregion

        #region "Constructor"
        /// <summary>
        /// Keeps the given dictionaries as they are; Extract and the alias lookups read them later.
        /// </summary>
        public ContentExtractor(IDictionary<string, string[]> configuration, IDictionary<string, string> aliasTable)
        {
            _configuration = configuration;
            _aliasTable = aliasTable;
        }

        #endregion

        #region "Public Methods"
        /// <summary>
        /// Replaces each {name} by an additional macro or a stored key value, after expanding
        /// environment variables; returns null for null input and the expanded input unchanged when
        /// it holds no brace.
        /// </summary>
        public string? ExpandMacros(string input, Dictionary<string, string>? additionalMacros = null, bool replaceInvalidFileChars = true)
        {

            if (input == null)
            {
                return null;
            }
            // Environment variables are expanded before the brace scan, so their values may
            // themselves contain braces that are then treated as macros.
            input = Environment.ExpandEnvironmentVariables(input);
            if (!input.Contains("{") && !input.Contains("}"))
            {
                return input;
            }
            StringBuilder sb = new StringBuilder();
            bool startMacroFound = false;
            int startMacroPos = 0;
            for (int i = 0; i < input.Length; i++)
            {
                char c = input[i];
                // A second '{' before any '}' restarts the macro here; the text after the earlier
                // '{' was held back and is not copied.
                if (c == '{')
                {
                    startMacroFound = true;
                    startMacroPos = i;

                }
                else if (c == '}')
                {
                    if (startMacroFound)
                    {
                        // Name between the braces without the braces themselves; "{}" gives an
                        // empty name.
                        string macro = input.Substring(startMacroPos + 1, i - startMacroPos - 1);
                        string? value;
                        // Caller-supplied macros win over key names; a null value there still
                        // counts as found and becomes empty.
                        if (additionalMacros != null && additionalMacros.TryGetValue(macro, out var macroValue))
                        {
                            value = macroValue ?? string.Empty;
                        }
                        else if (Enum<AllowedKeys>.TryParseExact(macro, true, out var macroKey))
                        {
                            // Reads position 0 only; a known key with no stored value expands to
                            // an empty string instead of staying literal.
                            value = GetKey(macroKey) ?? string.Empty;
                        }
                        else
                        {
                            log.Warn($"{nameof(ExpandMacros)}: Input: '{input}'; Macro '{macro}' not found");
                            value = null;
                        }
                        if (value == null)
                        {
                            log.Warn($"{nameof(ExpandMacros)}: Input: '{input}'; Macro '{macro}' not found");
                            // Unknown macros stay in the output literally, braces included.
                            sb.Append(input.Substring(startMacroPos, i - startMacroPos + 1));
                        }
                        else
                        {
                            if (replaceInvalidFileChars)
                            {
                                char[] invalidFileChars = Path.GetInvalidFileNameChars();
                                // Each invalid file name character is replaced by '_', e.g. value
                                // "A/1" becomes "A_1", so the result can be used in a file name.
                                value = string.Join("_", value.Split(invalidFileChars));
                            }
                            sb.Append(value);
                        }

                        startMacroFound = false;
                    }
                    else
                    {
                        // A '}' without an open '{' is copied as plain text.
                        sb.Append(c);
                    }
                }
                else
                {
                    // Characters inside an open macro are held back; they reach the output only
                    // through the literal fallbacks when the macro cannot be resolved or is never
                    // closed.
                    if (!startMacroFound)
                    {
                        sb.Append(c);
                    }
                }
            }
            // An unterminated macro is copied literally from its '{' to the end.
            if (startMacroFound)
            {
                // copy the rest of the input string
                sb.Append(input.Substring(startMacroPos, input.Length - startMacroPos));
            }

            return sb.ToString();
        }


        /// <summary>
        /// Returns the first value stored for the exact position; otherwise falls back to the entry
        /// at list index 0 if that one has position 0, so a single-valued key answers for any
        /// position. E.g. [(0,"EUR")] gives "EUR" for pos 3, while [(1,"x")] gives null for pos 2.
        /// </summary>
        public string? GetKey(AllowedKeys key, int pos = 0)
        {
            List<(int, string)>? keys;
            if (!keyValues.TryGetValue(key, out keys) || keys.Count == 0)
            {
                return null;
            }
            foreach (var item in keys)
            {
                if (item.Item1 == pos)
                {
                    return item.Item2;
                }
            }
            if (keys[0].Item1 == 0)
            {
                return keys[0].Item2;
            }
            return null;
        }
        /// <summary>
        /// Fills a key only when it is absent from keyValues; a key registered by Extract counts as
        /// present even if its list is empty, and then the call does nothing.
        /// </summary>
        public void SetKey(AllowedKeys key, string value)
        {
            List<(int, string)>? keys;
            if (keyValues.TryGetValue(key, out keys))
            {
                log.Debug($"SetKey: Ignore setting of '{key}'. Already present");
                return;
            }
            keys = new List<(int, string)>();
            // The value is stored at position 0 with the "(added)" prefix, so GetKey and
            // ExpandMacros return the prefixed text.
            keys.Add((0, "(added)" + value));
            log.Debug($"SetKey: Set '{key}' to '{value}'");
            keyValues[key] = keys;
        }
        /// <summary>
        /// Smallest entry count among item_name, item_quantity and item_netto_price, or 0 if any of
        /// them was never registered; e.g. 3 names, 2 quantities and 3 prices give 2. Counts stored
        /// entries, not the highest position.
        /// </summary>
        public int NumberOfItems
        {
            get
            {
                List<(int, string)>? itemNames;
                if (!this.keyValues.TryGetValue(AllowedKeys.item_name, out itemNames))
                {
                    return 0;
                }
                List<(int, string)>? itemQuantity;
                if (!this.keyValues.TryGetValue(AllowedKeys.item_quantity, out itemQuantity))
                {
                    return 0;
                }
                List<(int, string)>? itemNetPrice;
                if (!this.keyValues.TryGetValue(AllowedKeys.item_netto_price, out itemNetPrice))
                {
                    return 0;
                }
                return Math.Min(Math.Min(itemNames.Count, itemQuantity.Count), itemNetPrice.Count);
            }
        }
        public void SaveKeyValues(string file)
        {
            // Save all keys and values to a file
            try
            {
                using (StreamWriter writer = File.CreateText(file))
                {
                    foreach (var item in keyValues)
                    {
                        foreach (var value in item.Value)
                        {
                            // One line per stored pair in the form key:(position)='value'.
                            writer.WriteLine($"{item.Key}:({value.Item1})='{value.Item2}'");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Failures are logged and swallowed; the caller gets no signal that the file was
                // not written.
                log.Error($"Error writing key values to file:'{file}': {e.Message}");
            }
        }
        #endregion

        #region "Private Methods"
        /// <summary>
        /// Splits a trailing item number off a key at its first digit, e.g. "item_name12" becomes
        /// "item_name" with 12; without a digit the key stays as is and nr stays null.
        /// </summary>
        private void SplitNumberItem(ref string key, out int? nr)
        {
            const string numbers = "0123456789";
            nr = null;
            int pos = key.IndexOfAny(numbers.ToCharArray());
            if (pos < 0)
            {
                return;
            }
            int nrVal;
            if (!int.TryParse(key.Substring(pos), out nrVal))
            {
                // Text after the first digit must parse as a whole integer, so a key like
                // "item_2x" stops Extract with an exception instead of an error message.
                throw new Exception("Item Key must be contain a valid number at the end if explicitly provided");
            }
            key = key.Substring(0, pos);
            nr = nrVal;
        }

        /// <summary>
        /// Looks up the lowercased value in the alias table for keys where BTNumber.UseAlias is
        /// true, so only lowercase table keys can match; otherwise returns the value unchanged.
        /// </summary>
        private string? GetAlias(IDictionary<string, string> aliasTable, AllowedKeys key, string value)
        {
            if (aliasTable != null && BTNumber.UseAlias(key))
            {
                string lookUp = value.ToLower();
                string result;
                if (aliasTable.TryGetValue(lookUp, out result))
                {
                    log.Debug($"Alias: '{value}'->{result}");
                    return result;
                }
            }
            return value;
        }

        /// <summary>
        /// Applies one rule for one key and position, appending the result to keyValues; returns
        /// false with errorMsg set when a required value, the content or an end pattern is missing,
        /// or when a start pattern yields two different non-empty captures.
        /// </summary>
        private bool ParseAndAddKey(AllowedKeys key, int pos, bool positionKey, String? content, bool optional, string op, string? orgArg1, string? orgArg2, out string errorMsg)
        {
            string arg1, arg2;
            List<(int, string)>? keys;
            if (!keyValues.TryGetValue(key, out keys))
            {
                keys = new List<(int, string)>();
            }

            // The key is stored even if nothing is added below, which makes it present for SetKey
            // and NumberOfItems.
            keyValues[key] = keys;
            errorMsg = null;
            // In the open-ended item loop, position 0 strips '#' from the patterns, so the
            // unnumbered form matches the first item; other positions get their number through
            // ReplaceDigits.
            if (pos == 0 && positionKey)
            {
                arg1 = orgArg1.Replace("#", "");
                arg2 = orgArg2?.Replace("#", "");
            }
            else
            {
                arg1 = ReplaceDigits(orgArg1, pos);
                arg2 = ReplaceDigits(orgArg2, pos);
            }
            // Length of the start pattern after position substitution, used to skip past each
            // match.
            int arg1Length = arg1.Length;
            switch (op)
            {
                case "=":
                    // A blank fixed value adds nothing and is not an error.
                    if (!string.IsNullOrWhiteSpace(arg1))
                    {
                        
                        arg1 = GetAlias(_aliasTable, key, arg1);
                        keys.Add((pos, arg1));
                        log.Debug($"'=': Add to key/pos:'{key}/{pos}'={arg1}");
                    }
                    break;
                case "#":
                case "c":
                    int index = 0;
                    string strData = string.Empty;
                    if (content == null)
                    {
                        errorMsg = $"Composer: Content is null for key: {key}";
                        return false;
                    }
                    // Scans every occurrence of the start pattern, so a pattern found several
                    // times must still yield only one non-empty value.
                    while (true)
                    {
                        if ((index = content.IndexOf(arg1, index)) >= 0)
                        {
                            int endPos;
                            if (op == "#")
                            {
                                endPos = content.IndexOf(arg2, index + arg1Length);
                            }
                            else
                            {
                                // "c" ends the capture at the first of any listed characters
                                // instead of a whole end string.
                                endPos = content.IndexOfAny(arg2?.ToCharArray(), index + arg1Length);
                            }
                            if (endPos < 0)
                            {
                                errorMsg = $"Composer: End Pattern or character: {arg2} for key: {key} not found in content";
                                log.Error(errorMsg);
                                return false;
                            }
                            // Trimmed text between start and end, e.g. content "Nr: 42\n" with
                            // start "Nr:" and end "\n" gives "42".
                            string capture = content.Substring(index + arg1Length, endPos - index - arg1Length).Trim();

                            // Empty captures are ignored; only a second non-empty capture fails.
                            if (!string.IsNullOrEmpty(strData) && !string.IsNullOrEmpty(capture))
                            {
                                errorMsg = $"Composer: The key/pos '{key}/{pos}' with value '{capture}' is already defined with the value '{strData}'";
                                log.Error(errorMsg);
                                return false;
                            }
                            strData = string.IsNullOrEmpty(capture) ? strData : capture;
                            // Moves just past this start match so the next search finds later
                            // occurrences.
                            index += arg1Length;
                        }
                        else
                        {
                            break;
                        }
                    }
                    if (string.IsNullOrWhiteSpace(strData))
                    {
                        // Nothing is stored when the value is optional or the position comes from
                        // the item loop, so positions without matches stay empty without failing
                        // Extract.
                        if (optional | positionKey)
                        {
                            return true;
                        }
                        errorMsg = $"Start Pattern: {arg1} for key: {key} not found in content";
                        log.Error(errorMsg);
                        return false;
                    }
                    // An exact-case alias match is applied first, then GetAlias tries a lowercase
                    // lookup on that result.
                    if (BTNumber.UseAlias(key) && this._aliasTable.ContainsKey(strData))
                    {
                        strData = this._aliasTable[strData];
                    }
                    strData = GetAlias(_aliasTable, key, strData);
                    keys.Add((pos, strData));
                    log.Debug($"'{op}': Add to key/pos:'{key}/{pos}'={strData}");
                    break;
            }

            return true;
        }

  
        /// <summary>
        /// Applies every configuration entry to the content in dictionary order and stops at the
        /// first invalid key, unknown operator, wrong settings length or failed extraction,
        /// returning false with errorMsg; values from earlier entries stay stored.
        /// </summary>
        public bool Extract(string content, out string errorMsg)
        {
            errorMsg = string.Empty;
            const string itemPattern = "item_";

            foreach (var item in _configuration)
            {
                var settings = item.Value;
                // Item handling depends on settings[0], not on the configuration key.
                bool parseItem = settings[0].StartsWith(itemPattern);
                // Any value other than "0" marks the entry as optional.
                bool optional = settings[1] != "0";
                var op = settings[2];
                string arg1 = settings[3];
                var arg2 = settings.Length > 4 ? settings[4] : null;
                var key = item.Key;
                // multi item key
                int? nr = null; // number of item
                if (parseItem)
                {
                    SplitNumberItem(ref key, out nr);
                }

                AllowedKeys keyEnum;
                if (!Enum.TryParse<AllowedKeys>(key, true, out keyEnum))
                {
                    errorMsg = "Composer: Invalid key '" + item.Key + "' in configuration";
                    log.Error(errorMsg);
                    return false;
                }
                int expectedLength;
                if (!OpLength.TryGetValue(op, out expectedLength))
                {
                    errorMsg = "Composer: Unknown operator '" + op + "; Entry:'" + item.Key + "'";
                    log.Error(errorMsg);
                    return false;
                }
                // E.g. a "#" entry needs five settings: the three leading fields plus start and
                // end patterns.
                if (expectedLength != settings.Length)
                {
                    errorMsg = $"Composer: Expect exactly {expectedLength} parameters for operator '{op}'; Entry:'{item.Key}'";

                    log.Error(errorMsg);
                    return false;
                }

                // A key with an explicit number, like item_name3, fills only that position and a
                // missing match there is fatal unless optional.
                if (nr.HasValue)
                {
                    if (!ParseAndAddKey(keyEnum, nr.Value, false, content, optional, op, arg1, arg2, out errorMsg))
                    {
                        return false;
                    }
                    continue;
                }
                // since we have no item number, we only allow for one item!
                if (!parseItem)
                {
                    if (!ParseAndAddKey(keyEnum, 0, false, content, optional, op, arg1, arg2, out errorMsg))
                    {
                        return false;
                    }
                    continue;
                }
                // An unnumbered item key tries positions 0 to 998 with placeholder substitution;
                // e.g. start pattern "Pos ##" is searched as "Pos 05" for j = 5.
                for (int j = 0; j < 999; j++)
                {
                    if (!ParseAndAddKey(keyEnum, j, true, content, optional, op, arg1, arg2, out errorMsg))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Replaces the first run of '#' by the position zero-padded to the run's length, e.g. "Pos
        /// ##" with 3 gives "Pos 03"; a wider number such as 123 is written in full.
        /// </summary>
        private string ReplaceDigits(string arg, int pos)
        {
            if (string.IsNullOrEmpty(arg))
            {
                return arg;
            }
            int startPos = arg.IndexOf('#');
            if (startPos < 0)
            {
                return arg;
            }
            int nrDigits = 1;
            while (true)
            {
                int pos2 = arg.IndexOf('#', startPos + 1);
                if (pos2 < 0 || pos2 != startPos + 1)
                {
                    break;
                }
                startPos = pos2;
                nrDigits++;
            }
            string nr = pos.ToString(new string('0', nrDigits));
            // string.Replace substitutes every run of that many '#', including inside longer runs
            // elsewhere in the pattern.
            return arg.Replace(new string('#', nrDigits), nr);
        }
        #endregion
    }

}
