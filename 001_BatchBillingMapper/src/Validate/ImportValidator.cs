using System.Globalization;
using BatchBilling.Mapper.Ingest;

namespace BatchBilling.Mapper.Validate;

/// <summary>
/// Checks a mapped workbook against the pre-import rules, so the people building the snapshot
/// learn what will be rejected, one row at a time.
/// </summary>
public sealed class ImportValidator
{
    /// <summary>
    /// The column, row and cross-row rules read this mapping, so a skipped column is never checked.
    /// </summary>
    private readonly ImportMapping _mapping;
    /// <summary>
    /// The future-date check compares against this given date rather than the clock, and the same
    /// day still passes.
    /// </summary>
    private readonly DateOnly _today;

    public ImportValidator(ImportMapping mapping, DateOnly today)
    {
        _mapping = mapping;
        _today = today;
    }

    /// <summary>
    /// Checks the rows against one billing month, or against no month when none is given. When a
    /// month is given, a service date outside it is blocking.
    /// </summary>
    public ValidationResult Validate(IReadOnlyList<ImportRow> rows, BillingMonth? billingMonth = null)
        => Validate(rows, billingMonth is { } month ? [month] : []);

    /// <summary>
    /// Several months at once: a service date is good if it falls in <em>any</em> of the given
    /// months. An empty list means no month check.
    /// </summary>
    public ValidationResult Validate(IReadOnlyList<ImportRow> rows, IReadOnlyCollection<BillingMonth> billingMonths)
    {
        // Failures pile up across all rows rather than stopping at the first, so a single row can
        // report several.
        var failures = new List<ValidationFailure>();

        foreach (var row in rows)
        {
            ValidateColumns(row, failures);
            ValidateRow(row, billingMonths, failures);
        }

        // This runs after the loop because it needs every row at once.
        ValidateAcrossRows(rows, failures);

        return ValidationResult.From(failures);
    }

    // -- column shape -----------------------------------------------------

    private void ValidateColumns(ImportRow row, List<ValidationFailure> failures)
    {
        foreach (var column in _mapping.Columns.Where(c => !c.Skip))
        {
            var value = row[column.FieldName];

            // A required column that is blank gets only this message. The continue keeps the
            // number, date and length checks from also reporting on it.
            if (column.Required && string.IsNullOrWhiteSpace(value))
            {
                failures.Add(Fail(row, column, "is required and is missing"));
                continue;
            }

            // An optional blank value has nothing more to check.
            if (string.IsNullOrWhiteSpace(value))
                continue;

            switch (column.DataType)
            {
                case ImportDataType.Numeric:
                case ImportDataType.Decimal:
                    // NumberStyles.Any with the invariant culture accepts grouping commas,
                    // exponents, parentheses and signs. So "1,234.50" and "(12)" both pass, and
                    // only a period counts as the decimal point.
                    if (!decimal.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out _))
                        failures.Add(Fail(row, column, "is not a valid number"));
                    break;
            }

            if (column.DataType == ImportDataType.Date)
            {
                // A date that parses and is later than the given today is flagged. Today itself is
                // accepted.
                if (!TryParseDate(value, out var date))
                    failures.Add(Fail(row, column, "is not a valid date"));
                else if (date > _today)
                    failures.Add(Fail(row, column, "cannot be in the future"));
            }

            // Length limits apply only to required columns. A limit of 0 means no limit. Length
            // counts every character of the value, including any surrounding spaces.
            if (column.Required)
            {
                if (column.MaxLength > 0 && value.Length > column.MaxLength)
                    failures.Add(Fail(row, column, $"is longer than {column.MaxLength} characters"));

                if (column.MinLength > 0 && value.Length < column.MinLength)
                    failures.Add(Fail(row, column, $"is shorter than {column.MinLength} characters"));
            }
        }
    }

    // -- per-row rules ----------------------------------------------------

    private void ValidateRow(ImportRow row, IReadOnlyCollection<BillingMonth> billingMonths, List<ValidationFailure> failures)
    {
        var procedure = row["Procedure Code"];

        // A service row is one service day. An End Date after the Service Date makes the row cover
        // a stretch of days, which is blocking, and the message says how many days it spans.
        if (row.Has("End Date") && row.Has("Service Date")
            && TryParseDate(row["Service Date"], out var serviceDay)
            && TryParseDate(row["End Date"], out var endDay)
            && endDay > serviceDay)
        {
            // The count includes both ends: 3 Mar to 5 Mar gives 5 - 3 + 1 = 3 days. An End Date
            // equal to or before the Service Date is not flagged by this rule.
            var days = endDay.DayNumber - serviceDay.DayNumber + 1;

            failures.Add(Fail(row, "End Date", $"covers {days} days ({serviceDay:dd MMM yyyy} to {endDay:dd MMM yyyy}). Each row must "
                                               + "be a single service day - split it into one row per day, in the workbook or on import", Severity.Blocking));
        }

        // A batch that bills money needs a stated Charge on every row; without one the row would
        // bill nothing, so it is blocking.
        if (BillsMoney && !ChargeRule.IsStated(row))
        {
            failures.Add(Fail(row, "Charge", "is empty and there is no Unit Rate to work it out from, so this row would bill nothing",
                              Severity.Blocking));
        }

        // An exact, case-sensitive match on the procedure code, so "s4993" does not trigger this
        // rule.
        if (procedure == RuleCatalog.FamilyPlanningProcedure && !row.Has("Family Planning"))
        {
            failures.Add(Fail(row, "Family Planning", $"is required for procedure {RuleCatalog.FamilyPlanningProcedure}", Severity.Blocking));
        }

        if (RuleCatalog.EmergencyProcedures.Contains(procedure) && !row.Has("Emergency Indicator"))
        {
            failures.Add(Fail(row, "Emergency Indicator", "is required for this procedure", Severity.Blocking));
        }

        // The codes are compared as exact text. "21" matches, but " 21" or "21.0" would not.
        if (RuleCatalog.InpatientPlaceOfService.Contains(row["Facility Type Code"])
            || RuleCatalog.InpatientPlaceOfService.Contains(row["Service Facility Type Code"]))
        {
            if (!row.Has("Admission Date"))
                failures.Add(Fail(row, "Admission Date", "is required when the place of service is inpatient", Severity.Blocking));
        }

        var units = row["Units Identifier"];
        // A blank Units Identifier is allowed. Any value outside the list is only a warning and
        // does not block.
        if (!string.IsNullOrWhiteSpace(units) && !RuleCatalog.UnitIdentifiers.Contains(units))
        {
            failures.Add(Fail(row, "Units Identifier", "must be one of " + string.Join(", ", RuleCatalog.UnitIdentifiers),
                              Severity.Warning));
        }

        ValidateMedicalAssistanceNumber(row, failures);
        ValidateDiagnosisPointer(row, failures);

        // This rule is skipped when no month is given or when the Service Date does not parse.
        if (billingMonths.Count > 0 && TryParseDate(row["Service Date"], out var service)
            && !billingMonths.Any(m => m.Covers(service)))
        {
            failures.Add(Fail(row, "Service Date", "is outside the billing month", Severity.Blocking));
        }

        // If none of these fields is filled in, the whole block is skipped. Otherwise the Last
        // Name is required along with at least one of the three provider ids.
        ValidateAllOrNothingBlock(row, failures, "rendering provider",
            anyOf: ["Rendering Provider Last Name", "Rendering Provider First Name", "Primary Identifier Code",
                    "Primary Identifier", "Provider Number Code", "Rendering Provider Number", "Rendering Provider UMPI"],
            required: ["Rendering Provider Last Name"],
            oneOf: ["Primary Identifier", "Rendering Provider Number", "Rendering Provider UMPI"]);

        // The empty oneOf means a facility location has required fields but no either-or rule.
        ValidateAllOrNothingBlock(row, failures, "facility location",
            anyOf: ["Facility Location Name", "Facility Location Address", "Facility Location Address 2",
                    "Facility Location City", "Facility Location State", "Facility Location Zip Code",
                    "Facility Location Identifier Code", "Facility Location Identifier",
                    "Facility Location Alternate ID Code", "Facility Location Alternate ID"],
            required: ["Facility Location Name", "Facility Location Address", "Facility Location City",
                       "Facility Location State", "Facility Location Zip Code"],
            oneOf: []);
    }

    /// <summary>
    /// True when the mapping brings in a Charge or Unit Rate column, so the batch bills money.
    /// </summary>
    private bool BillsMoney => _mapping.Columns.Any(c => !c.Skip && c.FieldName is "Charge" or "Unit Rate");

    // An MA# is exactly eight digits. A shorter all-digit number has most likely lost a leading
    // zero in Excel, and the message says how to put it back.
    private static void ValidateMedicalAssistanceNumber(ImportRow row, List<ValidationFailure> failures)
    {
        if (!row.Has("MA#"))
            return;

        var number = row["MA#"];

        // This must be ASCII digits only. A space, dash or letter makes it fall through to the
        // general exactly-8-digits message.
        var digitsOnly = number.All(char.IsAsciiDigit);

        if (digitsOnly && number.Length == RuleCatalog.MedicalAssistanceNumberLength)
            return;

        // Worked example: "1234567" (7 digits) gets the leading-zero advice, while "123456789" (9
        // digits) gets the exactly-8 message.
        var message = digitsOnly && number.Length < RuleCatalog.MedicalAssistanceNumberLength
            ? $"has {number.Length} digits and an MA number has {RuleCatalog.MedicalAssistanceNumberLength}. A dropped leading zero is the usual "
              + "reason: Excel takes it off a number typed into a General column. Format the MA# column as Text, type the number again with its zero, and re-import"
            : $"must be exactly {RuleCatalog.MedicalAssistanceNumberLength} digits";

        failures.Add(Fail(row, "MA#", message, Severity.Blocking));
    }

    // The Diagnosis column must name the principal diagnosis or one of the secondary diagnoses.
    private static void ValidateDiagnosisPointer(ImportRow row, List<ValidationFailure> failures)
    {
        var pointer = row["Diagnosis"];
        var principal = row["Principal Diagnosis"];

        // A missing principal does not stop the check, so the pointer can still match a secondary
        // diagnosis.
        if (!row.Has("Principal Diagnosis"))
        {
            failures.Add(Fail(row, "Principal Diagnosis", "is required", Severity.Blocking));
        }

        if (!row.Has("Diagnosis"))
        {
            failures.Add(Fail(row, "Diagnosis", "is required", Severity.Blocking));
            // Without a pointer there is nothing to match, so the match check is skipped.
            return;
        }

        var diagnoses = new List<string> { principal };
        // With MaxDiagnosesPerClaim at 8, this reads Secondary Diagnosis1 to Secondary Diagnosis7
        // alongside the principal. The field names have no space before the number.
        for (var i = 1; i <= RuleCatalog.MaxDiagnosesPerClaim - 1; i++)
            diagnoses.Add(row[$"Secondary Diagnosis{i}"]);

        // Case is ignored, but otherwise the codes must be identical, so "F32.9" and "F329" do not
        // match. Blank diagnoses never match.
        var matches = diagnoses.Any(d => !string.IsNullOrWhiteSpace(d)
                                         && string.Equals(d, pointer, StringComparison.OrdinalIgnoreCase));

        if (!matches)
        {
            failures.Add(Fail(row, "Diagnosis", "must match the principal diagnosis or one of the secondary diagnoses",
                              Severity.Blocking));
        }
    }

    private static void ValidateAllOrNothingBlock(ImportRow row,
        List<ValidationFailure> failures,
        string blockName,
        IReadOnlyList<string> anyOf,
        IReadOnlyList<string> required,
        IReadOnlyList<string> oneOf)
    {
        if (!anyOf.Any(row.Has))
            return;

        foreach (var field in required.Where(f => !row.Has(f)))
            failures.Add(Fail(row, field, $"is required once any {blockName} field is filled in", Severity.Blocking));

        if (oneOf.Count > 0 && !oneOf.Any(row.Has))
        {
            // The failure is reported under the first field of oneOf.
            failures.Add(Fail(row, oneOf[0],
                $"at least one of {string.Join(", ", oneOf)} is required for a {blockName}", Severity.Blocking));
        }
    }

    // -- rules that look across rows --------------------------------------

    // A Client ID used by differently named clients, or one client (by name and date of birth)
    // under several Client IDs, is blocking.
    private static void ValidateAcrossRows(IReadOnlyList<ImportRow> rows, List<ValidationFailure> failures)
    {
        // Client IDs group by ordinal, case-sensitive equality, while names compare
        // case-insensitively, so "SMITH"/"Ann" and "Smith"/"ann" count as one client. Each
        // clashing group reports once, on its first row.
        foreach (var group in rows.Where(r => r.Has("Client ID")).GroupBy(r => r["Client ID"]))
        {
            var identities = group.Select(r => $"{r["Last Name"]}|{r["First Name"]}")
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Count();

            if (identities > 1)
                failures.Add(Fail(group.First(), "Client ID", "is used by more than one client, or a name is misspelled", Severity.Blocking));
        }

        // Rows without a Last Name or DOB are left out. DOB compares as text, so the same date
        // written in two formats counts as two clients.
        foreach (var group in rows.Where(r => r.Has("Last Name") && r.Has("DOB"))
                                  .GroupBy(r => $"{r["Last Name"]}|{r["First Name"]}|{r["DOB"]}", StringComparer.OrdinalIgnoreCase))
        {
            if (group.Select(r => r["Client ID"]).Distinct(StringComparer.Ordinal).Count() > 1)
                failures.Add(Fail(group.First(), "Client ID", "this client has been given more than one Client ID", Severity.Blocking));
        }
    }

    // -- helpers ----------------------------------------------------------

    private static bool TryParseDate(string value, out DateOnly date)
        => DateOnly.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out date)
           || DateOnly.TryParse(value, CultureInfo.CurrentCulture, DateTimeStyles.None, out date);

    /// <summary>
    /// This overload carries the column number but sets no Severity, so the failure keeps
    /// ValidationFailure's own default.
    /// </summary>
    private static ValidationFailure Fail(ImportRow row, ImportColumn column, string message)
        => new()
        {
            RowNumber = row.RowNumber,
            Field = column.FieldName,
            Column = column.ColumnNumber,
            Message = message
        };

    /// <summary>
    /// This overload has no column number, because these rules name a field rather than a mapped
    /// column.
    /// </summary>
    private static ValidationFailure Fail(ImportRow row, string field, string message, Severity severity = Severity.Blocking)
        => new()
        {
            RowNumber = row.RowNumber,
            Field = field,
            Message = message,
            Severity = severity
        };
}
