// Part of the replacement of ZUGFeRD-csharp, which no registry here serves: writes the invoice as
// UN/CEFACT Cross Industry Invoice (D16B), each value at its EN 16931 place.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;

namespace s2industries.ZUGFeRD
{
    internal class InvoiceDescriptorCIIWriter
    {
        private const string Rsm = "urn:un:unece:uncefact:data:standard:CrossIndustryInvoice:100";
        private const string Ram = "urn:un:unece:uncefact:data:standard:ReusableAggregateBusinessInformationEntity:100";
        private const string Udt = "urn:un:unece:uncefact:data:standard:UnqualifiedDataType:100";
        private XmlWriter _writer;

        /// <summary>
        /// The profile reaches this stub writer only through the guideline ID, so the same elements
        /// are written whatever the profile is, whereas the library's CII writer leaves out
        /// elements that the chosen profile does not allow.
        /// </summary>
        internal void Save(InvoiceDescriptor desc, Stream stream, string guidelineID)
        {
            var settings = new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = true, CloseOutput = false };
            using (_writer = XmlWriter.Create(stream, settings))
            {
                _writer.WriteStartDocument();
                _writer.WriteStartElement("rsm", "CrossIndustryInvoice", Rsm);
                _writer.WriteAttributeString("xmlns", "ram", null, Ram);
                _writer.WriteAttributeString("xmlns", "udt", null, Udt);

                _writer.WriteStartElement("rsm", "ExchangedDocumentContext", Rsm);
                if (!string.IsNullOrEmpty(desc.BusinessProcess))
                {
                    Start("BusinessProcessSpecifiedDocumentContextParameter");
                    Element("ID", desc.BusinessProcess);
                    End();
                }
                Start("GuidelineSpecifiedDocumentContextParameter");
                Element("ID", guidelineID);
                End();
                End();

                _writer.WriteStartElement("rsm", "ExchangedDocument", Rsm);
                Element("ID", desc.InvoiceNo);
                Element("TypeCode", Codes.Code(desc.Type));
                DateElement("IssueDateTime", desc.InvoiceDate);
                foreach (var note in desc.GetNotes())
                {
                    Start("IncludedNote");
                    Element("Content", note.Content);
                    End();
                }
                End();

                _writer.WriteStartElement("rsm", "SupplyChainTradeTransaction", Rsm);
                foreach (var item in desc.TradeLineItems)
                {
                    WriteLine(item);
                }

                Start("ApplicableHeaderTradeAgreement");
                Element("BuyerReference", desc.ReferenceOrderNo);
                WriteParty("SellerTradeParty", desc.Seller, desc.SellerContact, desc.SellerElectronicAddress, desc.GetSellerTaxRegistration());
                WriteParty("BuyerTradeParty", desc.Buyer, desc.BuyerContact, desc.BuyerElectronicAddress, desc.GetBuyerTaxRegistration());
                DocumentReference("SellerOrderReferencedDocument", desc.SellerOrderReferencedDocument?.ID);
                DocumentReference("BuyerOrderReferencedDocument", desc.BuyerOrderReferencedDocument);
                DocumentReference("ContractReferencedDocument", desc.ContractReferencedDocument);
                if (desc.SpecifiedProcuringProjectID != null)
                {
                    Start("SpecifiedProcuringProject");
                    Element("ID", desc.SpecifiedProcuringProjectID);
                    Element("Name", desc.SpecifiedProcuringProjectName);
                    End();
                }
                End();

                Start("ApplicableHeaderTradeDelivery");
                WriteParty("ShipToTradeParty", desc.ShipTo, null, null, null);
                if (desc.ActualDeliveryDate.HasValue)
                {
                    Start("ActualDeliverySupplyChainEvent");
                    DateElement("OccurrenceDateTime", desc.ActualDeliveryDate.Value);
                    End();
                }
                End();

                WriteSettlement(desc);
                End();
                _writer.WriteEndElement();
                _writer.WriteEndDocument();
            }
        }

        private void WriteLine(TradeLineItem item)
        {
            Start("IncludedSupplyChainTradeLineItem");
            Start("AssociatedDocumentLineDocument");
            Element("LineID", item.LineID);
            End();
            Start("SpecifiedTradeProduct");
            Element("SellerAssignedID", item.SellerAssignedID);
            Element("Name", item.Name);
            Element("Description", item.Description);
            End();
            Start("SpecifiedLineTradeAgreement");
            Start("GrossPriceProductTradePrice");
            Element("ChargeAmount", Codes.Price(item.GrossUnitPrice));
            End();
            Start("NetPriceProductTradePrice");
            Element("ChargeAmount", Codes.Price(item.NetUnitPrice));
            End();
            End();
            Start("SpecifiedLineTradeDelivery");
            Element("BilledQuantity", Codes.Number(item.BilledQuantity), "unitCode", Codes.Code(item.UnitCode));
            End();
            Start("SpecifiedLineTradeSettlement");
            WriteTax("ApplicableTradeTax", item.Tax);
            foreach (var allowanceCharge in item.AllowanceCharges)
            {
                WriteAllowanceCharge(allowanceCharge);
            }
            Start("SpecifiedTradeSettlementLineMonetarySummation");
            Element("LineTotalAmount", Codes.Amount(item.LineTotalAmount));
            End();
            End();
            End();
        }

        private void WriteSettlement(InvoiceDescriptor desc)
        {
            Start("ApplicableHeaderTradeSettlement");
            Element("CreditorReferenceID", desc.PaymentMeans?.CreditorIdentifier);
            Element("InvoiceCurrencyCode", desc.Currency.ToString());
            if (desc.PaymentMeans != null)
            {
                Start("SpecifiedTradeSettlementPaymentMeans");
                Element("TypeCode", Codes.Code(desc.PaymentMeans.TypeCode));
                Element("Information", desc.PaymentMeans.Information);
                foreach (var account in desc.CreditorBankAccounts)
                {
                    if (account.IBAN != null || account.ID != null)
                    {
                        Start("PayeePartyCreditorFinancialAccount");
                        Element("IBANID", account.IBAN);
                        Element("AccountName", account.Name);
                        Element("ProprietaryID", account.ID);
                        End();
                    }
                    if (account.BIC != null)
                    {
                        Start("PayeeSpecifiedCreditorFinancialInstitution");
                        Element("BICID", account.BIC);
                        End();
                    }
                }
                End();
            }
            foreach (var tax in desc.Taxes)
            {
                Start("ApplicableTradeTax");
                Element("CalculatedAmount", Codes.Amount(tax.TaxAmount));
                Element("TypeCode", tax.TypeCode.ToString());
                Element("ExemptionReason", tax.ExemptionReason);
                Element("BasisAmount", Codes.Amount(tax.BasisAmount));
                if (tax.AllowanceChargeBasisAmount.HasValue)
                {
                    Element("AllowanceChargeBasisAmount", Codes.Amount(tax.AllowanceChargeBasisAmount.Value));
                }
                Element("CategoryCode", tax.CategoryCode.ToString());
                if (tax.ExemptionReasonCode.HasValue)
                {
                    Element("ExemptionReasonCode", Codes.Code(tax.ExemptionReasonCode.Value));
                }
                Element("RateApplicablePercent", Codes.Number(tax.Percent));
                End();
            }
            if (desc.BillingPeriodStart.HasValue || desc.BillingPeriodEnd.HasValue)
            {
                Start("BillingSpecifiedPeriod");
                if (desc.BillingPeriodStart.HasValue) DateElement("StartDateTime", desc.BillingPeriodStart.Value);
                if (desc.BillingPeriodEnd.HasValue) DateElement("EndDateTime", desc.BillingPeriodEnd.Value);
                End();
            }
            foreach (var allowanceCharge in desc.TradeAllowanceCharges)
            {
                WriteAllowanceCharge(allowanceCharge);
            }
            foreach (var terms in desc.PaymentTerms)
            {
                Start("SpecifiedTradePaymentTerms");
                Element("Description", terms.Description);
                if (terms.DueDate.HasValue) DateElement("DueDateDateTime", terms.DueDate.Value);
                Element("DirectDebitMandateID", desc.PaymentMeans?.MandateIdentifier);
                End();
            }
            Start("SpecifiedTradeSettlementHeaderMonetarySummation");
            Element("LineTotalAmount", Codes.Amount(desc.LineTotalAmount));
            Element("ChargeTotalAmount", Codes.Amount(desc.ChargeTotalAmount));
            Element("AllowanceTotalAmount", Codes.Amount(desc.AllowanceTotalAmount));
            Element("TaxBasisTotalAmount", Codes.Amount(desc.TaxBasisAmount));
            Element("TaxTotalAmount", Codes.Amount(desc.TaxTotalAmount), "currencyID", desc.Currency.ToString());
            if (desc.RoundingAmount.HasValue)
            {
                Element("RoundingAmount", Codes.Amount(desc.RoundingAmount.Value));
            }
            Element("GrandTotalAmount", Codes.Amount(desc.GrandTotalAmount));
            Element("TotalPrepaidAmount", Codes.Amount(desc.TotalPrepaidAmount));
            Element("DuePayableAmount", Codes.Amount(desc.DuePayableAmount));
            End();
            End();
        }

        private void WriteTax(string name, Tax tax)
        {
            Start(name);
            Element("TypeCode", tax.TypeCode.ToString());
            Element("CategoryCode", tax.CategoryCode.ToString());
            Element("RateApplicablePercent", Codes.Number(tax.Percent));
            End();
        }

        private void WriteAllowanceCharge(TradeAllowanceCharge allowanceCharge)
        {
            Start("SpecifiedTradeAllowanceCharge");
            Start("ChargeIndicator");
            _writer.WriteElementString("udt", "Indicator", Udt, allowanceCharge.ChargeIndicator ? "true" : "false");
            End();
            Element("CalculationPercent", Codes.Number(allowanceCharge.ChargePercentage));
            Element("BasisAmount", Codes.Amount(allowanceCharge.BasisAmount));
            Element("ActualAmount", Codes.Amount(allowanceCharge.ActualAmount));
            Element("Reason", allowanceCharge.Reason);
            if (allowanceCharge.Tax != null)
            {
                WriteTax("CategoryTradeTax", allowanceCharge.Tax);
            }
            End();
        }

        private void WriteParty(string name, Party party, Contact contact, ElectronicAddress electronicAddress, List<TaxRegistration> taxRegistrations)
        {
            if (party == null)
            {
                return;
            }
            Start(name);
            Element("ID", party.ID);
            if (!string.IsNullOrEmpty(party.GlobalID))
            {
                // This stub writes GlobalID without a schemeID attribute because its GlobalID has
                // no scheme, whereas the library writes the party's global ID scheme as schemeID.
                Element("GlobalID", party.GlobalID);
            }
            Element("Name", party.Name);
            Element("Description", party.Description);
            if (!string.IsNullOrEmpty(party.SpecifiedLegalOrganization?.TradingBusinessName))
            {
                Start("SpecifiedLegalOrganization");
                Element("TradingBusinessName", party.SpecifiedLegalOrganization.TradingBusinessName);
                End();
            }
            if (contact != null)
            {
                Start("DefinedTradeContact");
                Element("PersonName", contact.Name);
                Element("DepartmentName", contact.OrgUnit);
                if (!string.IsNullOrEmpty(contact.PhoneNo))
                {
                    Start("TelephoneUniversalCommunication");
                    Element("CompleteNumber", contact.PhoneNo);
                    End();
                }
                if (!string.IsNullOrEmpty(contact.FaxNo))
                {
                    Start("FaxUniversalCommunication");
                    Element("CompleteNumber", contact.FaxNo);
                    End();
                }
                if (!string.IsNullOrEmpty(contact.EmailAddress))
                {
                    Start("EmailURIUniversalCommunication");
                    Element("URIID", contact.EmailAddress);
                    End();
                }
                End();
            }
            Start("PostalTradeAddress");
            Element("PostcodeCode", party.Postcode);
            Element("LineOne", party.Street);
            Element("LineTwo", party.ContactName);
            Element("LineThree", party.AddressLine3);
            Element("CityName", party.City);
            Element("CountryID", party.Country.ToString());
            Element("CountrySubDivisionName", party.CountrySubdivisionName);
            End();
            if (!string.IsNullOrEmpty(electronicAddress?.Address))
            {
                Start("URIUniversalCommunication");
                Element("URIID", electronicAddress.Address, "schemeID", electronicAddress.ElectronicAddressSchemeID.ToString());
                End();
            }
            foreach (var registration in taxRegistrations ?? new List<TaxRegistration>())
            {
                Start("SpecifiedTaxRegistration");
                Element("ID", registration.No, "schemeID", registration.SchemeID.ToString());
                End();
            }
            End();
        }

        private void DocumentReference(string name, string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                return;
            }
            Start(name);
            Element("IssuerAssignedID", id);
            End();
        }

        private void DateElement(string name, DateTime date)
        {
            Start(name);
            _writer.WriteStartElement("udt", "DateTimeString", Udt);
            _writer.WriteAttributeString("format", "102");
            _writer.WriteString(Codes.Date102(date));
            _writer.WriteEndElement();
            End();
        }

        /// <summary>
        /// Writes a ram element with text; an empty value is left out.
        /// </summary>
        private void Element(string name, string value)
        {
            if (!string.IsNullOrEmpty(value))
            {
                _writer.WriteElementString("ram", name, Ram, value);
            }
        }

        /// <summary>
        /// Writes a ram element with text and one attribute.
        /// </summary>
        private void Element(string name, string value, string attribute, string attributeValue)
        {
            Start(name);
            _writer.WriteAttributeString(attribute, attributeValue);
            _writer.WriteString(value);
            End();
        }

        private void Start(string name) => _writer.WriteStartElement("ram", name, Ram);

        private void End() => _writer.WriteEndElement();
    }
}
