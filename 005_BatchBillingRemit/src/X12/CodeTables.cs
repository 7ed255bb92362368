/*
 * Holds fixed lookup tables that turn X12 remittance code values into readable descriptions for
 * claim status, adjustment group, payment method, claim filing indicator and claim adjustment
 * reason. Each table is built once with an ordinal comparer, so lookups are exact and
 * case-sensitive: "CO" finds Contractual Obligations, but "co" or " CO" find nothing. The tables
 * are static readonly fields typed as read-only dictionaries, and callers pass one of them to
 * Describe together with a raw element value. Describe never fails on an unknown code; it returns
 * an empty string, so callers can show blank text instead of checking membership first.
 */
using System;
using System.Collections.Generic;
namespace BatchBilling.Remit.X12;
/// <summary>
/// Descriptions for the X12 code tables used when reading remittances.
/// </summary>
public static class CodeTables
{
    /// <summary>X12 `CLP02` — claim status.</summary>
    public static readonly IReadOnlyDictionary<string, string> ClaimStatus = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["1"] = "Processed as Primary",
        ["2"] = "Processed as Secondary",
        ["3"] = "Processed as Tertiary",
        ["4"] = "Denied",
        ["19"] = "Processed as Primary, Forwarded to Additional Payer(s)",
        ["20"] = "Processed as Secondary, Forwarded to Additional Payer(s)",
        ["21"] = "Processed as Tertiary, Forwarded to Additional Payer(s)",
        ["22"] = "Reversal of Previous Payment",
        ["23"] = "Not Our Claim, Forwarded to Additional Payer(s)",
        ["25"] = "Predetermination Pricing Only - No Payment"
    };
    /// <summary>X12 `CAS01` — claim adjustment group.</summary>
    public static readonly IReadOnlyDictionary<string, string> Groups = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["CO"] = "Contractual Obligations",
        ["CR"] = "Correction and Reversals",
        ["OA"] = "Other Adjustments",
        ["PI"] = "Payor Initiated Reductions",
        ["PR"] = "Patient Responsibility"
    };
    /// <summary>X12 `BPR04` — payment method.</summary>
    public static readonly IReadOnlyDictionary<string, string> PaymentMethods = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["ACH"] = "Automated Clearing House",
        ["BOP"] = "Financial Institution Option",
        ["CHK"] = "Check",
        ["FWT"] = "Federal Reserve Funds/Wire Transfer",
        ["NON"] = "Non-Payment Data"
    };
    /// <summary>
    /// X12 `CLP06` — claim filing indicator.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> FilingIndicators = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["12"] = "PPO",
        ["13"] = "POS",
        ["14"] = "EPO",
        ["15"] = "Indemnity Insurance",
        ["16"] = "HMO Medicare Risk",
        ["17"] = "Dental Maintenance Organization",
        ["AM"] = "Automobile Medical",
        ["CH"] = "CHAMPUS",
        ["CI"] = "Commercial Insurance Co.",
        ["DS"] = "Disability",
        ["HM"] = "HMO",
        ["LM"] = "Liability Medical",
        ["MA"] = "Medicare Part A",
        ["MB"] = "Medicare Part B",
        ["MC"] = "Medicaid",
        ["OF"] = "Other Federal Program",
        ["TV"] = "Title V",
        ["VA"] = "Veterans Affairs Plan",
        ["WC"] = "Workers' Compensation Health Claim",
        ["ZZ"] = "Mutually Defined"
    };
    /// <summary>
    /// Claim adjustment reason codes (CARC), each with its description.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Carc = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["1"] = "Deductible Amount",
        ["2"] = "Coinsurance Amount",
        ["3"] = "Co-payment Amount",
        ["4"] = "Procedure code is inconsistent with the modifier used",
        ["5"] = "Procedure code/type of bill is inconsistent with the place of service",
        ["6"] = "Procedure/revenue code is inconsistent with the patient's age",
        ["7"] = "Procedure/revenue code is inconsistent with the patient's gender",
        ["11"] = "Diagnosis is inconsistent with the procedure",
        ["15"] = "Authorization number is missing, invalid, or does not apply",
        ["16"] = "Claim/service lacks information or has submission/billing error(s)",
        ["18"] = "Exact duplicate claim/service",
        ["22"] = "This care may be covered by another payer per coordination of benefits",
        ["23"] = "Impact of prior payer(s) adjudication including payments and/or adjustments",
        ["24"] = "Charges are covered under a capitation agreement/managed care plan",
        ["26"] = "Expenses incurred prior to coverage",
        ["27"] = "Expenses incurred after coverage terminated",
        ["29"] = "The time limit for filing has expired",
        ["31"] = "Patient cannot be identified as our insured",
        ["45"] = "Charge exceeds fee schedule/maximum allowable or contracted fee arrangement",
        ["50"] = "Non-covered services because this is not deemed a medical necessity",
        ["51"] = "Non-covered services because this is a pre-existing condition",
        ["59"] = "Processed based on multiple or concurrent procedure rules",
        ["96"] = "Non-covered charge(s)",
        ["97"] = "Benefit for this service is included in the payment/allowance for another service",
        ["100"] = "Payment made to patient/insured/responsible party",
        ["109"] = "Claim/service not covered by this payer/contractor",
        ["119"] = "Benefit maximum for this time period or occurrence has been reached",
        ["131"] = "Claim specific negotiated discount",
        ["140"] = "Patient/Insured health identification number and name do not match",
        ["146"] = "Diagnosis was invalid for the date(s) of service reported",
        ["151"] = "Information submitted does not support this many/frequency of services",
        ["167"] = "This (these) diagnosis(es) is (are) not covered",
        ["170"] = "Payment is denied when performed/billed by this type of provider",
        ["171"] = "Payment is denied when performed/billed by this type of provider in this type of facility",
        ["181"] = "Procedure code was invalid on the date of service",
        ["182"] = "Procedure modifier was invalid on the date of service",
        ["185"] = "The rendering provider is not eligible to perform the service billed",
        ["197"] = "Precertification/authorization/notification/pre-treatment absent",
        ["198"] = "Precertification/notification/authorization/pre-treatment exceeded",
        ["204"] = "Service/equipment/drug is not covered under the patient's current benefit plan",
        ["226"] = "Information requested from the Billing/Rendering Provider was not provided",
        ["227"] = "Information requested from the patient/insured was not provided",
        ["234"] = "This procedure is not paid separately",
        ["242"] = "Services not provided by network/primary care providers",
        ["243"] = "Services not authorized by network/primary care providers",
        ["252"] = "An attachment/other documentation is required to adjudicate this claim/service",
        ["253"] = "Sequestration - reduction in federal payment",
        ["A1"] = "Claim/Service denied",
        ["B7"] = "Provider was not certified/eligible to be paid for this procedure on this date",
        ["B15"] = "Service requires that a qualifying service/procedure be received and covered"
    };
    /// <summary>
    /// Describe a code, falling back to empty for anything unknown.
    /// </summary>
    public static string Describe(IReadOnlyDictionary<string, string> table,string code)
    {
        // The length test runs first and short-circuits, so an empty code returns an empty string
        // without a lookup. Because Length is read before the table is touched, code must not be
        // null. For example, Describe(Groups, "PR") yields "Patient Responsibility", while
        // Describe(Groups, "pr") and Describe(Carc, "999") both fall through to string.Empty.
        return code.Length > 0 && table.TryGetValue(code, out var value) ? value : string.Empty;
    }
}
