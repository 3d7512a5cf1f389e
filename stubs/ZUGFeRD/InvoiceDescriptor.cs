// Replaces the invoice model of ZUGFeRD-csharp, which no registry here serves: the members that
// ZUGFeRDComposer calls, written from its calls. Save hands the invoice to the CII or UBL writer.
using System;
using System.Collections.Generic;
using System.IO;

namespace s2industries.ZUGFeRD
{
    /// <summary>
    /// A party of the invoice: seller, buyer or ship-to.
    /// </summary>
    public class Party
    {
        public string ID { get; set; }
        /// <summary>
        /// GlobalID is a plain string in this stub and holds no scheme, unlike the library, where a
        /// party's global ID is an object that carries both the ID and its scheme identifier.
        /// </summary>
        public string GlobalID { get; set; }
        public string Name { get; set; }
        /// <summary>Address line 1.</summary>
        public string Street { get; set; }
        /// <summary>Address line 2.</summary>
        public string ContactName { get; set; }
        /// <summary>Address line 3.</summary>
        public string AddressLine3 { get; set; }
        public string Postcode { get; set; }
        public string City { get; set; }
        public string CountrySubdivisionName { get; set; }
        public CountryCodes Country { get; set; }
        /// <summary>Additional legal information (BT-33).</summary>
        public string Description { get; set; }
        public LegalOrganization SpecifiedLegalOrganization { get; set; }
    }

    public class LegalOrganization
    {
        public string TradingBusinessName { get; set; }
    }

    public class Contact
    {
        public string Name { get; set; }
        public string OrgUnit { get; set; }
        public string EmailAddress { get; set; }
        public string PhoneNo { get; set; }
        public string FaxNo { get; set; }
    }

    public class TaxRegistration
    {
        public string No { get; set; }
        public TaxRegistrationSchemeID SchemeID { get; set; }
    }

    public class ElectronicAddress
    {
        public string Address { get; set; }
        public ElectronicAddressSchemeIdentifiers ElectronicAddressSchemeID { get; set; }
    }

    public class Note
    {
        public Note(string content) { Content = content; }
        public string Content { get; }
    }

    public class SellerOrderReferencedDocument
    {
        public string ID { get; set; }
    }

    public class PaymentTerms
    {
        public string Description { get; set; }
        public DateTime? DueDate { get; set; }
    }

    public class PaymentMeans
    {
        public PaymentMeansTypeCodes TypeCode { get; set; }
        public string Information { get; set; }
        public string CreditorIdentifier { get; set; }
        public string MandateIdentifier { get; set; }
    }

    public class BankAccount
    {
        public string IBAN { get; set; }
        public string BIC { get; set; }
        public string ID { get; set; }
        public string Bankleitzahl { get; set; }
        public string BankName { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// A document or line allowance (ChargeIndicator false) or charge (true).
    /// </summary>
    public class TradeAllowanceCharge
    {
        public bool ChargeIndicator { get; set; }
        public CurrencyCodes Currency { get; set; }
        public decimal BasisAmount { get; set; }
        public decimal ActualAmount { get; set; }
        public decimal ChargePercentage { get; set; }
        public string Reason { get; set; }
        /// <summary>Set for document level allowances and charges only.</summary>
        public Tax Tax { get; set; }
    }

    /// <summary>
    /// A VAT category with rate; with amounts as an entry of the VAT breakdown.
    /// </summary>
    public class Tax
    {
        public decimal BasisAmount { get; set; }
        public decimal Percent { get; set; }
        public decimal TaxAmount { get; set; }
        public TaxTypes TypeCode { get; set; }
        public TaxCategoryCodes CategoryCode { get; set; }
        public decimal? AllowanceChargeBasisAmount { get; set; }
        public TaxExemptionReasonCodes? ExemptionReasonCode { get; set; }
        public string ExemptionReason { get; set; }
    }

    public class TradeLineItem
    {
        public string LineID { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string SellerAssignedID { get; set; }
        public decimal GrossUnitPrice { get; set; }
        public decimal NetUnitPrice { get; set; }
        public decimal BilledQuantity { get; set; }
        public QuantityCodes UnitCode { get; set; }
        public decimal LineTotalAmount { get; set; }
        public Tax Tax { get; set; }
        public List<TradeAllowanceCharge> AllowanceCharges { get; } = new List<TradeAllowanceCharge>();

        public void AddSpecifiedTradeAllowance(CurrencyCodes currency, decimal basisAmount, decimal actualAmount, decimal chargePercentage, string reason)
        {
            Add(false, currency, basisAmount, actualAmount, chargePercentage, reason);
        }

        public void AddSpecifiedTradeCharge(CurrencyCodes currency, decimal basisAmount, decimal actualAmount, decimal chargePercentage, string reason)
        {
            Add(true, currency, basisAmount, actualAmount, chargePercentage, reason);
        }

        private void Add(bool isCharge, CurrencyCodes currency, decimal basisAmount, decimal actualAmount, decimal chargePercentage, string reason)
        {
            AllowanceCharges.Add(new TradeAllowanceCharge { ChargeIndicator = isCharge, Currency = currency, BasisAmount = basisAmount, ActualAmount = actualAmount, ChargePercentage = chargePercentage, Reason = reason });
        }
    }

    /// <summary>
    /// The invoice: header, parties, references, payment, lines, VAT breakdown and totals.
    /// </summary>
    public class InvoiceDescriptor
    {
        private readonly List<Note> _notes = new List<Note>();
        private readonly List<TaxRegistration> _buyerTaxRegistration = new List<TaxRegistration>();
        private readonly List<TaxRegistration> _sellerTaxRegistration = new List<TaxRegistration>();

        public string InvoiceNo { get; set; }
        public DateTime InvoiceDate { get; set; }
        public CurrencyCodes Currency { get; set; }
        public InvoiceType Type { get; set; } = InvoiceType.Invoice;
        /// <summary>Buyer reference (BT-10).</summary>
        public string ReferenceOrderNo { get; set; }
        public string BusinessProcess { get; set; }
        public DateTime? ActualDeliveryDate { get; set; }
        public DateTime? BillingPeriodStart { get; set; }
        public DateTime? BillingPeriodEnd { get; set; }

        public Party Buyer { get; set; }
        public Party Seller { get; set; }
        public Party ShipTo { get; set; }
        public Contact BuyerContact { get; private set; }
        public Contact SellerContact { get; private set; }
        public ElectronicAddress BuyerElectronicAddress { get; private set; }
        public ElectronicAddress SellerElectronicAddress { get; private set; }

        public string BuyerOrderReferencedDocument { get; private set; }
        public SellerOrderReferencedDocument SellerOrderReferencedDocument { get; set; }
        public string ContractReferencedDocument { get; private set; }
        public string SpecifiedProcuringProjectID { get; private set; }
        public string SpecifiedProcuringProjectName { get; private set; }

        public PaymentMeans PaymentMeans { get; private set; }
        public List<PaymentTerms> PaymentTerms { get; } = new List<PaymentTerms>();
        public List<BankAccount> CreditorBankAccounts { get; } = new List<BankAccount>();

        public List<TradeLineItem> TradeLineItems { get; } = new List<TradeLineItem>();
        public List<TradeAllowanceCharge> TradeAllowanceCharges { get; } = new List<TradeAllowanceCharge>();
        public List<Tax> Taxes { get; } = new List<Tax>();

        public decimal LineTotalAmount { get; private set; }
        public decimal ChargeTotalAmount { get; private set; }
        public decimal AllowanceTotalAmount { get; private set; }
        public decimal TaxBasisAmount { get; private set; }
        public decimal TaxTotalAmount { get; private set; }
        public decimal GrandTotalAmount { get; private set; }
        public decimal TotalPrepaidAmount { get; private set; }
        public decimal DuePayableAmount { get; private set; }
        public decimal? RoundingAmount { get; private set; }

        public static InvoiceDescriptor CreateInvoice(string invoiceNo, DateTime invoiceDate, CurrencyCodes currency, string invoiceNoAsReference)
        {
            return new InvoiceDescriptor { InvoiceNo = invoiceNo, InvoiceDate = invoiceDate, Currency = currency, ReferenceOrderNo = invoiceNoAsReference };
        }

        public List<Note> GetNotes() => _notes;
        public List<TaxRegistration> GetBuyerTaxRegistration() => _buyerTaxRegistration;
        public List<TaxRegistration> GetSellerTaxRegistration() => _sellerTaxRegistration;

        public void SetBuyer(string name, string postcode, string city, string street, CountryCodes country, string id)
        {
            Buyer = new Party { Name = name, Postcode = postcode, City = city, Street = street, Country = country, ID = id };
        }

        public void SetSeller(string name, string postcode, string city, string street, CountryCodes country, string id,
            string globalID, LegalOrganization legalOrganization, string description, string countrySubdivisionName, string addressLine3)
        {
            Seller = new Party
            {
                Name = name, Postcode = postcode, City = city, Street = street, Country = country, ID = id, GlobalID = globalID,
                SpecifiedLegalOrganization = legalOrganization, Description = description,
                CountrySubdivisionName = countrySubdivisionName, AddressLine3 = addressLine3
            };
        }

        public void SetBuyerContact(string name, string orgUnit, string emailAddress, string phoneNo, string faxNo)
        {
            BuyerContact = new Contact { Name = name, OrgUnit = orgUnit, EmailAddress = emailAddress, PhoneNo = phoneNo, FaxNo = faxNo };
        }

        public void SetSellerContact(string name, string orgUnit, string emailAddress, string phoneNo, string faxNo)
        {
            SellerContact = new Contact { Name = name, OrgUnit = orgUnit, EmailAddress = emailAddress, PhoneNo = phoneNo, FaxNo = faxNo };
        }

        public void SetBuyerElectronicAddress(string address, ElectronicAddressSchemeIdentifiers scheme)
        {
            BuyerElectronicAddress = new ElectronicAddress { Address = address, ElectronicAddressSchemeID = scheme };
        }

        public void SetSellerElectronicAddress(string address, ElectronicAddressSchemeIdentifiers scheme)
        {
            SellerElectronicAddress = new ElectronicAddress { Address = address, ElectronicAddressSchemeID = scheme };
        }

        public void SetSpecifiedProcuringProject(string id, string name)
        {
            SpecifiedProcuringProjectID = id;
            SpecifiedProcuringProjectName = name;
        }

        public void SetContractReferencedDocument(string contractNo) => ContractReferencedDocument = contractNo;

        public void SetBuyerOrderReferenceDocument(string orderNo) => BuyerOrderReferencedDocument = orderNo;

        public void AddTradePaymentTerms(string description, DateTime? dueDate)
        {
            PaymentTerms.Add(new PaymentTerms { Description = description, DueDate = dueDate });
        }

        public void SetPaymentMeans(PaymentMeansTypeCodes paymentCode, string information, string creditorIdentifier, string mandateIdentifier)
        {
            PaymentMeans = new PaymentMeans { TypeCode = paymentCode, Information = information, CreditorIdentifier = creditorIdentifier, MandateIdentifier = mandateIdentifier };
        }

        public void AddCreditorFinancialAccount(string iban, string bic, string id, string bankleitzahl, string bankName, string name)
        {
            CreditorBankAccounts.Add(new BankAccount { IBAN = iban, BIC = bic, ID = id, Bankleitzahl = bankleitzahl, BankName = bankName, Name = name });
        }

        public TradeLineItem AddTradeLineItem(string lineID, string name, decimal grossUnitPrice, QuantityCodes unitCode,
            string description, string sellerAssignedID, decimal netUnitPrice, decimal billedQuantity, decimal lineTotalAmount,
            TaxTypes taxType, TaxCategoryCodes categoryCode, decimal taxPercent)
        {
            var item = new TradeLineItem
            {
                LineID = lineID, Name = name, GrossUnitPrice = grossUnitPrice, UnitCode = unitCode, Description = description,
                SellerAssignedID = sellerAssignedID, NetUnitPrice = netUnitPrice, BilledQuantity = billedQuantity,
                LineTotalAmount = lineTotalAmount,
                Tax = new Tax { TypeCode = taxType, CategoryCode = categoryCode, Percent = taxPercent }
            };
            TradeLineItems.Add(item);
            return item;
        }

        public void AddTradeAllowance(decimal basisAmount, CurrencyCodes currency, decimal actualAmount, decimal chargePercentage,
            string reason, TaxTypes taxType, TaxCategoryCodes categoryCode, decimal taxPercent)
        {
            AddAllowanceCharge(false, basisAmount, currency, actualAmount, chargePercentage, reason, taxType, categoryCode, taxPercent);
        }

        public void AddTradeCharge(decimal basisAmount, CurrencyCodes currency, decimal actualAmount, decimal chargePercentage,
            string reason, TaxTypes taxType, TaxCategoryCodes categoryCode, decimal taxPercent)
        {
            AddAllowanceCharge(true, basisAmount, currency, actualAmount, chargePercentage, reason, taxType, categoryCode, taxPercent);
        }

        private void AddAllowanceCharge(bool isCharge, decimal basisAmount, CurrencyCodes currency, decimal actualAmount, decimal chargePercentage,
            string reason, TaxTypes taxType, TaxCategoryCodes categoryCode, decimal taxPercent)
        {
            TradeAllowanceCharges.Add(new TradeAllowanceCharge
            {
                ChargeIndicator = isCharge, BasisAmount = basisAmount, Currency = currency, ActualAmount = actualAmount,
                ChargePercentage = chargePercentage, Reason = reason,
                Tax = new Tax { TypeCode = taxType, CategoryCode = categoryCode, Percent = taxPercent }
            });
        }

        public void AddApplicableTradeTax(decimal basisAmount, decimal percent, decimal taxAmount, TaxTypes typeCode,
            TaxCategoryCodes categoryCode, decimal? allowanceChargeBasisAmount, TaxExemptionReasonCodes? exemptionReasonCode, string exemptionReason)
        {
            Taxes.Add(new Tax
            {
                BasisAmount = basisAmount, Percent = percent, TaxAmount = taxAmount, TypeCode = typeCode, CategoryCode = categoryCode,
                AllowanceChargeBasisAmount = allowanceChargeBasisAmount, ExemptionReasonCode = exemptionReasonCode, ExemptionReason = exemptionReason
            });
        }

        public void SetTotals(decimal lineTotalAmount, decimal chargeTotalAmount, decimal allowanceTotalAmount, decimal taxBasisAmount,
            decimal taxTotalAmount, decimal grandTotalAmount, decimal totalPrepaidAmount, decimal duePayableAmount, decimal? roundingAmount)
        {
            LineTotalAmount = lineTotalAmount;
            ChargeTotalAmount = chargeTotalAmount;
            AllowanceTotalAmount = allowanceTotalAmount;
            TaxBasisAmount = taxBasisAmount;
            TaxTotalAmount = taxTotalAmount;
            GrandTotalAmount = grandTotalAmount;
            TotalPrepaidAmount = totalPrepaidAmount;
            DuePayableAmount = duePayableAmount;
            RoundingAmount = roundingAmount;
        }

        /// <summary>
        /// Writes the invoice as XML of the given version, profile and format; throws for a
        /// combination that doesn't exist.
        /// </summary>
        public void Save(Stream stream, ZUGFeRDVersion version, Profile profile, ZUGFeRDFormats format)
        {
            if (format == ZUGFeRDFormats.UBL && version != ZUGFeRDVersion.Version23)
            {
                throw new NotSupportedException($"UBL is written for {ZUGFeRDVersion.Version23} only, not for {version}");
            }
            var guideline = Codes.GuidelineID(version, profile);
            if (format == ZUGFeRDFormats.UBL)
            {
                new InvoiceDescriptorUBLWriter().Save(this, stream, guideline);
            }
            else
            {
                new InvoiceDescriptorCIIWriter().Save(this, stream, guideline);
            }
        }
    }
}
