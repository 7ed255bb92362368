/*
 * Source-generated regexes that pull labeled fields out of report text lines into named groups:
 * patient and claim identifiers, claim type with payee and authorization, and rendering provider
 * details.
 */
using System.Text.RegularExpressions;

namespace BatchBilling.CsvModule.Core
{
    partial class HelperRegex
    {
        /// <summary>
        /// The lazy name group ends at the whitespace before "PATIENT ID #:". Only clm needs at
        /// least one character; other IDs may match empty.
        /// </summary>
        [GeneratedRegex(@"PATIENT:\s*(?<name>.*?)\s+PATIENT ID #:\s*(?<pid>\S*)\s+CONTRACT:\s*(?<contract>\S*)\s+PAT CTRL #:\s*(?<pcn>\S*)\s+CLM #:\s*(?<clm>\S+)", RegexOptions.None)]
        public static partial Regex PatientRegex();

        /// <summary>
        /// The auth label allows spaces before its colon.
        /// </summary>
        [GeneratedRegex(@"CLAIM TYPE:\s*(?<ctype>.*?)\s+PAYEE ID:\s*(?<payee_id>\S*)\s+AUTH/REF#\s*:\s*(?<auth>\S*)", RegexOptions.None)]
        public static partial Regex ClaimTypeRegex();

        /// <summary>
        /// The lazy rend group keeps multi-word provider names intact.
        /// </summary>
        [GeneratedRegex(@"REND PROV:\s*(?<rend>.*?)\s+REND PROV ID:\s*(?<rend_id>\S*)\s+PROV CTRL NBR:\s*(?<prov_ctrl>\S*)", RegexOptions.None)]
        public static partial Regex RenderingProviderRegex();
    }

}
