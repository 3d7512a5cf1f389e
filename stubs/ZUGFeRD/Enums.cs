// Part of the replacement of ZUGFeRD-csharp, which no registry here serves: the enumerations that
// ZUGFeRDComposer names. Code lists a user types carry their codes as names or as values.
namespace s2industries.ZUGFeRD
{
    public enum ZUGFeRDVersion
    {
        Version20 = 200,
        Version23 = 230
    }

    public enum Profile
    {
        Basic,
        Comfort,
        Extended,
        XRechnung1,
        XRechnung
    }

    public enum ZUGFeRDFormats
    {
        CII,
        UBL
    }

    public enum TaxTypes
    {
        VAT
    }

    /// <summary>
    /// VA: VAT identification number; FC: tax number of the seller.
    /// </summary>
    public enum TaxRegistrationSchemeID
    {
        FC,
        VA
    }

    /// <summary>
    /// EAS code list; EM: electronic mail.
    /// </summary>
    public enum ElectronicAddressSchemeIdentifiers
    {
        EM
    }

    /// <summary>
    /// UNTDID 1001 document types used for invoices.
    /// </summary>
    public enum InvoiceType
    {
        SelfBilledCreditNote = 261,
        PartialInvoice = 326,
        Invoice = 380,
        CreditNote = 381,
        DebitNote = 383,
        Correction = 384,
        PrepaymentInvoice = 386,
        SelfBilledInvoice = 389,
        InvoiceInformation = 751,
        PartialConstructionInvoice = 875,
        PartialFinalConstructionInvoice = 876,
        FinalConstructionInvoice = 877
    }

    /// <summary>
    /// UNTDID 4461 payment means.
    /// </summary>
    public enum PaymentMeansTypeCodes
    {
        NotDefined = 1,
        InCash = 10,
        Cheque = 20,
        CreditTransfer = 30,
        DebitTransfer = 31,
        PaymentToBankAccount = 42,
        BankCard = 48,
        DirectDebit = 49,
        CreditCard = 54,
        DebitCard = 55,
        StandingAgreement = 57,
        SEPACreditTransfer = 58,
        SEPADirectDebit = 59,
        OnlinePaymentService = 68,
        ClearingBetweenPartners = 97
    }

    /// <summary>
    /// UNTDID 5305 duty or tax category codes.
    /// </summary>
    public enum TaxCategoryCodes
    {
        /// <summary>Standard rate</summary>
        S,
        /// <summary>Zero rated goods</summary>
        Z,
        /// <summary>Exempt from tax</summary>
        E,
        /// <summary>VAT reverse charge</summary>
        AE,
        /// <summary>Intra-community supply</summary>
        K,
        /// <summary>Free export item, tax not charged</summary>
        G,
        /// <summary>Services outside scope of tax</summary>
        O,
        /// <summary>Canary Islands general indirect tax</summary>
        L,
        /// <summary>Tax for production, services and importation in Ceuta and Melilla</summary>
        M,
        /// <summary>Transferred (VAT), Italy</summary>
        B
    }

    /// <summary>
    /// VATEX exemption reason codes; the code is the name with '-' for '_'.
    /// </summary>
    public enum TaxExemptionReasonCodes
    {
        VATEX_EU_79_C,
        VATEX_EU_132,
        VATEX_EU_132_1A, VATEX_EU_132_1B, VATEX_EU_132_1C, VATEX_EU_132_1D, VATEX_EU_132_1E, VATEX_EU_132_1F,
        VATEX_EU_132_1G, VATEX_EU_132_1H, VATEX_EU_132_1I, VATEX_EU_132_1J, VATEX_EU_132_1K, VATEX_EU_132_1L,
        VATEX_EU_132_1M, VATEX_EU_132_1N, VATEX_EU_132_1O, VATEX_EU_132_1P, VATEX_EU_132_1Q,
        VATEX_EU_143,
        VATEX_EU_143_1A, VATEX_EU_143_1B, VATEX_EU_143_1C, VATEX_EU_143_1D, VATEX_EU_143_1E, VATEX_EU_143_1F,
        VATEX_EU_143_1FA, VATEX_EU_143_1G, VATEX_EU_143_1H, VATEX_EU_143_1I, VATEX_EU_143_1J, VATEX_EU_143_1K,
        VATEX_EU_143_1L,
        VATEX_EU_148,
        VATEX_EU_148_A, VATEX_EU_148_B, VATEX_EU_148_C, VATEX_EU_148_D, VATEX_EU_148_E, VATEX_EU_148_F, VATEX_EU_148_G,
        VATEX_EU_151,
        VATEX_EU_151_1A, VATEX_EU_151_1AA, VATEX_EU_151_1B, VATEX_EU_151_1C, VATEX_EU_151_1D, VATEX_EU_151_1E,
        VATEX_EU_309,
        VATEX_EU_AE,
        VATEX_EU_D,
        VATEX_EU_F,
        VATEX_EU_G,
        VATEX_EU_I,
        VATEX_EU_IC,
        VATEX_EU_O,
        VATEX_EU_J,
        VATEX_FR_FRANCHISE,
        VATEX_FR_CNWVAT
    }

    /// <summary>
    /// UNTDID 5189 allowance reason codes.
    /// </summary>
    public enum AllowanceReasonCodes
    {
        BonusForWorksAheadOfSchedule = 41,
        OtherBonus = 42,
        ManufacturersConsumerDiscount = 60,
        DueToMilitaryStatus = 62,
        DueToWorkAccident = 63,
        SpecialAgreement = 64,
        ProductionErrorDiscount = 65,
        NewOutletDiscount = 66,
        SampleDiscount = 67,
        EndOfRangeDiscount = 68,
        IncotermDiscount = 70,
        PointOfSalesThresholdAllowance = 71,
        MaterialSurchargeDeduction = 88,
        Discount = 95,
        SpecialRebate = 100,
        FixedLongTerm = 102,
        Temporary = 103,
        Standard = 104,
        YearlyTurnover = 105
    }

    /// <summary>
    /// UN/ECE Recommendation 20 unit codes that invoices commonly use; the name is the code.
    /// </summary>
    public enum QuantityCodes
    {
        Unknown,
        /// <summary>one (unit)</summary>
        C62,
        /// <summary>piece</summary>
        H87,
        /// <summary>each</summary>
        EA,
        /// <summary>lump sum</summary>
        LS,
        /// <summary>set</summary>
        SET,
        /// <summary>pair</summary>
        PR,
        /// <summary>package</summary>
        XPK,
        /// <summary>box</summary>
        XBX,
        /// <summary>pallet</summary>
        XPX,
        /// <summary>second</summary>
        SEC,
        /// <summary>minute</summary>
        MIN,
        /// <summary>hour</summary>
        HUR,
        /// <summary>day</summary>
        DAY,
        /// <summary>week</summary>
        WEE,
        /// <summary>month</summary>
        MON,
        /// <summary>year</summary>
        ANN,
        /// <summary>gram</summary>
        GRM,
        /// <summary>kilogram</summary>
        KGM,
        /// <summary>tonne</summary>
        TNE,
        /// <summary>millimetre</summary>
        MMT,
        /// <summary>centimetre</summary>
        CMT,
        /// <summary>metre</summary>
        MTR,
        /// <summary>kilometre</summary>
        KMT,
        /// <summary>square metre</summary>
        MTK,
        /// <summary>cubic metre</summary>
        MTQ,
        /// <summary>millilitre</summary>
        MLT,
        /// <summary>litre</summary>
        LTR,
        /// <summary>kilowatt hour</summary>
        KWH,
        /// <summary>percent</summary>
        P1
    }
}
