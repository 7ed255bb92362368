namespace BatchBilling.Mapper.Rates;

/// Minnesota wage-rate region and its regional-variance factor.
public sealed record WageRegion(string Name, decimal Factor);

/// Minnesota county name and the wage-rate region it belongs to.
public sealed record RateCounty(string Name, string RegionName);
