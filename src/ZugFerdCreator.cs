/*
 * Turns the key/value pairs held by a ContentExtractor into an s2industries.ZUGFeRD
 * InvoiceDescriptor and checks any supplied totals against calculated ones. CreateInvoice drives
 * the build in this order: it fixes the number format, creates the descriptor, and fills header,
 * delivery, reference, buyer, seller and payment data. It then adds each item position from 1
 * upward, then the single document-level allowance or charge, then the VAT breakdown and the
 * totals. Line and document amounts feed a shared VatSums table that yields the tax groups. Step
 * methods report problems by returning false with a message, while the parsing helpers throw, and
 * CreateInvoice's catch turns those exceptions into the same message form.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using s2industries.ZUGFeRD;
using ZUGFeRDComposer.Properties;

namespace ZUGFeRDComposer
{
    /// <summary>
    /// Class used to create ZugFerd Invoices from a set of key/value pairs
    /// </summary>
    public class ZugFerdCreator
    {
        /// <summary>
        /// Maps unit codes as they appear in the input to names of QuantityCodes members. ParseUnit
        /// looks these up with the lowercased input value and tolerates a null dictionary.
        /// </summary>
        private readonly IDictionary<string, string> _unitDefinitions;
        /// <summary>
        /// Source of every input value, and the place where calculated totals are written back.
        /// Position 0 holds document-level keys, and positions 1 to NumberOfItems hold the item
        /// lines.
        /// </summary>
        private readonly ContentExtractor _ext;
        /// <summary>
        /// Number format used by every ParseDecimal call and by the write-back of calculated
        /// totals. Only DetectNumberFormat sets it, either from the number_format culture or from
        /// the first item's netto price, and CreateInvoice runs it before any amount is parsed.
        /// </summary>
        private NumberFormatInfo _formatInfo;

        /// <summary>
        /// Shared static logger. The nested VatSums class writes its debug lines through it as
        /// well.
        /// </summary>
        internal static log4net.ILog log = log4net.LogManager.GetLogger(typeof(ZugFerdCreator));

        /// <summary>
        /// Constructor for invoice generator. Takes all text data from the content extractor
        /// </summary>
        /// <param name="ext">Content extractor with ids and values</param>
        /// <param name="unitDefinitions">key=quantity code as defined in csv file, value=enum in ZUGFeRD_charp </param>
        public ZugFerdCreator(ContentExtractor ext, IDictionary<string, string> unitDefinitions)
        {
            // Only stores the references and reads nothing yet. Input values are read when
            // CreateInvoice runs, and unit definitions are checked by CheckUnits.
            this._ext = ext;
            this._unitDefinitions = unitDefinitions;
        }

        /// <summary>
        /// Checks for valid contents in units.csv
        /// </summary>
        /// <param name="errorMsg">Error message</param>
        /// <returns>True on success</returns>
        public bool CheckUnits(out string errorMsg)
        {
            errorMsg = null;
            // Stops at the first value that Enum<QuantityCodes>.TryParseExact rejects and reports
            // that key and value; an empty dictionary passes. ParseUnit relies on these values and
            // throws on a bad one only while a line is processed, so this check catches a bad
            // units.csv entry before any invoice is built.
            foreach (var keyValue in _unitDefinitions)
            {
                if (!Enum<QuantityCodes>.TryParseExact(keyValue.Value, true, out var code))
                {
                    errorMsg =
                        $"Composer: Unknown enumeration in unit: {keyValue.Key} -> {keyValue.Value}! {keyValue.Value} not contained in enumeration from ZUGFeRD_charp library";
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Handle key 1040
        /// </summary>
        /// <param name="errorMsg">Error message</param>
        /// <param name="desc">invoice descriptor</param>
        private bool HandleDelivery(InvoiceDescriptor desc, out string errorMsg)
        {
            errorMsg = null;
            var deliver_name = _ext.GetKey(ContentExtractor.AllowedKeys.deliver_to_name);
            // The ship-to party is created only when the delivery name has visible characters.
            // Once it is, deliver_to_country becomes mandatory, because ParseCountry throws when
            // that key is missing or is not a CountryCodes name.
            if (!string.IsNullOrWhiteSpace(deliver_name))
            {
                // The numbered input lines are not mapped in order: adr2 becomes Street, adr1
                // becomes ContactName and adr3 becomes AddressLine3. HandleBuyer and HandleSeller
                // use the same split.
                desc.ShipTo = new Party();
                // BT-70
                desc.ShipTo.Name = deliver_name;
                // BT-75
                desc.ShipTo.Street = _ext.GetKey(ContentExtractor.AllowedKeys.deliver_to_adr2);
                // BT-75 (CII only allows 1 address line!)
                desc.ShipTo.ContactName = _ext.GetKey(ContentExtractor.AllowedKeys.deliver_to_adr1);
                // BT-250
                desc.ShipTo.AddressLine3 = _ext.GetKey(ContentExtractor.AllowedKeys.deliver_to_adr3);
                // BT-80
                desc.ShipTo.Country = ParseCountry(ContentExtractor.AllowedKeys.deliver_to_country);
                // BT-78
                desc.ShipTo.Postcode = _ext.GetKey(ContentExtractor.AllowedKeys.deliver_to_postcode);
                // BT-77
                desc.ShipTo.City = _ext.GetKey(ContentExtractor.AllowedKeys.deliver_to_city);
            }

            // Always returns true, so errors from this step can only arrive as exceptions from
            // ParseCountry.
            return true;
        }

        /// <summary>
        /// Handle key 1070
        /// </summary>
        /// <param name="desc">Invoice descriptor</param>
        /// <param name="errorMsg">Error message</param>
        private bool HandleReferences(InvoiceDescriptor desc, out string errorMsg)
        {
            errorMsg = null;
            var projectReference = _ext.GetKey(ContentExtractor.AllowedKeys.invoice_project_reference);

            // The name is read even when no project reference exists, and it is used only together
            // with a non-blank reference.
            var projectReferenceName = _ext.GetKey(ContentExtractor.AllowedKeys.invoice_project_reference_name);
            if (!string.IsNullOrWhiteSpace(projectReference))
            {
                // When the reference exists but its name key is missing, the placeholder "-" is
                // passed instead; an empty name string is passed as it is.
                desc.SetSpecifiedProcuringProject(projectReference, projectReferenceName ?? "-");
            }

            var contractReference = _ext.GetKey(ContentExtractor.AllowedKeys.invoice_contract_reference);
            // Each of these references is set only when it has visible characters, so absent keys
            // leave the descriptor's own defaults in place.
            if (!string.IsNullOrWhiteSpace(contractReference))
            {
                desc.SetContractReferencedDocument(contractReference);
            }

            var salesOrderReference = _ext.GetKey(ContentExtractor.AllowedKeys.invoice_sales_order_reference);
            if (!string.IsNullOrWhiteSpace(salesOrderReference))
            {
                desc.SellerOrderReferencedDocument = new SellerOrderReferencedDocument {ID = salesOrderReference};
            }

            var purchaseOrderRef = _ext.GetKey(ContentExtractor.AllowedKeys.invoice_purchase_order_reference);
            if (!string.IsNullOrWhiteSpace(purchaseOrderRef))
            {
                desc.SetBuyerOrderReferenceDocument(purchaseOrderRef);
            }

            // Unlike the references above, the buyer reference is assigned unconditionally, so a
            // missing key writes null here. CreateInvoice has already passed the same value to
            // InvoiceDescriptor.CreateInvoice.
            desc.ReferenceOrderNo = _ext.GetKey(ContentExtractor.AllowedKeys.invoice_buyer_reference);
            return true;
        }

        /// <summary>
        /// Handle Fields 1001-1016
        /// </summary>
        /// <param name="desc">ZugFerd descriptor</param>
        /// <param name="errorMsg">Error string</param>
        private bool HandleBuyer(InvoiceDescriptor desc, out string errorMsg)
        {
            // buyer_name, buyer_email and buyer_vat go through GetRequiredValue, and buyer_country
            // goes through ParseCountry, so any of them missing throws rather than returning
            // false. This method itself only ever returns true.
            errorMsg = null;
            //BT-44
            desc.SetBuyer(GetRequiredValue(ContentExtractor.AllowedKeys.buyer_name),
                _ext.GetKey(ContentExtractor.AllowedKeys.buyer_postcode),
                // BT-37
                _ext.GetKey(ContentExtractor.AllowedKeys.buyer_city),
                // BT-52
                _ext.GetKey(ContentExtractor.AllowedKeys.buyer_adr2),
                // BT-55
                ParseCountry(ContentExtractor.AllowedKeys.buyer_country),
                // BT-46
                _ext.GetKey(ContentExtractor.AllowedKeys.buyer_id));
            // BT-51
            desc.Buyer.AddressLine3 = _ext.GetKey(ContentExtractor.AllowedKeys.buyer_adr3);
            // BT-50
            desc.Buyer.ContactName = _ext.GetKey(ContentExtractor.AllowedKeys.buyer_adr1);

            //BT-45
            var buyer_trading_name = _ext.GetKey(ContentExtractor.AllowedKeys.buyer_trading_name);
            // A LegalOrganization is attached only when the trading name has visible characters;
            // otherwise the buyer has none.
            if (!string.IsNullOrWhiteSpace(buyer_trading_name))
            {
                desc.Buyer.SpecifiedLegalOrganization = new LegalOrganization();
                if (!string.IsNullOrEmpty(buyer_trading_name))
                {
                    desc.Buyer.SpecifiedLegalOrganization.TradingBusinessName = buyer_trading_name;
                }
            }

            // BT-56
            desc.SetBuyerContact(_ext.GetKey(ContentExtractor.AllowedKeys.buyer_contact_name),
                "", // Department
                GetRequiredValue(ContentExtractor.AllowedKeys.buyer_email),
                _ext.GetKey(ContentExtractor.AllowedKeys.buyer_phone),
                "");
            // BT-48.no
            desc.GetBuyerTaxRegistration().Add(new TaxRegistration
                {
                    No = GetRequiredValue(ContentExtractor.AllowedKeys.buyer_vat),
                    SchemeID = TaxRegistrationSchemeID.VA
                }
            );

            // BT-49 (mandatory for ZUGFeRD profile EN16931 - COMFORT, EXTENDED, XRECHNUNG
            desc.SetBuyerElectronicAddress(GetRequiredValue(ContentExtractor.AllowedKeys.buyer_email),
                ElectronicAddressSchemeIdentifiers.EM);
            // The buyer e-mail is read twice, once as contact address and once as electronic
            // address with scheme EM, so both always carry the same value.
            return true;
        }

        /// <summary>
        /// Handle fields 1017-1029, 1074
        /// </summary>
        /// <param name="desc">ZugFerd descriptor</param>
        /// <param name="errorMsg">Error string</param>
        private bool HandleSeller(InvoiceDescriptor desc, out string errorMsg)
        {
            // seller_name, seller_city, seller_email and seller_phone are required through
            // GetRequiredValue, and seller_country through ParseCountry. Postcode, street lines,
            // ID and additional legal information are optional and passed as read, with adr3 as
            // the last SetSeller argument.
            errorMsg = null;
            // BT-27
            desc.SetSeller(GetRequiredValue(ContentExtractor.AllowedKeys.seller_name),
                _ext.GetKey(ContentExtractor.AllowedKeys.seller_postcode),
                // BT-37
                GetRequiredValue(ContentExtractor.AllowedKeys.seller_city),
                // BT-53
                _ext.GetKey(ContentExtractor.AllowedKeys.seller_adr2),
                // BT-55
                ParseCountry(ContentExtractor.AllowedKeys.seller_country),
                // BT-31
                _ext.GetKey(ContentExtractor.AllowedKeys.seller_id),
                null,
                null,
                _ext.GetKey(ContentExtractor.AllowedKeys.seller_add_legal_information),
                null,
                // BT-51
                _ext.GetKey(ContentExtractor.AllowedKeys.seller_adr3));
            // BT-50
            desc.Seller.ContactName = _ext.GetKey(ContentExtractor.AllowedKeys.seller_adr1);

            //BT-28
            var seller_trading_name = _ext.GetKey(ContentExtractor.AllowedKeys.seller_trading_name);
            // As for the buyer, a LegalOrganization is attached only when the trading name has
            // visible characters.
            if (!string.IsNullOrWhiteSpace(seller_trading_name))
            {
                desc.Seller.SpecifiedLegalOrganization = new LegalOrganization();
                if (!string.IsNullOrEmpty(seller_trading_name))
                {
                    desc.Seller.SpecifiedLegalOrganization.TradingBusinessName = seller_trading_name;
                }
            }

            // BT-41
            desc.SetSellerContact(_ext.GetKey(ContentExtractor.AllowedKeys.seller_contact_name),
                "", // Department
                GetRequiredValue(ContentExtractor.AllowedKeys.seller_email),
                GetRequiredValue(ContentExtractor.AllowedKeys.seller_phone), "");

            //BT-32
            var sellerFiscalNumber = _ext.GetKey(ContentExtractor.AllowedKeys.seller_fiscal_nr);

            //BT-31
            var sellerVat = _ext.GetKey(ContentExtractor.AllowedKeys.seller_vat);

            //On of the two has to be set. Else throw
            if (string.IsNullOrEmpty(sellerVat) && string.IsNullOrEmpty(sellerFiscalNumber))
            {
                // At least one seller tax identifier must exist. This check returns false rather
                // than throwing, after the seller, contact and trading data are already on desc,
                // so the caller has to discard the descriptor on false.
                errorMsg =
                    $"Composer: Seller vat or fiscal number needed: BT-{BTNumber.Get(ContentExtractor.AllowedKeys.seller_fiscal_nr)} or {BTNumber.Get(ContentExtractor.AllowedKeys.seller_vat)}";
                return false;
            }

            // Exactly one registration is added. The VAT number with scheme VA is used when
            // present, even if a fiscal number is also given; only otherwise is the fiscal number
            // added with scheme FC.
            var sellerTaxReg = desc.GetSellerTaxRegistration();
            if (!string.IsNullOrEmpty(sellerVat))
            {
                // BT-48 (Prefer VA)
                sellerTaxReg.Add(new TaxRegistration
                    {
                        No = sellerVat, SchemeID = TaxRegistrationSchemeID.VA
                    }
                );
            }
            else
            {
                sellerTaxReg.Add(new TaxRegistration
                    {
                        No = sellerFiscalNumber, SchemeID = TaxRegistrationSchemeID.FC
                    }
                );
            }

            // BT-34
            desc.SetSellerElectronicAddress(GetRequiredValue(ContentExtractor.AllowedKeys.seller_email),
                ElectronicAddressSchemeIdentifiers.EM);
            // The seller e-mail is reused as electronic address with scheme EM, so it always
            // matches the contact e-mail set above.
            return true;
        }

        /// <summary>
        /// Handle fields payment
        /// </summary>
        /// <param name="desc">ZugFerd descriptor</param>
        /// <param name="errorMsg">Error string</param>
        private bool HandlePayments(InvoiceDescriptor desc, out string errorMsg)
        {
            // The due date is required: ParseDate with required set throws when
            // invoice_payment_due_date is missing. The payment terms therefore get that date
            // together with the optional description text.
            errorMsg = null;
            // BT-20
            var tradePaymentTimeDescription = _ext.GetKey(ContentExtractor.AllowedKeys.invoice_payment_description); // "Text"
            // Accepted formats follow ParseDate. For example, "03.03.2020", "2020-03-03" and
            // "03/03/2020" all give 3 March 2020.
            var tradePaymentTime = ParseDate(ContentExtractor.AllowedKeys.invoice_payment_due_date, 0, true); // "2020-03-03"
            if (tradePaymentTime != null)
            {
                desc.AddTradePaymentTerms(tradePaymentTimeDescription, tradePaymentTime);
            }

            // BT-81
            var paymentMeansCode = ParsePaymentMeansCode(ContentExtractor.AllowedKeys.payment_means_type_code); // PaymentMeansTypeCodes.SEPACreditTransfer
            // BT-82
            var paymentMeansText = _ext.GetKey(ContentExtractor.AllowedKeys.payment_means_text); // "Überweisung",
            // BT-89
            var mandateRef = _ext.GetKey(ContentExtractor.AllowedKeys.payment_mandate_reference_identifier);
            // BT-90
            var creditorRefId = _ext.GetKey(ContentExtractor.AllowedKeys.payment_creditor_identifier);
            // BT-83
            var remInfo = _ext.GetKey(ContentExtractor.AllowedKeys.payment_remittance_information); // "Verwendungszweck"
            // BT-84
            var accountIban = _ext.GetKey(ContentExtractor.AllowedKeys.payment_account_identifier); // "IBAN" (enum PaymentMeansSEPA),
            // BT-85
            var accountName = _ext.GetKey(ContentExtractor.AllowedKeys.payment_account_name); // "Kontoinhaber",
            // BT-86
            var bic = _ext.GetKey(ContentExtractor.AllowedKeys.payment_service_provider_identifier); // "BIC" 
            // payment_means_type_code is required and must name a PaymentMeansTypeCodes member, or
            // ParsePaymentMeansCode throws. The text, creditor identifier and mandate reference
            // may be null and are passed on as read.
            desc.SetPaymentMeans(paymentMeansCode, paymentMeansText, creditorRefId, mandateRef);

            // A creditor account is added on every call. When IBAN, BIC and account name are all
            // missing, nulls are passed to the library.
            desc.AddCreditorFinancialAccount(accountIban, bic, null, null, null, accountName);
            return true;
        }

        /// <summary>
        /// Handle invoice lines
        /// </summary>
        /// <param name="desc">ZugFerd descriptor</param>
        /// <param name="pos">Position</param>
        /// <param name="taxType">Tax type</param>
        /// <param name="currencyCode">Currency code</param>
        /// <param name="vatValues">Vat sums</param>
        /// <param name="calculatedNetAmount">Calculated net amount. -1 on error</param>
        /// <param name="errorMsg">Error message</param>
        private bool HandleInvoiceLine(InvoiceDescriptor desc, int pos, TaxTypes taxType,
            CurrencyCodes currencyCode, VatSums vatValues, out decimal calculatedNetAmount, out string errorMsg)
        {
            errorMsg = null;
            // A line without item_id is identified by its position number; for example, position 3
            // gets the ID "3". Name and description are optional and may be null.
            var itemId = _ext.GetKey(ContentExtractor.AllowedKeys.item_id, pos) ?? pos.ToString();

            // optionals:
            var name = _ext.GetKey(ContentExtractor.AllowedKeys.item_name, pos);
            var description = _ext.GetKey(ContentExtractor.AllowedKeys.item_description, pos);
            // Unused at the moment
            var sellerId = _ext.GetKey(ContentExtractor.AllowedKeys.item_seller_id, pos);

            // Mandatory
            var unit = ParseUnit(ContentExtractor.AllowedKeys.item_unit, pos);
            // A missing or blank unit becomes QuantityCodes.Unknown. Quantity and netto price are
            // required: ParseDecimal throws when either is missing or not a number, so .Value is
            // never read from null.
            var quantity = ParseDecimal(ContentExtractor.AllowedKeys.item_quantity, pos, true).Value;
            var nettoPrice = ParseDecimal(ContentExtractor.AllowedKeys.item_netto_price, pos, true).Value;
            // The provided line net amount is optional. It is only compared with the calculation
            // and never enters it.
            var providedNettoAmount = ParseDecimal(ContentExtractor.AllowedKeys.item_netto_amount, pos);

            // Calculate discount and charges first in order to add then to the net net value (BT-131)
            // Calculated net amount is rounded first before adding charge, discount or total
            // Sadly, C# is quite strange and calculates and returns the below value with 28 digits right of the decimal point for 0.01*10 ...thus using explicit Round
            var calcNetAmount = quantity * nettoPrice;
            // Rounds to two places with halves away from zero, so 3 × 0.335 = 1.005 becomes 1.01.
            // This rounded value is the base for the line allowance or charge, for the gross unit
            // price and for the line total.
            calculatedNetAmount = decimal.Round(calcNetAmount, 2, MidpointRounding.AwayFromZero);
            log.Debug(
                $"Line {pos}: '{name}': {quantity.ToCIString()}x{nettoPrice.ToCIString()}={calcNetAmount.ToCIString()}; Rounded:{calculatedNetAmount.ToCIString()}");

            // Check if provided netto amount is identical
            if (providedNettoAmount != null && calculatedNetAmount != providedNettoAmount)
            {
                // A mismatch only produces a warning on console and log, and the calculated value
                // wins. For example, provided 1.00 against calculated 1.01 warns and continues;
                // the comparison is exact, with no tolerance.
                Console.WriteLine(
                    $"Warning: Calculated net amount for line {pos} differs from provided one:Calc:{calculatedNetAmount} != Provided:{providedNettoAmount}");
                log.Warn(
                    $"Warning: Calculated net amount for line {pos} differs from provided one:Calc:{calculatedNetAmount} != Provided:{providedNettoAmount}");
            }

            // Optional for line: Per-Item VAT. BT-151
            var perLineTaxCategoryCode =
                ParseTaxCategoryCodes(ContentExtractor.AllowedKeys.item_tax_category_code, pos) ??
                TaxCategoryCodes.S;
            // BT-152
            var perLineTaxRate = ParseDecimal(ContentExtractor.AllowedKeys.item_tax_rate, pos, true) ?? 0;
            // Check if discount or charge is to be applied and calculate it
            if (!GetAllowanceChargeForLine(pos, calculatedNetAmount, out var isDiscount, out var allowanceChargePercent,
                out var allowanceChargeAmount, out var lineAllowanceChargeReason, out errorMsg)) return false;

            // Add to net net amoutn of line
            var unchangedNetAmount = calculatedNetAmount;
            // The allowance or charge amount comes back non-negative from
            // GetAllowanceChargeForLine, so only isDiscount decides the sign. Net 100.00 with a 10
            // % allowance gives 90.00, and with a 10 % charge 110.00. The category above defaults
            // to S when missing, while item_tax_rate is required.
            calculatedNetAmount += isDiscount ? -allowanceChargeAmount : allowanceChargeAmount;

            // BT-148: Always the same as item amount - undiscounted no allowances!
            var grossUnitPrice = unchangedNetAmount / quantity;
            // grossUnitPrice is the rounded net before any allowance, divided by quantity: 100.00
            // / 4 = 25.00. A quantity of zero throws DivideByZeroException, which CreateInvoice
            // reports as an error. The line total passed here is the amount after the allowance or
            // charge.
            var item = desc.AddTradeLineItem(itemId, name, grossUnitPrice, unit,
                description, null, nettoPrice, quantity,
                calculatedNetAmount,
                // Item VAT
                taxType,
                // Item VAT category
                perLineTaxCategoryCode,
                // Item VAT rate
                perLineTaxRate);
            // Add discount/charge to line if needed
            if (allowanceChargeAmount != 0)
            {
                // No allowance or charge element is written when the rounded amount is zero. This
                // covers lines that set none of the six allowance and charge keys, because the
                // amount then stays 0.
                if (isDiscount)
                {
                    // Both branches record the net before the allowance as basis, together with
                    // the non-negative amount, the rounded percent and the chosen reason.
                    item.AddSpecifiedTradeAllowance(currencyCode, unchangedNetAmount, allowanceChargeAmount, allowanceChargePercent,
                        lineAllowanceChargeReason);
                }
                else
                {
                    item.AddSpecifiedTradeCharge(currencyCode, unchangedNetAmount, allowanceChargeAmount, allowanceChargePercent,
                        lineAllowanceChargeReason);
                }
            }

            // Save item to vat sums
            vatValues.Add(perLineTaxRate, perLineTaxCategoryCode, taxType, calculatedNetAmount);

            // The VAT table receives the line net after the allowance or charge, filed under this
            // line's rate and category and the shared tax type. A line allowance therefore lowers
            // the tax base of its own rate group only.
            return true;
        }

        /// <summary>
        /// Applies the one document-level allowance or charge on top of the summed line nets. When
        /// no tax rate or category is given for it, the values of position 0 (item_tax_rate and
        /// item_tax_category_code) are used, and the category finally falls back to S. The amount
        /// is booked into the VAT table and returned as allowanceTotalAmount or chargeTotalAmount;
        /// the other output stays 0.
        /// </summary>
        private bool HandleTotalAllowanceCharge(InvoiceDescriptor desc, TaxTypes taxType, CurrencyCodes currencyCode,
            VatSums vatValues, decimal lineTotalAmount, out decimal allowanceTotalAmount, out decimal chargeTotalAmount,
            out string errorMsg)
        {
            allowanceTotalAmount = 0;
            chargeTotalAmount = 0;

            // Default handling for allowance/charge
            var defaultTaxRate = ParseDecimal(ContentExtractor.AllowedKeys.item_tax_rate, 0);

            TaxCategoryCodes? defaultTaxCategoryCode = null;
            // The category is parsed only when the key exists, and an unparsable value throws. A
            // missing key ends up as S through the fallback below.
            if (_ext.GetKey(ContentExtractor.AllowedKeys.item_tax_category_code, 0) != null)
            {
                defaultTaxCategoryCode =
                    ParseTaxCategoryCodes(ContentExtractor.AllowedKeys.item_tax_category_code, 0);
            }

            if (defaultTaxCategoryCode == null)
            {
                defaultTaxCategoryCode = TaxCategoryCodes.S;
            }

            if (!GetAllowanceChargeTotal(lineTotalAmount,
                defaultTaxRate,
                defaultTaxCategoryCode,
                out var isDiscount,
                out var allowanceChargePercent,
                out var allowanceChargeAmount,
                out var allowanceReason,
                out var taxRate,
                out var taxCategoryCode,
                out errorMsg)) return false;

            // Nothing is written when the amount is zero. That includes the case where no
            // document-level key is set, because GetAllowanceChargeTotal then leaves amount at 0.
            if (taxRate != null && allowanceChargeAmount != 0)
            {
                // total discount or charge
                log.Debug(
                    $"Total Discount/Charge: {allowanceChargeAmount.ToCIString()} ({allowanceChargePercent.ToCIString()}%) '{allowanceReason}'");
                // add discount tax part;
                decimal taxCalcBase = isDiscount ? -allowanceChargeAmount : allowanceChargeAmount;
                // An allowance is booked with a negative base and a charge with a positive one.
                // For example, an allowance of 15.00 at 19 % subtracts 2.85 from that group's tax.
                vatValues.Add(taxRate.Value, taxCategoryCode.Value, taxType, taxCalcBase);

                if (isDiscount)
                {
                    // Discount ... used to correct the invoice total amount from groos to net
                    allowanceTotalAmount += allowanceChargeAmount;
                }
                else
                {
                    chargeTotalAmount += allowanceChargeAmount;
                }

                // Add discount/charge
                if (isDiscount)
                {
                    // The sum of the line nets is passed as the basis amount for the
                    // document-level allowance or charge. The percent was derived against the same
                    // value.
                    desc.AddTradeAllowance(lineTotalAmount, currencyCode, allowanceChargeAmount,
                        allowanceChargePercent, allowanceReason, taxType, taxCategoryCode.Value, taxRate.Value);
                }
                else
                {
                    desc.AddTradeCharge(lineTotalAmount, currencyCode, allowanceChargeAmount,
                        allowanceChargePercent, allowanceReason, taxType, taxCategoryCode.Value, taxRate.Value);
                }
            }

            return true;
        }

        /// <summary>
        /// Handle field root invoice and legal information
        /// Handle key 1060,1,1000,1005,1013 
        /// </summary>
        /// <param name="desc">ZugFerd descriptor</param>
        /// <param name="errorMsg">Error string</param>
        private bool HandleInvoice(InvoiceDescriptor desc, out string errorMsg)
        {
            errorMsg = null;
            // A missing invoice_type defaults to InvoiceType.Invoice, but a value that is present
            // and not an InvoiceType member throws.
            desc.Type = ParseInvoiceType(ContentExtractor.AllowedKeys.invoice_type) ?? InvoiceType.Invoice;

            // BT-72
            desc.ActualDeliveryDate = ParseDate(ContentExtractor.AllowedKeys.invoice_actual_delivery_date);
            // BR-General-Invoice-Note TEXT + SUBJECT + CONTENT as enums
            var note = _ext.GetKey(ContentExtractor.AllowedKeys.invoice_note);
            // The note is added only when it has visible characters. The delivery date and the
            // billing period dates are optional and become null when missing.
            if (!string.IsNullOrWhiteSpace(note))
            {
                desc.GetNotes().Add(new Note(note));
            }

            //BT-73, BT-74
            desc.BillingPeriodStart = ParseDate(ContentExtractor.AllowedKeys.invoice_period_start);
            desc.BillingPeriodEnd = ParseDate(ContentExtractor.AllowedKeys.invoice_period_end);
            // BT-23: Mandatory: sub-type of invoice flow, specifies which additional standards are applied to that invoice
            desc.BusinessProcess = "urn:fdc:peppol.eu:2017:poacc:billing:01:1.0";
            // Always returns true; a bad date or invoice type only surfaces as an exception.
            return true;
        }

        /// <summary>
        /// Reads the six line-level allowance and charge keys of one position and returns at most
        /// one non-negative amount, with its percent, direction and reason. Zero values count as
        /// absent, and two values in one family, or any two of the six, fail. An amount input
        /// derives the percent from netAmount, and a percent input derives the amount. With no
        /// value set, it succeeds with 0, 0, false and an empty reason.
        /// </summary>
        private bool GetAllowanceChargeForLine(int pos, decimal netAmount, out bool isDiscount, out decimal percent,
            out decimal amount, out string reason, out string errorMsg)
        {
            // Implemented table https://www.e-rechnung-bund.de/wp-content/uploads/2020/11/ZUGFeRD_XRechnung-und-erweiterte-Erfordernisse-final-201020.pdf Page 36
            isDiscount = false;
            percent = 0;
            amount = 0;
            errorMsg = null;
            reason = "";

            decimal unrounded = 0;
            decimal unroundedPercent = 0;

            // Check Rabatt (Item)
            var discountByAmount = ParseDecimal(ContentExtractor.AllowedKeys.item_allowance_amount, pos);
            var discountByPercent = ParseDecimal(ContentExtractor.AllowedKeys.item_allowance_percent, pos);
            var discountReason =
                _ext.GetKey(ContentExtractor.AllowedKeys.item_allowance_reason, pos);

            // A zero value such as "0,00" is turned into null, so it neither counts toward the
            // one-value rule below nor triggers the reason requirement.
            if (discountByAmount != null && discountByAmount == 0)
            {
                discountByAmount = null;
            }

            if (discountByPercent != null && discountByPercent == 0)
            {
                discountByPercent = null;
            }

            // Check charge values (item) 
            var chargeByAmount = ParseDecimal(ContentExtractor.AllowedKeys.item_charge_amount, pos);
            var chargeByPercent = ParseDecimal(ContentExtractor.AllowedKeys.item_charge_percent, pos);
            var chargeReason =
                _ext.GetKey(ContentExtractor.AllowedKeys.item_charge_reason, pos);

            if (chargeByAmount != null && chargeByAmount == 0)
            {
                chargeByAmount = null;
            }

            if (chargeByPercent != null && chargeByPercent == 0)
            {
                chargeByPercent = null;
            }


            // Check charge values (item) 
            var lineAllowanceChargeByAmount =
                ParseDecimal(ContentExtractor.AllowedKeys.item_allowance_charge_amount, pos);
            var lineAllowanceChargeByPercent =
                ParseDecimal(ContentExtractor.AllowedKeys.item_allowance_charge_percent, pos);
            var lineAllowanceChargeReason =
                _ext.GetKey(ContentExtractor.AllowedKeys.item_allowance_charge_reason, pos);

            if (lineAllowanceChargeByAmount != null && lineAllowanceChargeByAmount == 0)
            {
                lineAllowanceChargeByAmount = null;
            }

            if (lineAllowanceChargeByPercent != null && lineAllowanceChargeByPercent == 0)
            {
                lineAllowanceChargeByPercent = null;
            }

            // These pair checks run before the general count so that the message names the exact
            // conflicting pair. The count below then rejects mixes across families, such as an
            // allowance amount together with a charge percent.
            if (discountByAmount != null && discountByPercent != null)
            {
                errorMsg =
                    $"Composer: 'item_allowance_amount' and 'item_allowance_percent' are both set for item:{pos}";
                return false;
            }

            if (chargeByAmount != null && chargeByPercent != null)
            {
                errorMsg = $"Composer: 'item_charge_amount' and 'item_charge_percent' are both set for item:{pos}";
                return false;
            }

            if (lineAllowanceChargeByAmount != null && lineAllowanceChargeByPercent != null)
            {
                errorMsg =
                    $"Composer: 'item_allowance_charge_amount' and 'item_allowance_charge_percent' are both set for item:{pos}";
                return false;
            }

            if (((discountByAmount != null) ? 1 : 0) + ((discountByPercent != null) ? 1 : 0) + ((chargeByAmount != null) ? 1 : 0) + ((chargeByPercent != null) ? 1 : 0) + ((lineAllowanceChargeByAmount != null) ? 1 : 0) +
                ((lineAllowanceChargeByPercent != null) ? 1 : 0) >
                1)
            {
                errorMsg =
                    $"Composer: Only 'item_allowance_amount/percent', 'item_charge_amount/percent' or 'item_allowance_charge_amount/percent' are allowed for item:{pos}";
                return false;
            }

            // Only handle amount or percent (only first found is taken)
            if (((discountByAmount != null) ? 1 : 0) + ((discountByPercent != null) ? 1 : 0) + ((chargeByAmount != null) ? 1 : 0) + ((chargeByPercent != null) ? 1 : 0) + ((lineAllowanceChargeByAmount != null) ? 1 : 0) +
                ((lineAllowanceChargeByPercent != null) ? 1 : 0) >
                0)
            {
                // Discount
                if (discountByAmount != null || discountByPercent != null)
                {
                    // The discount keys are tested first, then the charge keys, then the combined
                    // keys. After the count check only one branch can apply.
                    isDiscount = true;
                    if (discountByAmount != null)
                    {
                        // Negative values are rejected for the plain allowance and charge keys,
                        // because their direction is fixed by the key. Only the combined keys use
                        // the sign.
                        if (discountByAmount < 0)
                        {
                            errorMsg =
                                $"Composer: 'item_allowance_amount' must be positive for item:{pos}";
                            return false;
                        }

                        unrounded = (discountByAmount.Value);
                        amount = decimal.Round(unrounded, 2, MidpointRounding.AwayFromZero);
                        // The percent derives from the rounded amount. Net 80.00 with an allowance
                        // of 10 gives 10 / 80.00 × 100 = 12.5, stored as 12.50.
                        unroundedPercent = Math.Abs(amount) / netAmount * 100;
                        percent = decimal.Round(unroundedPercent, 2, MidpointRounding.AwayFromZero);
                    }
                    else
                    {
                        if (discountByPercent < 0)
                        {
                            errorMsg =
                                $"Composer: 'item_allowance_percent' must be positive for item:{pos}";
                            return false;
                        }

                        unroundedPercent = discountByPercent.Value;
                        percent = decimal.Round(discountByPercent.Value, 2, MidpointRounding.AwayFromZero);
                        // With percent input, net 123.45 at 7.5 % gives 9.25875, rounded to 9.26,
                        // while the percent itself becomes 7.50.
                        unrounded = netAmount * discountByPercent.Value / 100;
                        amount = decimal.Round(unrounded, 2, MidpointRounding.AwayFromZero);
                    }

                    reason = discountReason;
                }
                // Charge
                else if (chargeByAmount != null || chargeByPercent != null)
                {
                    isDiscount = false;
                    if (chargeByAmount != null)
                    {
                        if (chargeByAmount < 0)
                        {
                            errorMsg =
                                $"Composer: 'item_charge_amount' must be positive for item:{pos}";
                            return false;
                        }

                        unrounded = (chargeByAmount.Value);
                        amount = decimal.Round(unrounded, 2, MidpointRounding.AwayFromZero);
                        // Same derivation as for allowances: a charge of 5 on net 200.00 gives a
                        // percent of 2.50.
                        unroundedPercent = Math.Abs(amount) / netAmount * 100;
                        percent = decimal.Round(unroundedPercent, 2, MidpointRounding.AwayFromZero);
                    }
                    else
                    {
                        if (chargeByPercent < 0)
                        {
                            errorMsg =
                                $"Composer: 'item_charge_percent' must be positive for item:{pos}";
                            return false;
                        }

                        unroundedPercent = chargeByPercent.Value;
                        percent = decimal.Round(chargeByPercent.Value, 2, MidpointRounding.AwayFromZero);
                        unrounded = netAmount * chargeByPercent.Value / 100;
                        amount = decimal.Round(unrounded, 2, MidpointRounding.AwayFromZero);
                    }

                    reason = chargeReason;
                }
                // Charge or discount
                else if (lineAllowanceChargeByAmount != null || lineAllowanceChargeByPercent != null)
                {
                    if (lineAllowanceChargeByAmount != null)
                    {
                        // The combined key encodes direction by sign: -5 means an allowance of
                        // 5.00 and +5 a charge of 5.00. The percent uses Math.Abs of the amount,
                        // so it is positive either way.
                        isDiscount = lineAllowanceChargeByAmount < 0;
                        unrounded = (lineAllowanceChargeByAmount.Value);
                        amount = decimal.Round(unrounded, 2, MidpointRounding.AwayFromZero);
                        unroundedPercent = Math.Abs(amount) / netAmount * 100;
                        percent = decimal.Round(unroundedPercent, 2, MidpointRounding.AwayFromZero);
                    }
                    else
                    {
                        // Percent form of the combined key: -10 on net 50.00 is an allowance with
                        // amount -5.00 at this point, made positive at the end.
                        isDiscount = lineAllowanceChargeByPercent < 0;
                        unroundedPercent = lineAllowanceChargeByPercent.Value;
                        percent = decimal.Round(lineAllowanceChargeByPercent.Value, 2, MidpointRounding.AwayFromZero);
                        unrounded = netAmount * lineAllowanceChargeByPercent.Value / 100;
                        amount = decimal.Round(unrounded, 2, MidpointRounding.AwayFromZero);
                    }

                    reason = lineAllowanceChargeReason;
                }

                // Reason for discount / Charge is needed
                if (!string.IsNullOrEmpty(discountReason))
                {
                    // The reason is chosen by key family in a fixed order (allowance, then charge,
                    // then combined), regardless of which value was set. A charge amount with only
                    // item_allowance_reason filled therefore uses that text. When all three
                    // reasons are empty, the line fails.
                    reason = discountReason;
                }
                else if (!string.IsNullOrEmpty(chargeReason))
                {
                    reason = chargeReason;
                }
                else if (!string.IsNullOrEmpty(lineAllowanceChargeReason))
                {
                    reason = lineAllowanceChargeReason;
                }
                else
                {
                    errorMsg = $"Composer: No reason for discount/charge for item:{pos}";
                    return false;
                }

                // Logs rounded and unrounded values side by side, so rounding differences against
                // supplied amounts can be traced.
                log.Debug(
                    $"Line {pos}: Discount/Charge: {amount.ToCIString()} ({percent.ToCIString()}%) '{reason}' (Unrounded:{unrounded.ToCIString()}, {unroundedPercent.ToCIString()}%)");

                // Make the percent and the amount non-negative.
                amount = Math.Abs(amount);
                // From here on, only isDiscount carries the direction; callers add or subtract the
                // amount themselves.
                percent = Math.Abs(percent);
            }

            return true;
        }

        /// <summary>
        /// Document-level counterpart of GetAllowanceChargeForLine. It reads its keys at position 0
        /// and also selects a tax rate and category. Unlike the line version, a zero value is not
        /// treated as absent: it still counts toward the one-value rule and still needs a reason,
        /// although the caller then writes nothing for a zero amount.
        /// </summary>
        private bool GetAllowanceChargeTotal(decimal netAmount,
            decimal? defaultTaxRate, TaxCategoryCodes? defaultTaxCategoryCode,
            out bool isDiscount, out decimal percent,
            out decimal amount, out string reason, out decimal? taxRate, out TaxCategoryCodes? taxCategoryCode,
            out string errorMsg)
        {
            // Implemented table https://www.e-rechnung-bund.de/wp-content/uploads/2020/11/ZUGFeRD_XRechnung-und-erweiterte-Erfordernisse-final-201020.pdf Page 35
            isDiscount = false;
            percent = 0;
            amount = 0;
            errorMsg = null;
            reason = "";
            // Either null or defined

            taxRate = 0;
            // These starting values stand when no key is set: rate 0, category S and amount 0,
            // which HandleTotalAllowanceCharge then skips.
            taxCategoryCode = TaxCategoryCodes.S;

            // Check Rabatt (total)
            var discountByAmount = ParseDecimal(ContentExtractor.AllowedKeys.allowance_amount, 0);
            var discountByPercent = ParseDecimal(ContentExtractor.AllowedKeys.allowance_percent, 0);

            var discountReason = _ext.GetKey(ContentExtractor.AllowedKeys.allowance_reason, 0);
            // The category and rate of every family are parsed up front, so an unparsable category
            // throws even for a family that carries no amount.
            var discountTaxCategoryCode =
                ParseTaxCategoryCodes(ContentExtractor.AllowedKeys.allowance_tax_category_code, 0);
            var discountTaxRate = ParseDecimal(ContentExtractor.AllowedKeys.allowance_tax_rate, 0);

            // Check charge values (item) 
            var chargeByAmount = ParseDecimal(ContentExtractor.AllowedKeys.charge_amount, 0);
            var chargeByPercent = ParseDecimal(ContentExtractor.AllowedKeys.charge_percent, 0);
            var chargeReason = _ext.GetKey(ContentExtractor.AllowedKeys.charge_reason, 0);
            var chargeTaxCategoryCode =
                ParseTaxCategoryCodes(ContentExtractor.AllowedKeys.charge_tax_category_code, 0);
            var chargeTaxRate = ParseDecimal(ContentExtractor.AllowedKeys.charge_tax_rate, 0);


            // Check charge values (item) 
            var allowanceChargeByAmount = ParseDecimal(ContentExtractor.AllowedKeys.allowance_charge_amount, 0);
            var allowanceChargeByPercent = ParseDecimal(ContentExtractor.AllowedKeys.allowance_charge_percent, 0);
            var allowanceChargeReason = _ext.GetKey(ContentExtractor.AllowedKeys.allowance_charge_reason, 0);
            var allowanceChargeTaxCategoryCode =
                ParseTaxCategoryCodes(ContentExtractor.AllowedKeys.allowance_charge_tax_category_code, 0);
            var allowanceChargeTaxRate = ParseDecimal(ContentExtractor.AllowedKeys.allowance_charge_tax_rate, 0);

            // As for lines, each family may hold either an amount or a percent, not both.
            if (discountByAmount != null && discountByPercent != null)
            {
                errorMsg = "Composer: 'allowance_amount' and 'allowance_percent' are both set for total discount/charge";
                return false;
            }

            if (chargeByAmount != null && chargeByPercent != null)
            {
                errorMsg = "Composer: 'charge_amount' and 'charge_percent' are both set for total discount/charge";
                return false;
            }

            if (allowanceChargeByAmount != null && allowanceChargeByPercent != null)
            {
                errorMsg =
                    "Composer: 'allowance_charge_amount' and 'allowance_charge_percent' are both set for total discount/charge";
                return false;
            }

            // At most one of the six values may be present; for example, allowance_amount together
            // with charge_amount fails here.
            if (((discountByAmount != null) ? 1 : 0) + ((discountByPercent != null) ? 1 : 0) + ((chargeByAmount != null) ? 1 : 0) + ((chargeByPercent != null) ? 1 : 0) + ((allowanceChargeByAmount != null) ? 1 : 0) +
                ((allowanceChargeByPercent != null) ? 1 : 0) >
                1)
            {
                errorMsg =
                    "Composer: Only 'allowance_amount/percent', 'charge_amount/percent' or 'allowance_charge_amount/percent' are allowed for total discount/charge";
                return false;
            }

            // Only handle amount or percent (only first found is taken)
            if (((discountByAmount != null) ? 1 : 0) + ((discountByPercent != null) ? 1 : 0) + ((chargeByAmount != null) ? 1 : 0) + ((chargeByPercent != null) ? 1 : 0) + ((allowanceChargeByAmount != null) ? 1 : 0) +
                ((allowanceChargeByPercent != null) ? 1 : 0) >
                0)
            {
                // Discount
                if (discountByAmount != null || discountByPercent != null)
                {
                    isDiscount = true;
                    if (discountByAmount != null)
                    {
                        if (discountByAmount < 0)
                        {
                            errorMsg =
                                $"Composer: 'allowance_amount' (={discountByAmount.Value}) must be positive for total discount/charge";
                            return false;
                        }

                        amount = decimal.Round(discountByAmount.Value, 2, MidpointRounding.AwayFromZero);
                        // Line total 200.00 with an allowance of 15 gives 15 / 200.00 × 100 = 7.5,
                        // stored as 7.50. A percent input of 5 on 200.00 gives an amount of 10.00.
                        percent = decimal.Round(Math.Abs(amount) / netAmount * 100, 2, MidpointRounding.AwayFromZero);
                    }
                    else
                    {
                        if (discountByPercent < 0)
                        {
                            errorMsg =
                                $"Composer: 'allowance_percent' (={discountByPercent.Value}) must be positive for total discount/charge";
                            return false;
                        }

                        percent = decimal.Round(discountByPercent.Value, 2, MidpointRounding.AwayFromZero);
                        amount = decimal.Round(
                            netAmount * discountByPercent.Value / 100, 2, MidpointRounding.AwayFromZero);
                    }

                    // The rate and category of the same family replace the starting 0 and S. They
                    // become null when those keys are missing, which the default handling below
                    // resolves.
                    taxRate = discountTaxRate;
                    taxCategoryCode = discountTaxCategoryCode;
                    reason = discountReason;
                }
                // Charge
                else if (chargeByAmount != null || chargeByPercent != null)
                {
                    isDiscount = false;
                    if (chargeByAmount != null)
                    {
                        if (chargeByAmount < 0)
                        {
                            errorMsg =
                                $"Composer: 'charge_amount' (={chargeByAmount.Value}) must be positive for total discount/charge";
                            return false;
                        }

                        amount = decimal.Round(chargeByAmount.Value, 2, MidpointRounding.AwayFromZero);
                        percent = decimal.Round(Math.Abs(amount) / netAmount * 100, 2, MidpointRounding.AwayFromZero);
                    }
                    else
                    {
                        if (chargeByPercent < 0)
                        {
                            errorMsg =
                                $"Composer: 'item_charge_percent' (={chargeByPercent.Value}) must be positive for item:discount/charge";
                            return false;
                        }

                        percent = decimal.Round(chargeByPercent.Value, 2, MidpointRounding.AwayFromZero);
                        amount = decimal.Round(
                            netAmount * chargeByPercent.Value / 100, 2, MidpointRounding.AwayFromZero);
                    }

                    // A charge takes its rate and category from the charge keys only, never from
                    // the allowance keys.
                    taxRate = chargeTaxRate;
                    taxCategoryCode = chargeTaxCategoryCode;
                    reason = chargeReason;
                }
                // Charge or discount
                else if (allowanceChargeByAmount != null || allowanceChargeByPercent != null)
                {
                    if (allowanceChargeByAmount != null)
                    {
                        // The combined key again encodes direction by sign, and the amount is made
                        // non-negative at the end.
                        isDiscount = allowanceChargeByAmount < 0;
                        amount = decimal.Round(allowanceChargeByAmount.Value, 2, MidpointRounding.AwayFromZero);
                        percent = decimal.Round(Math.Abs(amount) / netAmount * 100, 2, MidpointRounding.AwayFromZero);
                    }
                    else
                    {
                        isDiscount = allowanceChargeByPercent < 0;
                        percent = decimal.Round(allowanceChargeByPercent.Value, 2, MidpointRounding.AwayFromZero);
                        amount = decimal.Round(
                            netAmount * allowanceChargeByPercent.Value / 100, 2, MidpointRounding.AwayFromZero);
                    }

                    taxRate = allowanceChargeTaxRate;
                    taxCategoryCode = allowanceChargeTaxCategoryCode;
                    reason = allowanceChargeReason;
                }

                // Tax rate and tax category code are optional in body => use item 0 as default
                if ((taxRate == null) && (defaultTaxRate == null))
                {
                    // Fails only when both the family rate and the default rate from position 0
                    // are missing. The category check below follows the same rule with the
                    // category default supplied by the caller.
                    errorMsg =
                        $"Composer: No tax rate for total allowance/charge defined and no default rate (item 0)";
                    return false;
                }

                if ((taxCategoryCode == null) && (defaultTaxCategoryCode == null))
                {
                    errorMsg =
                        $"Composer: No tax category code for total allowance/charge defined and no default category code (item 0)";
                    return false;
                }

                // Use defaults if needed
                if (taxRate == null)
                {
                    // Defaults fill only what the chosen family left null; a rate given for the
                    // family always wins.
                    taxRate = defaultTaxRate.Value;
                }

                if (taxCategoryCode == null)
                {
                    taxCategoryCode = defaultTaxCategoryCode.Value;
                }

                // Reason for discount / Charge is needed (one of them)
                if (!string.IsNullOrEmpty(discountReason))
                {
                    // The reason follows the same family order as for lines (allowance, then
                    // charge, then combined), independent of which value was set. A reason is
                    // mandatory whenever any value is present.
                    reason = discountReason;
                }
                else if (!string.IsNullOrEmpty(chargeReason))
                {
                    reason = chargeReason;
                }
                else if (!string.IsNullOrEmpty(allowanceChargeReason))
                {
                    reason = allowanceChargeReason;
                }
                else
                {
                    errorMsg = "Composer: No reason for discount/charge for total";
                    return false;
                }

                // BG-21, BT-99: "When the value is Base amount multiplied by a percentage, the Discount base amount field shall contain that base amount."
                // => netAmount

                // Make the percent and the amount non-negative.
                amount = Math.Abs(amount);
                // Amount and percent leave this method non-negative, and the caller derives the
                // sign from isDiscount.
                percent = Math.Abs(percent);
            }

            return true;
        }

        /// <summary>
        /// Create invoice
        /// </summary>
        /// <param name="desc">Invoice descriptor</param>
        /// <param name="errorMsg">Error message on error</param>
        /// <returns>True on success</returns>
        public bool CreateInvoice(out InvoiceDescriptor desc, out string errorMsg)
        {
            // The outputs are reset so that a failure before the descriptor exists leaves desc
            // null. A failure after that returns a partially filled desc together with errorMsg.
            errorMsg = null;
            desc = null;
            // optional check for sum on item line level with item global sum
            var sumTolerance = Settings.Default.SumCheckTolerance;

            // The try turns every exception from the parse helpers and from GetRequiredValue, such
            // as a missing required key, into errorMsg and a false return. Callers therefore only
            // need to check the result.
            try
            {
                // Check for valid number format character.
                if (!DetectNumberFormat(out errorMsg))
                    return false;

                // DetectNumberFormat must run before anything calls ParseDecimal, since every
                // amount is parsed with the format it sets. lineTotal collects the line nets after
                // allowances and charges.
                var lineTotal = 0m;
                // from chages
                var chargeTotal = 0m;
                // from discounts
                var discountTotal = 0m;

                // One table collects tax for all lines and for the document-level allowance or
                // charge, grouped by rate, category and type.
                var vatValues = new VatSums();

                // CII does not utilize specific tax types
                var taxtype = TaxTypes.VAT;
                // The currency is mandatory at position 0 and is used for the descriptor and for
                // every allowance or charge element.
                var currencyCode = ParseCurrency(ContentExtractor.AllowedKeys.invoice_currency, 0);
                log.Debug($"Creator: Currency code:{currencyCode}");
                // invoice_nr and invoice_date are required and throw when missing. The buyer
                // reference passed here may be null.
                desc = InvoiceDescriptor.CreateInvoice(
                    // BT-1
                    GetRequiredValue(ContentExtractor.AllowedKeys.invoice_nr),
                    // BT-2
                    ParseDate(ContentExtractor.AllowedKeys.invoice_date, 0, true).Value,
                    // BT-5
                    currencyCode,
                    // BT-10,
                    _ext.GetKey(ContentExtractor.AllowedKeys.invoice_buyer_reference));

                // Each step stops the whole build on false, and that step's errorMsg is returned
                // unchanged.
                if (!HandleInvoice(desc, out errorMsg)) return false;

                if (!HandleDelivery(desc, out errorMsg)) return false;

                if (!HandleReferences(desc, out errorMsg)) return false;


                if (!HandleBuyer(desc, out errorMsg)) return false;

                if (!HandleSeller(desc, out errorMsg)) return false;
                if (!HandlePayments(desc, out errorMsg)) return false;

                // Item lines
                for (int pos = 1; pos <= _ext.NumberOfItems; pos++)
                {
                    // Positions run from 1 to NumberOfItems inclusive, because position 0 is
                    // reserved for document-level keys and defaults. The first failing line stops
                    // the loop.
                    if (!HandleInvoiceLine(desc, pos, taxtype, currencyCode, vatValues,
                        out var calculatedNetAmount, out errorMsg)) return false;

                    // Adds up the rounded line nets after allowances and charges; for example,
                    // 100.00 and 50.00 give 150.00. This sum is also the basis for the
                    // document-level allowance or charge.
                    lineTotal += calculatedNetAmount;
                }

                // discountTotal and chargeTotal are overwritten here, and at most one of them
                // becomes non-zero.
                if (!HandleTotalAllowanceCharge(desc, taxtype, currencyCode, vatValues, lineTotal, out discountTotal,
                    out chargeTotal, out errorMsg)) return false;

                decimal taxTotal = 0;
                // One breakdown entry is added per VAT group. taxTotal is the sum of the group tax
                // sums, each of which is already a sum of per-entry rounded amounts.
                foreach (var vatValue in vatValues)
                {
                    // VAT exemption reason (text and code)
                    var exemptionReason = _ext.GetKey(ContentExtractor.AllowedKeys.tax_vat_exemption_reason_text, 0);
                    TaxExemptionReasonCodes? exemptionReasonCode = null;
                    // The exemption text and code come from position 0 and apply to every group
                    // alike. They are declared inside the loop, so a default filled in for one
                    // group never carries over to the next.
                    if (_ext.GetKey(ContentExtractor.AllowedKeys.tax_vat_exemption_reason_code, 0) != null)
                    {
                        exemptionReasonCode =
                            ParseTaxExemptionReasonCodes(ContentExtractor.AllowedKeys.tax_vat_exemption_reason_code, 0);
                    }

                    // Defaults for exempt categories
                    if (vatValue.taxCategoryCode == TaxCategoryCodes.G)
                    {
                        // For categories G, AE and K, a missing text and a missing code are filled
                        // independently with the standard wording and VATEX code. Other categories
                        // keep what was read, which may be null.
                        if (exemptionReason == null)
                        {
                            exemptionReason = "Export outside the EU";
                        }

                        if (exemptionReasonCode == null)
                        {
                            exemptionReasonCode = TaxExemptionReasonCodes.VATEX_EU_G;
                        }
                    }
                    else if (vatValue.taxCategoryCode == TaxCategoryCodes.AE)
                    {
                        if (exemptionReason == null)
                        {
                            exemptionReason = "Reverse charge";
                        }

                        if (exemptionReasonCode == null)
                        {
                            exemptionReasonCode = TaxExemptionReasonCodes.VATEX_EU_AE;
                        }
                    }
                    else if (vatValue.taxCategoryCode == TaxCategoryCodes.K)
                    {
                        if (exemptionReason == null)
                        {
                            exemptionReason = "Intra-Community supply";
                        }

                        if (exemptionReasonCode == null)
                        {
                            exemptionReasonCode = TaxExemptionReasonCodes.VATEX_EU_IC;
                        }
                    }

                    // Add not optional trade tax (For discount/charge + lines)
                    // BG-23 VAT breakdown
                    desc.AddApplicableTradeTax(vatValue.netAmount, vatValue.taxRate, vatValue.taxSum, vatValue.type,
                        vatValue.taxCategoryCode, null, exemptionReasonCode, exemptionReason);

                    taxTotal += vatValue.taxSum;
                }

                // Total amounts
                // Skipped: Surcharges: BT-108.2/3, -109
                // Discounts: BT-107

                // BT-109 ChargeTotalAmount: Invoice Total charge amount (All charges in invoice)
                // BT-107 -> desc.AddTradeAllowance
                // BT-108 -> desc.AddTradeCharge
                // Contains Charges on Document level (total amount)

                // BT-106: LineTotalAmount: Calculated as: Sum of net amount of items 
                // BT-107: AllowanceTotalAmount: .DiscountTotalAmount: Invoice Total discount amount (Total amount of discounts in invoice)	

                // BT-109: ChargeTotalAmount: Invoice total charges (on doc level).
                // Not shown/checked in ZUGFeRD PDF-Viewer.

                // BT-112: GrandTotalAmount: (Sum) Invoice total amount with VAT. Calculation
                var taxBasisTotal = lineTotal + chargeTotal - discountTotal;
                // Worked example: lines of 100.00 + 50.00 = 150.00 with a 15.00 allowance and no
                // charge give a tax base of 135.00.
                log.Debug(
                    $"Composer: Tax base: lineTotal + chargeTotal - discountTotal {lineTotal.ToCIString()} + {chargeTotal.ToCIString()} - {discountTotal.ToCIString()} = {taxBasisTotal.ToCIString()} ");

                // Calc Grandtotal
                var grandTotalGross = taxBasisTotal + taxTotal;
                // Continuing the example, 19 % on the lines gives 19.00 + 9.50, and the allowance
                // books -2.85. taxTotal is therefore 25.65 and the grand total 160.65.
                log.Debug(
                    $"Composer: Grand Total: Tax base + tax Total =  {taxBasisTotal.ToCIString()} + {taxTotal.ToCIString()} = {grandTotalGross.ToCIString()}");

                var totalWithoutVatProvided = ParseDecimal(ContentExtractor.AllowedKeys.total_without_vat, 0);
                var totalWithVatProvided = ParseDecimal(ContentExtractor.AllowedKeys.total_with_vat, 0);
                // A missing prepaid amount counts as 0. With 60.65 prepaid, the example above
                // leaves 100.00 to pay.
                var totalAmountAlreadyPaid =
                    ParseDecimal(ContentExtractor.AllowedKeys.total_paid_amount, 0) ??
                    0; // Prepaid by customer => COntents of field "Prepaid to substract
                var totalToPayProvided = ParseDecimal(ContentExtractor.AllowedKeys.total_to_pay, 0);
                var totalToPayCalc = grandTotalGross - totalAmountAlreadyPaid;
                log.Debug(
                    $"Composer: To pay: Grand Total - prepaid =  {grandTotalGross.ToCIString()} - {totalAmountAlreadyPaid.ToCIString()} = {totalToPayCalc.ToCIString()}");

                // Supplied totals may differ from the calculated ones by at most the configured
                // tolerance. The net total (BT-109) is the tax base after total allowances and
                // charges.
                if (totalWithoutVatProvided != null &&
                    Math.Abs(totalWithoutVatProvided.Value - taxBasisTotal) > sumTolerance)
                {
                    errorMsg =
                        $"Composer: Total sum without vat differs from calculated value:BT-{BTNumber.Get(ContentExtractor.AllowedKeys.total_without_vat)}!  {totalWithoutVatProvided.Value} != {taxBasisTotal}";
                    return false;
                }

                // The check uses the absolute difference. With a tolerance of 0.01, a supplied
                // 160.66 passes for a calculated 160.65, while 160.67 fails.
                if (totalWithVatProvided != null &&
                    Math.Abs(totalWithVatProvided.Value - grandTotalGross) > sumTolerance)
                {
                    errorMsg =
                        $"Composer: Total sum with vat differs from calculated value:BT-{BTNumber.Get(ContentExtractor.AllowedKeys.total_with_vat)}!  {totalWithVatProvided.Value} != {grandTotalGross}";
                    return false;
                }

                if (totalToPayProvided != null && Math.Abs(totalToPayProvided.Value - totalToPayCalc) > sumTolerance)
                {
                    errorMsg =
                        $"Composer: Total sum to pay differs from calculated value:BT-{BTNumber.Get(ContentExtractor.AllowedKeys.total_to_pay)}!  {totalToPayProvided.Value} != {totalToPayCalc}";
                    return false;
                }

                // Totals that were not supplied are written back in the detected number format, so
                // the extractor then holds all three totals with the input's separators.
                if (totalWithoutVatProvided == null)
                {
                    _ext.SetKey(ContentExtractor.AllowedKeys.total_without_vat, taxBasisTotal.ToString(_formatInfo));
                }

                if (totalWithVatProvided == null)
                {
                    _ext.SetKey(ContentExtractor.AllowedKeys.total_with_vat, grandTotalGross.ToString(_formatInfo));
                }

                if (totalToPayProvided == null)
                {
                    _ext.SetKey(ContentExtractor.AllowedKeys.total_to_pay, totalToPayCalc.ToString(_formatInfo));
                }

                // Add totals
                desc.SetTotals(lineTotal,
                    chargeTotal,
                    discountTotal,
                    taxBasisTotal,
                    taxTotal,
                    grandTotalGross,
                    totalAmountAlreadyPaid, // Prepaid amount
                    totalToPayCalc,
                    null);

                // The totals set on desc are always the calculated ones, even when supplied values
                // differed within the tolerance.
                return true;
            }
            catch (Exception ex)
            {
                // Only the exception message is kept, and desc may already be partially filled at
                // this point.
                errorMsg = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Returns the value of a key without position, or throws with the key and its BT number
        /// when the value is null or empty. A string of spaces counts as present. The exception
        /// reaches callers of CreateInvoice only as errorMsg.
        /// </summary>
        private string GetRequiredValue(ContentExtractor.AllowedKeys key)
        {
            var value = _ext.GetKey(key);
            if (string.IsNullOrEmpty(value))
            {
                throw new Exception(
                    $"Composer: {key}: BT-{BTNumber.Get(key)} is required");
            }

            return value;
        }

        /// <summary>
        /// Builds the prefix for parser exceptions. Position 0, the document level, leaves out the
        /// invoice line part.
        /// </summary>
        private string GetBaseErrorMsg(ContentExtractor.AllowedKeys key, int pos = 0)
        {
            if (pos == 0)
            {
                return $"Composer: Key:{key} (BT-{BTNumber.Get(key)}): ";
            }

            return $"Composer: Key:{key}, Invoice Line:{pos} (BT-{BTNumber.Get(key)}): ";
        }

        /// <summary>
        /// Generic enum reader. A missing key gives null, or throws when required; a present value
        /// that Enum&lt;T&gt;.TryParseExact rejects always throws, even for optional keys. An empty
        /// string counts as present, so it goes to parsing rather than returning null.
        /// </summary>
        private T? CheckKeyPos<T>(ContentExtractor.AllowedKeys key, int pos = 0, bool required = false)
            where T : struct, IConvertible
        {
            var value = _ext.GetKey(key, pos);
            if (value == null)
            {
                if (!required)
                {
                    return null;
                }

                throw new Exception(GetBaseErrorMsg(key, pos) + "is required");
            }

            if (Enum<T>.TryParseExact(value, true, out T parsedValue))
            {
                return parsedValue;
            }

            throw new Exception(GetBaseErrorMsg(key, pos) + $"cannot parse '{value}'");
        }

        /// <summary>
        /// The same reading with required set, so the result can be returned as a non-nullable T.
        /// </summary>
        private T CheckKeyPosRequired<T>(ContentExtractor.AllowedKeys key, int pos = 0)
            where T : struct, IConvertible
        {
            return CheckKeyPos<T>(key, pos, true) ?? default(T);
        }

        /// <summary>
        /// Resolves a unit in two steps on the lowercased value: first as a QuantityCodes name,
        /// then as a key in the units dictionary, whose value must be a QuantityCodes name. A
        /// missing or blank unit gives QuantityCodes.Unknown. A unit found in neither place, or
        /// mapped to an unknown name, throws.
        /// </summary>
        private QuantityCodes ParseUnit(ContentExtractor.AllowedKeys key, int pos = 0, bool required = false)
        {
            var value = _ext.GetKey(key, pos)?.ToLower();
            if (string.IsNullOrWhiteSpace(value))
            {
                return QuantityCodes.Unknown;
            }

            if (Enum<QuantityCodes>.TryParseExact(value, true, out QuantityCodes unit))
            {
                return unit;
            }

            // Now the dictionary: from units.csv
            if (_unitDefinitions != null && _unitDefinitions.TryGetValue(value, out string enumString))
            {
                if (Enum<QuantityCodes>.TryParseExact(enumString, true, out QuantityCodes unit2))
                {
                    return unit2;
                }

                throw new Exception(GetBaseErrorMsg(key, pos) +
                                    $"! Unit '{key}'in units.csv but enumeration value '{enumString}' unknown");
            }

            throw new Exception(GetBaseErrorMsg(key, pos) + $"! Unknown unit {value}. Add to Units.csv");
        }

        /// <summary>
        /// Optional: a missing key gives null, but an unknown type name throws.
        /// </summary>
        private InvoiceType? ParseInvoiceType(ContentExtractor.AllowedKeys key, int pos = 0, bool required = false)
        {
            return CheckKeyPos<InvoiceType>(key, pos, required);
        }

        /// <summary>
        /// Country and currency are always required; a missing or unknown code throws.
        /// </summary>
        private CountryCodes ParseCountry(ContentExtractor.AllowedKeys key, int pos = 0)
        {
            return CheckKeyPosRequired<CountryCodes>(key, pos);
        }

        private CurrencyCodes ParseCurrency(ContentExtractor.AllowedKeys key, int pos = 0)
        {
            return CheckKeyPosRequired<CurrencyCodes>(key, pos);
        }

        /// <summary>
        /// Optional like the invoice type: a missing key gives null and an unknown code throws.
        /// </summary>
        private TaxCategoryCodes? ParseTaxCategoryCodes(ContentExtractor.AllowedKeys key, int pos = 0,
            bool required = false)
        {
            return CheckKeyPos<TaxCategoryCodes>(key, pos, required);
        }

        private TaxExemptionReasonCodes? ParseTaxExemptionReasonCodes(ContentExtractor.AllowedKeys key, int pos = 0,
            bool required = false)
        {
            return CheckKeyPos<TaxExemptionReasonCodes>(key, pos, required);
        }


        /// <summary>
        /// Required: a missing or unknown payment means code throws.
        /// </summary>
        private PaymentMeansTypeCodes ParsePaymentMeansCode(ContentExtractor.AllowedKeys key, int pos = 0)
        {
            return CheckKeyPosRequired<PaymentMeansTypeCodes>(key, pos);
        }

        /// <summary>
        /// A missing key returns null unless required. The value first goes through
        /// Extensions.NumberOnly, and an empty result is treated like a missing key. Parsing uses
        /// _formatInfo, so with ',' as decimal and '.' as group separator "1.234,50" becomes
        /// 1234.50. Every exception inside the try is rethrown with the key, position and raw
        /// value.
        /// </summary>
        private decimal? ParseDecimal(ContentExtractor.AllowedKeys key, int pos = 0, bool required = false)
        {
            var value = _ext.GetKey(key, pos);
            if (value == null)
            {
                if (!required)
                    return null;

                throw new Exception(GetBaseErrorMsg(key, pos) + "is required");
            }

            try
            {
                var number = Extensions.NumberOnly(value);
                if (string.IsNullOrEmpty(number))
                {
                    if (!required)
                    {
                        return null;
                    }

                    throw new Exception(GetBaseErrorMsg(key, pos) + "is required");
                }

                return decimal.Parse(number, _formatInfo);
            }
            catch (Exception ex)
            {
                throw new Exception(GetBaseErrorMsg(key, pos) + $"cannot parse: '{value}'! " + ex.Message);
            }
        }

        /// <summary>
        /// Parse iso date with either . or - as delimiter to DateTime
        /// </summary>
        /// <param name="key">Key used to find value</param>
        /// <param name="required">Required field?</param>
        /// <returns>Parsed value or null on failure</returns>
        private DateTime? ParseDate(ContentExtractor.AllowedKeys key, int pos = 0, bool required = false)
        {
            // The key is read without the position argument, so pos only shapes the error
            // messages.
            var value = _ext.GetKey(key);
            int[] values;
            if (value == null)
            {
                if (required)
                {
                    throw new Exception(GetBaseErrorMsg(key, pos) + "is required");
                }

                return null;
            }

            // Any of '.', '-' and '/' splits the value, and exactly three integer parts are
            // required. For example, "2020-03" fails, and "3.3.2020 12:00" fails because its last
            // part is not an integer.
            string[] parts = value.Split(new[] {'.', '-', '/'});

            if (parts.Length != 3)
            {
                throw new Exception(GetBaseErrorMsg(key, pos) + $" cannot parse date: '{value}'! " +
                                    "Excpecting 3 digits seperated by '-', '.' or '/'!");
            }

            values = new int[parts.Length];

            for (var i = 0; i < parts.Length; i++)
            {
                if (!int.TryParse(parts[i], out var singleValue))
                {
                    throw new Exception(GetBaseErrorMsg(key, pos) + $" cannot parse date: '{value}! " +
                                        $"Single values not an integer. {value}");
                }

                values[i] = singleValue;
            }


            // The separator decides the field order and is tested in the order '.', '-', '/'.
            // "03.04.2020" and "2020-04-03" are both 3 April, while "04/03/2020" is 3 April as
            // month/day. A year below 100 gets 2000 added, so "03.04.20" gives 2020. An impossible
            // date such as 31.02.2020 makes the DateTime constructor throw
            // ArgumentOutOfRangeException.
            if (value.Contains("."))
            {
                // German format
                if (values[2] < 100)
                {
                    values[2] += 2000;
                }

                return new DateTime(values[2], values[1], values[0]);
            }

            // ISO order: the year comes first, so "20-04-03" gives 2020-04-03.
            if (value.Contains("-"))
            {
                // ISO format
                if (values[0] < 100)
                {
                    values[0] += 2000;
                }

                return new DateTime(values[0], values[1], values[2]);
            }

            // US order: month, day, then year.
            if (value.Contains("/"))
            {
                if (values[2] < 100)
                {
                    values[2] += 2000;
                }

                // US format
                return new DateTime(values[2], values[0], values[1]);
            }

            throw new Exception(
                $"Composer: Cannot parse date for key: {key}! {value}! Excpecting dd.mm.yyyy yyyy-mm-dd or mm/dd/yyyy");
        }


        /// <summary>
        /// Try to detect the number format to use.
        /// </summary>
        /// <param name="errorMessage">Error message on failure</param>
        /// <returns>True on success.</returns>
        private bool DetectNumberFormat(out string errorMessage)
        {
            errorMessage = null;
            try
            {
                // Detect number format used by input
                var format = _ext.GetKey(ContentExtractor.AllowedKeys.number_format);
                // An explicit culture name wins; for example, "de-DE" gives ',' as decimal
                // separator. An unknown name throws CultureNotFoundException, which the catch
                // below turns into an error message.
                if (!string.IsNullOrEmpty(format))
                {
                    var localeInfo = new CultureInfo(format);
                    _formatInfo = localeInfo.NumberFormat;
                    log.Debug(
                        $"Composer: Automatic decimal format detection from key:{ContentExtractor.AllowedKeys.number_format}: Using number format: {format}");
                    return true;
                }

                // Without an explicit culture, the format is inferred from position 1, so at least
                // one item is needed.
                if (_ext.NumberOfItems == 0)
                {
                    errorMessage =
                        "Composer: Error: Automatic decimal format detection: Cannot detect number format. No invoice position defined";
                    return false;
                }


                // Try from first item
                var decimalStr = Extensions.NumberOnly(_ext.GetKey(ContentExtractor.AllowedKeys.item_netto_price, 1));
                // The netto price must end in a separator followed by exactly two digits. In
                // "12,50" the third-last character ',' becomes the decimal separator and '.' the
                // group separator, and "12.50" gives the reverse. "12.5" and "1.234" fail because
                // their third-last character is a digit.
                if (string.IsNullOrEmpty(decimalStr))
                {
                    errorMessage =
                        "Composer: Error: Automatic decimal format detection: Cannot detect number format. Netto price is mandatory";
                    return false;
                }

                if (decimalStr.Length < 3)
                {
                    errorMessage =
                        "Composer: Error: Automatic decimal format detection: Excpecting a decimal character and two digits for netto price: "
                        + decimalStr;
                    return false;
                }

                // get third last;
                var decimalCharacterStr = decimalStr.Substring(decimalStr.Length - 3, 1);
                if (Char.IsDigit(decimalCharacterStr[0]))
                {
                    errorMessage =
                        "Composer: Error: Automatic decimal format detection: Excpecting a decimal character and two digits for netto price: "
                        + decimalStr;
                    return false;
                }

                // Any other non-digit, such as an apostrophe, is accepted as decimal separator
                // with an empty group separator. The detected format then applies to every amount
                // of the invoice, not only to prices.
                var thousandSeperator = decimalCharacterStr == ","
                    ? "."
                    : decimalCharacterStr == "."
                        ? ","
                        : "";
                _formatInfo = new NumberFormatInfo()
                {
                    NumberDecimalSeparator = decimalCharacterStr, NumberGroupSeparator = thousandSeperator
                };
                log.Debug(
                    $"Composer: Automatic decimal format detection from first item pos. Decimal seperator:'{decimalCharacterStr}'; Thousand seperator:{thousandSeperator}");

                return true;
            }
            catch (Exception ex)
            {
                errorMessage = "Composer: Error: Automatic decimal format detection: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Not used at the moment
        /// </summary>
        private TaxTypes? ParseTaxTypes(ContentExtractor.AllowedKeys key, int pos = 0, bool required = false)
        {
            return CheckKeyPos<TaxTypes>(key, pos, required);
        }

        private AllowanceReasonCodes? ParseAllowanceReasonCodes(ContentExtractor.AllowedKeys key, int pos = 0,
            bool required = false)
        {
            // Optional like the other enum readers: a missing key gives null and an unknown code
            // throws.
            return CheckKeyPos<AllowanceReasonCodes>(key, pos, required);
        }


        /// <summary>
        /// Utility class for vat sums by rate
        /// </summary>
        private class VatSums : IEnumerable<(decimal taxRate, TaxCategoryCodes taxCategoryCode, TaxTypes type,
            decimal netAmount, decimal taxSum)>
        {
            /// <summary>
            /// Maps each (rate, category, tax type) triple to its accumulated net and tax. Rates 19
            /// and 19.00 are equal decimals and therefore share one key.
            /// </summary>
            private Dictionary<(decimal taxRate, TaxCategoryCodes code, TaxTypes type), (decimal amount, decimal tax)>
                vatSums = new Dictionary<(decimal taxRate, TaxCategoryCodes code, TaxTypes type), (decimal, decimal)>();

            /// <summary>
            /// Accumulated tax rate (Sum from all items with the specific tax rate)
            /// </summary>
            public decimal TaxTotalSum { get; private set; }

            /// <summary>
            /// IEnumerable implementation for easy access
            /// </summary>
            /// <returns>
            /// taxRate, taxCategoryCode, taxType, netAmount, taxSum
            /// </returns>
            public IEnumerator<(decimal taxRate, TaxCategoryCodes taxCategoryCode, TaxTypes type, decimal netAmount,
                decimal taxSum)> GetEnumerator()
            {
                // Yields the groups in the dictionary's enumeration order without sorting by rate,
                // and CreateInvoice adds the breakdown entries in that order.
                foreach (var v in vatSums)
                {
                    yield return (v.Key.taxRate, v.Key.code, v.Key.type,
                        v.Value.amount, v.Value.tax);
                }
            }

            /// <summary>
            /// Non-generic form required by IEnumerable; it delegates to the typed enumerator.
            /// </summary>
            IEnumerator IEnumerable.GetEnumerator()
            {
                return this.GetEnumerator();
            }

            /// <summary>
            /// Calculate the new tax rate and the new tax sum, if item is added
            /// </summary>
            /// <param name="taxRate">Tax rate e.g. 19</param>
            /// <param name="netAmount">Net amount of item</param>
            /// <returns>New tax value</returns>
            public decimal Add(decimal taxRate, TaxCategoryCodes taxCode, TaxTypes taxType, decimal netAmount)
            {
                // A new key starts with zero net and zero tax before this entry is added.
                if (!vatSums.TryGetValue((taxRate, taxCode, taxType), out var val))
                {
                    val.tax = 0;
                    val.amount = 0;
                    vatSums[(taxRate, taxCode, taxType)] = val;
                }

                var taxValueUnrounded = netAmount * taxRate / 100;
                // Tax is rounded per added entry, and the rounded values are summed rather than
                // rounded once per group. Two entries of 0.10 at 7 % give 0.007 each, rounded to
                // 0.01, for 0.02 in total, where 0.20 × 7 % would round to 0.01. Negative nets
                // also round away from zero: -0.05 at 10 % gives -0.005, which becomes -0.01.
                var taxValueThisItem = decimal.Round(taxValueUnrounded, 2, MidpointRounding.AwayFromZero);
                // TaxTotalSum accumulates over all groups together, not per rate.
                TaxTotalSum += taxValueThisItem;

                val.tax += taxValueThisItem;
                val.amount += netAmount;
                vatSums[(taxRate, taxCode, taxType)] = val;

                log.Debug(
                    $"VAT Table(Add): {taxRate.ToCIString()}%: {netAmount.ToCIString()} -> {taxValueThisItem.ToCIString()} (unrounded:{taxValueUnrounded.ToCIString()}; Current sums:Amount:{val.amount.ToCIString()}, Tax:{val.tax.ToCIString()}");
                // Returns only this entry's rounded tax; the group totals are read later through
                // enumeration.
                return taxValueThisItem;
            }
        }
    }
}
