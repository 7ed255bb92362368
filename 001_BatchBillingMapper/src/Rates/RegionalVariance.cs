/*
 * Turns a county name into its wage region and regional-variance factor through two fixed tables
 * joined by region name: a county row names its region, and the region row holds the factor. Both
 * tables are indexed once into case-insensitive dictionaries when the class is first used.
 * RegionOf trims the input, finds the county, then follows its RegionName to the region. FactorFor
 * is RegionOf reduced to the factor, so both return null in exactly the same cases. Counties and
 * Regions expose the arrays in table order, with the Exception Rate entry first in each.
 */
namespace BatchBilling.Mapper.Rates;

/// Minnesota regional-variance wage factors, looked up through the county a rate is set for.
public static class RegionalVariance
{
    /// <summary>
    /// This text is not a key in the county table, so passing it to RegionOf or FactorFor gives
    /// null, the same as any other unmatched name.
    /// </summary>
    public const string NoCountyChosen = "Select County";

    // All thirteen wage factors.
    // Exception=1.000, Northeast=0.971, Metro=1.017, Northwest=0.954, StCloud=0.996,
    // Southwest=0.978, Mankato=1.014, Southeast=1.010, Duluth=0.977, Fargo=1.011,
    // Rochester=1.006, Lacrosse=0.976, GrandForks=1.026.
    static readonly WageRegion[] AllRegions =
    [
        new("Exception Rate",      1.000m),
        new("Northeast Region",    0.971m),
        new("Metro Region",        1.017m),
        new("Northwest Region",    0.954m),
        new("St. Cloud Region",    0.996m),
        new("Southwest Region",    0.978m),
        new("Mankato Region",      1.014m),
        new("Southeast Region",    1.010m),
        new("Duluth Region",       0.977m),
        new("Fargo Region",        1.011m),
        new("Rochester Region",    1.006m),
        new("Lacrosse Region",     0.976m),
        new("Grand Forks Region",  1.026m),
    ];

    // The Exception Rate entry, every rate county, then the tribes.
    static readonly RateCounty[] AllCounties =
    [
        new("Exception Rate",          "Exception Rate"),
        new("Aitkin",                  "Northeast Region"),
        new("Anoka",                   "Metro Region"),
        new("Becker",                  "Northwest Region"),
        new("Beltrami",                "Northwest Region"),
        new("Benton",                  "St. Cloud Region"),
        new("Big Stone",               "Southwest Region"),
        new("Blue Earth",              "Mankato Region"),
        new("Brown",                   "Southeast Region"),
        new("Carlton",                 "Duluth Region"),
        new("Carver",                  "Metro Region"),
        new("Cass",                    "Northwest Region"),
        new("Chippewa",                "Southwest Region"),
        new("Chisago",                 "Metro Region"),
        new("Clay",                    "Fargo Region"),
        new("Clearwater",              "Northwest Region"),
        new("Cook",                    "Northeast Region"),
        new("Cottonwood",              "Southwest Region"),
        new("Crow Wing",               "Northwest Region"),
        new("Dakota",                  "Metro Region"),
        new("Dodge",                   "Rochester Region"),
        new("Douglas",                 "Northwest Region"),
        new("Faribault",               "Southeast Region"),
        new("Fillmore",                "Rochester Region"),
        new("Freeborn",                "Southeast Region"),
        new("Goodhue",                 "Southeast Region"),
        new("Grant",                   "Northwest Region"),
        new("Hennepin",                "Metro Region"),
        new("Houston",                 "Lacrosse Region"),
        new("Hubbard",                 "Northwest Region"),
        new("Isanti",                  "Metro Region"),
        new("Itasca",                  "Northeast Region"),
        new("Jackson",                 "Southwest Region"),
        new("Kanabec",                 "Northeast Region"),
        new("Kandiyohi",               "Southwest Region"),
        new("Kittson",                 "Northwest Region"),
        new("Koochiching",             "Northeast Region"),
        new("Lac Qui Parle",           "Southwest Region"),
        new("Lake",                    "Northeast Region"),
        new("Lake of the Woods",       "Northwest Region"),
        new("Le Sueur",                "Metro Region"),
        new("Lincoln",                 "Southwest Region"),
        new("Lyon",                    "Southwest Region"),
        new("Mc Leod",                 "Southwest Region"),
        new("Mahnomen",                "Northwest Region"),
        new("Marshall",                "Northwest Region"),
        new("Martin",                  "Southeast Region"),
        new("Meeker",                  "Southwest Region"),
        new("Mille Lacs",              "Metro Region"),
        new("Morrison",                "Northwest Region"),
        new("Mower",                   "Southeast Region"),
        new("Murray",                  "Southwest Region"),
        new("Nicollet",                "Mankato Region"),
        new("Nobles",                  "Southwest Region"),
        new("Norman",                  "Northwest Region"),
        new("Olmsted",                 "Rochester Region"),
        new("Otter Tail",              "Northwest Region"),
        new("Pennington",              "Northwest Region"),
        new("Pine",                    "Northeast Region"),
        new("Pipestone",               "Southwest Region"),
        new("Polk",                    "Grand Forks Region"),
        new("Pope",                    "Northwest Region"),
        new("Ramsey",                  "Metro Region"),
        new("Red Lake",                "Northwest Region"),
        new("Redwood",                 "Southwest Region"),
        new("Renville",                "Southwest Region"),
        new("Rice",                    "Southeast Region"),
        new("Rock",                    "Southwest Region"),
        new("Roseau",                  "Northwest Region"),
        new("St. Louis",               "Duluth Region"),
        new("Scott",                   "Metro Region"),
        new("Sherburne",               "Metro Region"),
        new("Sibley",                  "Metro Region"),
        new("Stearns",                 "St. Cloud Region"),
        new("Steele",                  "Southeast Region"),
        new("Stevens",                 "Northwest Region"),
        new("Swift",                   "Southwest Region"),
        new("Todd",                    "Northwest Region"),
        new("Traverse",                "Northwest Region"),
        new("Wabasha",                 "Rochester Region"),
        new("Wadena",                  "Northwest Region"),
        new("Waseca",                  "Southeast Region"),
        new("Washington",              "Metro Region"),
        new("Watonwan",                "Southeast Region"),
        new("Wilkin",                  "Northwest Region"),
        new("Winona",                  "Southeast Region"),
        new("Wright",                  "Metro Region"),
        new("Yellow Medicine",         "Southwest Region"),
        new("Leech Lake Tribe",        "Northwest Region"),
        new("White Earth Tribe",       "Northwest Region"),
        new("Upper Sioux Tribe",       "Southwest Region"),
        new("Shakopee Tribe",          "Metro Region"),
        new("Lower Sioux Tribe",       "Southwest Region"),
        new("Mille Lacs Band Tribe",   "Metro Region"),
        new("Bois Forte Tribe",        "Northeast Region"),
        new("Fond du Lac Tribe",       "Duluth Region"),
        new("Red Lake Tribe",          "Northwest Region"),
        new("Grand Portage Tribe",     "Northeast Region"),
        new("Prairie Island Tribe",    "Southeast Region"),
    ];

    /// <summary>
    /// Static field initializers run in textual order, so this and the next dictionary must stay
    /// below the two arrays; moved above them, ToDictionary would see null and class initialization
    /// would throw. Region names are compared ignoring case, and every RegionName used in the
    /// county table must appear here, spelled the same apart from case, or that county resolves to
    /// null. ToDictionary throws on a duplicate key, so two regions whose names differ only by case
    /// would make the class fail to initialize.
    /// </summary>
    static readonly Dictionary<string, WageRegion> RegionsByName =
        AllRegions.ToDictionary(r => r.Name, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// County lookups ignore case, so "hennepin" and "HENNEPIN" both find Hennepin, but inner
    /// spacing and punctuation must match exactly: "McLeod" does not find "Mc Leod", and "St Louis"
    /// does not find "St. Louis". As with regions, two county names differing only by case would
    /// throw when the class is initialized.
    /// </summary>
    static readonly Dictionary<string, RateCounty> CountiesByName =
        AllCounties.ToDictionary(c => c.Name, StringComparer.OrdinalIgnoreCase);

    /// Every rate county, the Exception Rate entry included, for the County selector.
    public static IReadOnlyList<RateCounty> Counties => AllCounties;

    /// The thirteen wage regions.
    public static IReadOnlyList<WageRegion> Regions => AllRegions;

    /// Region for a chosen county name, or null when unmatched.
    public static WageRegion? RegionOf(string countyName)
    {
        // Null, empty and whitespace-only names return null here; this guard is what lets the next
        // line call Trim without a null check.
        if (string.IsNullOrWhiteSpace(countyName)) return null;
        // Only leading and trailing whitespace is removed before the lookup. A name resolves in
        // two steps, and a failure at either step gives null. For example, "  Olmsted " trims to
        // "Olmsted", whose row names "Rochester Region", whose factor is 1.006, so FactorFor
        // returns 1.006. "Exception Rate" maps to itself and yields 1.000.
        return CountiesByName.TryGetValue(countyName.Trim(), out var county)
               && RegionsByName.TryGetValue(county.RegionName, out var r)
                   ? r : null;
    }

    /// Regional-variance factor for a chosen county name, or null when no match.
    public static decimal? FactorFor(string countyName) => RegionOf(countyName)?.Factor;
}
