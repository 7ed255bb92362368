using System.Collections.Generic;

namespace BatchBilling.Mapper.Rates;

/// <summary>
/// The straightforward arithmetic from the inputs to everything above the staffing block:
/// employee-related and convertible program-supply percentages, conversion to daily rates, the
/// program-related percent and the 1/(1 - PR) gross-up that produce the direct-care-cost subtotal,
/// the regional-wage / budget-neutrality multiplier to the final per-unit rate, and the CoLA steps.
/// One implementation shared by every client; nothing in here varies by framework beyond its
/// constants and a client's pay structure.
///
/// All values are exact decimals.
/// </summary>
public static class RateGrossUp
{
    /// <summary>
    /// Compute everything above the staffing block and assemble the <see cref="RateBreakdown"/>.
    /// <paramref name="lines"/> is the full ordered cell list (staffing followed by the rest), which
    /// the sheet writer lays down and the UI reads back.
    /// </summary>
    public static RateBreakdown Finish(
        RateInputs inputs,
        IRateFramework framework,
        decimal directStaffing,
        decimal remoteStaffing,
        IReadOnlyList<RateLine> lines)
    {
        // A missing or non-positive day count falls back to 365, so the annual-to-daily
        // conversions never divide by zero.
        var days = inputs.DaysPerYear <= 0 ? 365m : inputs.DaysPerYear;
        var ec = inputs.TaxesAndWorkersComp + inputs.OtherBenefits;
        var employeeRelated = ec * directStaffing;

        var transportationDaily = inputs.TransportationAnnual / days;
        var programSupportDaily = inputs.ProgramSupportAnnual / days;
        var pr = inputs.GeneralAndAdministrative
               + inputs.ProgramSupport
               + inputs.UtilizationAndAbsence;

        var subtotal = directStaffing + remoteStaffing + employeeRelated
                     + transportationDaily + programSupportDaily;
        // At or above 100% program-related the gross-up would divide by zero or flip the sign, so
        // the subtotal passes through ungrossed; below that, for example a 100 subtotal with 20%
        // PR grosses up to 125.
        var gross = pr >= 1m ? subtotal : subtotal / (1m - pr);

        // Regional wage variance against this client's table, then Budget Neutrality.
        var region = RegionalVariance.RegionOf(inputs.CountyName);
        decimal? variance = null;
        decimal? preNeutrality = null;
        decimal? finalRate = null;
        var colaSteps = new List<ColaStep>();
        decimal? postCola = null;
        // A county with no wage region leaves the variance, neutrality totals and CoLA all null
        // and the step list empty.
        if (region is not null)
        {
            // Variance is the difference the region factor adds, so a factor of 1.05 on 200 gives
            // 10 and the pre-neutrality total 210.
            variance = (gross * region.Factor) - gross;
            preNeutrality = gross + variance;
            finalRate = preNeutrality * inputs.BudgetNeutralityFactor;

            // CoLA carries forward: each step's base is the previous step's result (K/L -> K/M -> K/N).
            var running = finalRate.Value;
            // Steps apply in the framework's listed order and compound, so 2% then 3% on 100 gives
            // 102 then 105.06, not 105.
            foreach (var (key, rate) in framework.Constants.ColaSteps)
            {
                var adjustment = running * rate;
                running += adjustment;
                colaSteps.Add(new ColaStep(key, rate, adjustment, running));
            }

            // With no CoLA steps configured this equals the final unit rate.
            postCola = running;
        }

        return new RateBreakdown
        {
            FrameworkKey = framework.Key,
            FrameworkVersion = framework.Constants.Version,
            Lines = lines,
            DirectStaffing = directStaffing,
            RemoteStaffing = remoteStaffing,
            EmployeeRelatedPercent = ec,
            EmployeeRelated = employeeRelated,
            TransportationAnnual = inputs.TransportationAnnual,
            TransportationDaily = transportationDaily,
            ProgramSupportDaily = programSupportDaily,
            ProgramRelatedPercent = pr,
            GrossedUpSubtotal = gross,
            CountyName = inputs.CountyName,
            Region = region,
            RegionalVarianceAmount = variance,
            DailyRateBeforeNeutrality = preNeutrality,
            BudgetNeutralityFactor = inputs.BudgetNeutralityFactor,
            FinalUnitRate = finalRate,
            ColaSteps = colaSteps,
            PostColaTotal = postCola,
        };
    }
}
