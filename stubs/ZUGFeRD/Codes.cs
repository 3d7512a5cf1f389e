// Part of the replacement of ZUGFeRD-csharp, which no registry here serves: the guideline IDs and
// the code-to-text conversions that the CII and the UBL writer share.
using System;
using System.Globalization;

namespace s2industries.ZUGFeRD
{
    internal static class Codes
    {
        private const string EN16931 = "urn:cen.eu:en16931:2017";

        /// <summary>
        /// The specification identifier (BT-24) for version and profile; throws for a profile that
        /// the version doesn't have.
        /// </summary>
        internal static string GuidelineID(ZUGFeRDVersion version, Profile profile)
        {
            var basis = version == ZUGFeRDVersion.Version23 ? "urn:factur-x.eu:1p0" : "urn:zugferd.de:2p0";
            switch (profile)
            {
                case Profile.Comfort:
                    return EN16931;
                case Profile.Basic:
                    return EN16931 + "#compliant#" + basis + ":basic";
                case Profile.Extended:
                    return EN16931 + "#conformant#" + basis + ":extended";
                case Profile.XRechnung when version == ZUGFeRDVersion.Version23:
                    return EN16931 + "#compliant#urn:xeinkauf.de:kosit:xrechnung_3.0";
                case Profile.XRechnung1 when version == ZUGFeRDVersion.Version23:
                    return EN16931 + "#compliant#urn:xoev-de:kosit:standard:xrechnung_1.2";
            }
            throw new NotSupportedException($"Profile {profile} does not exist for {version}");
        }

        internal static string Amount(decimal value) => value.ToString("0.00", CultureInfo.InvariantCulture);

        internal static string Price(decimal value) => value.ToString("0.00##", CultureInfo.InvariantCulture);

        internal static string Number(decimal value) => value.ToString("0.####", CultureInfo.InvariantCulture);

        internal static string Date102(DateTime date) => date.ToString("yyyyMMdd", CultureInfo.InvariantCulture);

        internal static string IsoDate(DateTime date) => date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        /// <summary>
        /// Codes of enumerations whose values are their numeric codes (UNTDID 1001, 4461, 5189).
        /// </summary>
        internal static string Code(Enum value) => Convert.ToInt32(value).ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// VATEX codes are written with hyphens: VATEX_EU_AE is "VATEX-EU-AE".
        /// </summary>
        internal static string Code(TaxExemptionReasonCodes value) => value.ToString().Replace('_', '-');

        /// <summary>
        /// Rec 20 unit code; an unknown unit is written as C62 (one).
        /// </summary>
        internal static string Code(QuantityCodes value) => value == QuantityCodes.Unknown ? nameof(QuantityCodes.C62) : value.ToString();
    }
}
