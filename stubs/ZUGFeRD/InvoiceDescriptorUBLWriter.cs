// Part of the replacement of ZUGFeRD-csharp, which no registry here serves: writes the invoice as
// OASIS UBL 2.1 Invoice, each value at its EN 16931 place.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;

namespace s2industries.ZUGFeRD
{
    /// <summary>
    /// Save streams one UBL Invoice through the shared _writer in a fixed element order: header
    /// fields and references, seller and buyer parties, delivery, payment, document-level
    /// allowances and charges, a tax total with one subtotal per Taxes entry, the monetary totals,
    /// and then one InvoiceLine per line item. The private helpers only open and close elements on
    /// _writer, so every Start needs exactly one End, and they work only while Save's using block
    /// is open. The two-argument Element leaves out a null or empty value. The attribute overload
    /// always writes its element, even with an empty value, and leaves out only a null attribute.
    /// Amount tags every amount with the document currency kept in _currency.
    /// </summary>
    internal class InvoiceDescriptorUBLWriter
    {
        private const string Ubl = "urn:oasis:names:specification:ubl:schema:xsd:Invoice-2";
        private const string Cac = "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2";
        private const string Cbc = "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2";
        private XmlWriter _writer;
        private string _currency;

        internal void Save(InvoiceDescriptor desc, Stream stream, string guidelineID)
        {
            _currency = desc.Currency.ToString();
            var settings = new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = true, CloseOutput = false };
            using (_writer = XmlWriter.Create(stream, settings))
            {
                _writer.WriteStartDocument();
                _writer.WriteStartElement("ubl", "Invoice", Ubl);
                _writer.WriteAttributeString("xmlns", "cac", null, Cac);
                _writer.WriteAttributeString("xmlns", "cbc", null, Cbc);
                Element("CustomizationID", guidelineID);
                Element("ProfileID", desc.BusinessProcess);
                Element("ID", desc.InvoiceNo);
                Element("IssueDate", Codes.IsoDate(desc.InvoiceDate));
                var dueDate = desc.PaymentTerms.FirstOrDefault(t => t.DueDate.HasValue)?.DueDate;
                if (dueDate.HasValue) Element("DueDate", Codes.IsoDate(dueDate.Value));
                Element("InvoiceTypeCode", Codes.Code(desc.Type));
                foreach (var note in desc.GetNotes())
                {
                    Element("Note", note.Content);
                }
                Element("DocumentCurrencyCode", _currency);
                Element("BuyerReference", desc.ReferenceOrderNo);
                if (desc.BillingPeriodStart.HasValue || desc.BillingPeriodEnd.HasValue)
                {
                    Start("InvoicePeriod");
                    if (desc.BillingPeriodStart.HasValue) Element("StartDate", Codes.IsoDate(desc.BillingPeriodStart.Value));
                    if (desc.BillingPeriodEnd.HasValue) Element("EndDate", Codes.IsoDate(desc.BillingPeriodEnd.Value));
                    End();
                }
                if (desc.BuyerOrderReferencedDocument != null || desc.SellerOrderReferencedDocument?.ID != null)
                {
                    Start("OrderReference");
                    // BT-13 is mandatory in an order reference; "NA" stands for a missing one.
                    Element("ID", desc.BuyerOrderReferencedDocument ?? "NA");
                    Element("SalesOrderID", desc.SellerOrderReferencedDocument?.ID);
                    End();
                }
                if (desc.ContractReferencedDocument != null)
                {
                    Start("ContractDocumentReference");
                    Element("ID", desc.ContractReferencedDocument);
                    End();
                }
                if (desc.SpecifiedProcuringProjectID != null)
                {
                    Start("ProjectReference");
                    Element("ID", desc.SpecifiedProcuringProjectID);
                    End();
                }

                Start("AccountingSupplierParty");
                WriteParty(desc.Seller, desc.SellerContact, desc.SellerElectronicAddress, desc.GetSellerTaxRegistration(), desc.PaymentMeans?.CreditorIdentifier);
                End();
                Start("AccountingCustomerParty");
                WriteParty(desc.Buyer, desc.BuyerContact, desc.BuyerElectronicAddress, desc.GetBuyerTaxRegistration(), null);
                End();

                if (desc.ShipTo != null || desc.ActualDeliveryDate.HasValue)
                {
                    Start("Delivery");
                    if (desc.ActualDeliveryDate.HasValue) Element("ActualDeliveryDate", Codes.IsoDate(desc.ActualDeliveryDate.Value));
                    if (desc.ShipTo != null)
                    {
                        Start("DeliveryLocation");
                        WriteAddress("Address", desc.ShipTo);
                        End();
                        Start("DeliveryParty");
                        PartyName(desc.ShipTo.Name);
                        End();
                    }
                    End();
                }

                WritePayment(desc);
                foreach (var allowanceCharge in desc.TradeAllowanceCharges)
                {
                    WriteAllowanceCharge(allowanceCharge);
                }

                Start("TaxTotal");
                Amount("TaxAmount", desc.TaxTotalAmount);
                foreach (var tax in desc.Taxes)
                {
                    Start("TaxSubtotal");
                    Amount("TaxableAmount", tax.BasisAmount);
                    Amount("TaxAmount", tax.TaxAmount);
                    WriteTaxCategory("TaxCategory", tax);
                    End();
                }
                End();

                Start("LegalMonetaryTotal");
                Amount("LineExtensionAmount", desc.LineTotalAmount);
                Amount("TaxExclusiveAmount", desc.TaxBasisAmount);
                Amount("TaxInclusiveAmount", desc.GrandTotalAmount);
                Amount("AllowanceTotalAmount", desc.AllowanceTotalAmount);
                Amount("ChargeTotalAmount", desc.ChargeTotalAmount);
                Amount("PrepaidAmount", desc.TotalPrepaidAmount);
                if (desc.RoundingAmount.HasValue) Amount("PayableRoundingAmount", desc.RoundingAmount.Value);
                Amount("PayableAmount", desc.DuePayableAmount);
                End();

                foreach (var item in desc.TradeLineItems)
                {
                    WriteLine(item);
                }
                _writer.WriteEndElement();
                _writer.WriteEndDocument();
            }
        }

        private void WritePayment(InvoiceDescriptor desc)
        {
            if (desc.PaymentMeans != null)
            {
                Start("PaymentMeans");
                Start("PaymentMeansCode", "cbc");
                if (!string.IsNullOrEmpty(desc.PaymentMeans.Information))
                {
                    _writer.WriteAttributeString("name", desc.PaymentMeans.Information);
                }
                _writer.WriteString(Codes.Code(desc.PaymentMeans.TypeCode));
                End();
                foreach (var account in desc.CreditorBankAccounts.Where(a => a.IBAN != null || a.ID != null))
                {
                    Start("PayeeFinancialAccount");
                    Element("ID", account.IBAN ?? account.ID);
                    Element("Name", account.Name);
                    if (account.BIC != null)
                    {
                        Start("FinancialInstitutionBranch");
                        Element("ID", account.BIC);
                        End();
                    }
                    End();
                }
                if (desc.PaymentMeans.MandateIdentifier != null)
                {
                    Start("PaymentMandate");
                    Element("ID", desc.PaymentMeans.MandateIdentifier);
                    End();
                }
                End();
            }
            foreach (var terms in desc.PaymentTerms.Where(t => !string.IsNullOrEmpty(t.Description)))
            {
                Start("PaymentTerms");
                Element("Note", terms.Description);
                End();
            }
        }

        private void WriteLine(TradeLineItem item)
        {
            Start("InvoiceLine");
            Element("ID", item.LineID);
            Element("InvoicedQuantity", Codes.Number(item.BilledQuantity), "unitCode", Codes.Code(item.UnitCode));
            Amount("LineExtensionAmount", item.LineTotalAmount);
            foreach (var allowanceCharge in item.AllowanceCharges)
            {
                WriteAllowanceCharge(allowanceCharge);
            }
            Start("Item");
            Element("Description", item.Description);
            Element("Name", item.Name);
            if (item.SellerAssignedID != null)
            {
                Start("SellersItemIdentification");
                Element("ID", item.SellerAssignedID);
                End();
            }
            WriteTaxCategory("ClassifiedTaxCategory", item.Tax);
            End();
            Start("Price");
            Amount("PriceAmount", item.NetUnitPrice, Codes.Price);
            Start("AllowanceCharge");
            Element("ChargeIndicator", "false");
            Amount("Amount", item.GrossUnitPrice - item.NetUnitPrice, Codes.Price);
            Amount("BaseAmount", item.GrossUnitPrice, Codes.Price);
            End();
            End();
            End();
        }

        private void WriteAllowanceCharge(TradeAllowanceCharge allowanceCharge)
        {
            Start("AllowanceCharge");
            Element("ChargeIndicator", allowanceCharge.ChargeIndicator ? "true" : "false");
            Element("AllowanceChargeReason", allowanceCharge.Reason);
            Element("MultiplierFactorNumeric", Codes.Number(allowanceCharge.ChargePercentage));
            Amount("Amount", allowanceCharge.ActualAmount);
            Amount("BaseAmount", allowanceCharge.BasisAmount);
            if (allowanceCharge.Tax != null)
            {
                WriteTaxCategory("TaxCategory", allowanceCharge.Tax);
            }
            End();
        }

        private void WriteTaxCategory(string name, Tax tax)
        {
            Start(name);
            Element("ID", tax.CategoryCode.ToString());
            Element("Percent", Codes.Number(tax.Percent));
            if (tax.ExemptionReasonCode.HasValue) Element("TaxExemptionReasonCode", Codes.Code(tax.ExemptionReasonCode.Value));
            Element("TaxExemptionReason", tax.ExemptionReason);
            Start("TaxScheme");
            Element("ID", tax.TypeCode.ToString());
            End();
            End();
        }

        private void WriteParty(Party party, Contact contact, ElectronicAddress electronicAddress, List<TaxRegistration> taxRegistrations, string creditorIdentifier)
        {
            Start("Party");
            if (!string.IsNullOrEmpty(electronicAddress?.Address))
            {
                Element("EndpointID", electronicAddress.Address, "schemeID", electronicAddress.ElectronicAddressSchemeID.ToString());
            }
            PartyIdentification(party.ID, null);
            PartyIdentification(party.GlobalID, null);
            PartyIdentification(creditorIdentifier, "SEPA");
            PartyName(party.SpecifiedLegalOrganization?.TradingBusinessName);
            WriteAddress("PostalAddress", party);
            foreach (var registration in taxRegistrations)
            {
                Start("PartyTaxScheme");
                Element("CompanyID", registration.No);
                Start("TaxScheme");
                Element("ID", registration.SchemeID == TaxRegistrationSchemeID.VA ? "VAT" : registration.SchemeID.ToString());
                End();
                End();
            }
            Start("PartyLegalEntity");
            Element("RegistrationName", party.Name);
            Element("CompanyLegalForm", party.Description);
            End();
            if (contact != null)
            {
                Start("Contact");
                Element("Name", contact.Name);
                Element("Telephone", contact.PhoneNo);
                Element("ElectronicMail", contact.EmailAddress);
                End();
            }
            End();
        }

        private void PartyIdentification(string id, string schemeID)
        {
            if (string.IsNullOrEmpty(id))
            {
                return;
            }
            Start("PartyIdentification");
            Element("ID", id, "schemeID", schemeID);
            End();
        }

        private void PartyName(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return;
            }
            Start("PartyName");
            Element("Name", name);
            End();
        }

        private void WriteAddress(string name, Party party)
        {
            Start(name);
            Element("StreetName", party.Street);
            Element("AdditionalStreetName", party.ContactName);
            Element("CityName", party.City);
            Element("PostalZone", party.Postcode);
            Element("CountrySubentity", party.CountrySubdivisionName);
            if (!string.IsNullOrEmpty(party.AddressLine3))
            {
                Start("AddressLine");
                Element("Line", party.AddressLine3);
                End();
            }
            Start("Country");
            Element("IdentificationCode", party.Country.ToString());
            End();
            End();
        }

        private void Amount(string name, decimal value, Func<decimal, string> format = null)
        {
            Element(name, (format ?? Codes.Amount)(value), "currencyID", _currency);
        }

        /// <summary>
        /// Writes a cbc element with text; an empty value is left out.
        /// </summary>
        private void Element(string name, string value)
        {
            if (!string.IsNullOrEmpty(value))
            {
                _writer.WriteElementString("cbc", name, Cbc, value);
            }
        }

        /// <summary>
        /// Writes a cbc element with text and one attribute, which is left out when it has no value.
        /// </summary>
        private void Element(string name, string value, string attribute, string attributeValue)
        {
            Start(name, "cbc");
            if (attributeValue != null) _writer.WriteAttributeString(attribute, attributeValue);
            _writer.WriteString(value);
            End();
        }

        private void Start(string name, string prefix = "cac") => _writer.WriteStartElement(prefix, name, prefix == "cac" ? Cac : Cbc);

        private void End() => _writer.WriteEndElement();
    }
}
