namespace BatchBilling.Mapper.Rates;

/// <summary>One version of a rate framework: its constants and the calculation over them.</summary>
public interface IRateFramework
{
    string Key { get; }
    string DisplayName { get; }
    FrameworkConstants Constants { get; }
    RateBreakdown Build(RateInputs inputs);
}
