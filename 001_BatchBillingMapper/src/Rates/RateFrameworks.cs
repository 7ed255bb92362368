namespace BatchBilling.Mapper.Rates;

/// <summary>
/// The set of rate frameworks known to the calculator, and how to pick the
/// one that governs a calculation.
/// </summary>
public static class RateFrameworks
{
    /// <summary>
    /// Every framework version this calculator knows how to apply. A new
    /// <see cref="FrameworkConstants"/> value is one new array entry here,
    /// not a change to the calculation code itself.
    /// </summary>
    static readonly IRateFramework[] Registered =
    [
        new CorporateBasicFramework(FrameworkConstants.April2026),
    ];

    /// <summary>Every registered framework.</summary>
    public static IReadOnlyList<IRateFramework> All { get => Registered; }

    /// <summary>The framework used when no key matches.</summary>
    public static IRateFramework Default { get => Registered[0]; }

    /// <summary>
    /// The registered framework whose key matches <paramref name="key"/>
    /// (case-insensitive), or null if the key is null or unknown.
    /// </summary>
    public static IRateFramework? Find(string? key)
        => key is null
            ? null
            : Registered.FirstOrDefault(f => string.Equals(f.Key, key, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Builds the rate breakdown with the framework named by the inputs,
    /// falling back to <see cref="Default"/>.
    /// </summary>
    public static RateBreakdown Build(RateInputs inputs)
        => (Find(inputs.FrameworkKey) ?? Default).Build(inputs);
}
