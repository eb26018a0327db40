/*
 * Holds a fixed list of countries with their calling codes and converts between a country plus a
 * locally written number and one digit string that starts with the dial code. Join builds that
 * string and Split takes it apart again, choosing the longest code that prefixes it, so a number
 * joined with Uganda splits back to Uganda and the same national digits. Split does not clean its
 * input, so it expects strings shaped like Join's output. The file also declares two records, one
 * holding the option lists for client forms and one naming a level of the geographic hierarchy.
 */
namespace Landedex.Core;

/// <summary>
/// Phone-country data: the dial code splits and joins an international number.
/// </summary>
public static class Countries
{
    /// <summary>Countries with their calling codes; the first is the default.</summary>
    public static readonly IReadOnlyList<Country> All =
    [
        new("UG", "Uganda", "256"), new("KE", "Kenya", "254"), new("TZ", "Tanzania", "255"),
        new("RW", "Rwanda", "250"), new("BI", "Burundi", "257"), new("SS", "South Sudan", "211"),
        new("CD", "DR Congo", "243"), new("AF", "Afghanistan", "93"), new("AL", "Albania", "355"),
        new("DZ", "Algeria", "213"), new("AD", "Andorra", "376"), new("AO", "Angola", "244"),
        new("AR", "Argentina", "54"), new("AM", "Armenia", "374"), new("AU", "Australia", "61"),
        new("AT", "Austria", "43"), new("AZ", "Azerbaijan", "994"), new("BH", "Bahrain", "973"),
        new("BD", "Bangladesh", "880"), new("BY", "Belarus", "375"), new("BE", "Belgium", "32"),
        new("BO", "Bolivia", "591"), new("BA", "Bosnia and Herzegovina", "387"), new("BR", "Brazil", "55"),
        new("BG", "Bulgaria", "359"), new("BF", "Burkina Faso", "226"), new("KH", "Cambodia", "855"),
        new("CM", "Cameroon", "237"), new("CA", "Canada", "1"), new("CL", "Chile", "56"),
        new("CN", "China", "86"), new("CO", "Colombia", "57"), new("CR", "Costa Rica", "506"),
        new("HR", "Croatia", "385"), new("CU", "Cuba", "53"), new("CY", "Cyprus", "357"),
        new("CZ", "Czechia", "420"), new("DK", "Denmark", "45"), new("EG", "Egypt", "20"),
        new("SV", "El Salvador", "503"), new("EE", "Estonia", "372"), new("ET", "Ethiopia", "251"),
        new("FI", "Finland", "358"), new("FR", "France", "33"), new("GE", "Georgia", "995"),
        new("DE", "Germany", "49"), new("GH", "Ghana", "233"), new("GR", "Greece", "30"),
        new("GT", "Guatemala", "502"), new("HN", "Honduras", "504"), new("HU", "Hungary", "36"),
        new("IS", "Iceland", "354"), new("IN", "India", "91"), new("ID", "Indonesia", "62"),
        new("IR", "Iran", "98"), new("IQ", "Iraq", "964"), new("IE", "Ireland", "353"),
        new("IL", "Israel", "972"), new("IT", "Italy", "39"), new("JP", "Japan", "81"),
        new("JO", "Jordan", "962"), new("KW", "Kuwait", "965"), new("KG", "Kyrgyzstan", "996"),
        new("LV", "Latvia", "371"), new("LB", "Lebanon", "961"), new("LY", "Libya", "218"),
        new("LT", "Lithuania", "370"), new("LU", "Luxembourg", "352"), new("MY", "Malaysia", "60"),
        new("MX", "Mexico", "52"), new("MD", "Moldova", "373"), new("MC", "Monaco", "377"),
        new("MN", "Mongolia", "976"), new("MA", "Morocco", "212"), new("MZ", "Mozambique", "258"),
        new("NP", "Nepal", "977"), new("NL", "Netherlands", "31"), new("NZ", "New Zealand", "64"),
        new("NI", "Nicaragua", "505"), new("NG", "Nigeria", "234"), new("MK", "North Macedonia", "389"),
        new("NO", "Norway", "47"), new("PK", "Pakistan", "92"), new("PA", "Panama", "507"),
        new("PY", "Paraguay", "595"), new("PE", "Peru", "51"), new("PH", "Philippines", "63"),
        new("PL", "Poland", "48"), new("PT", "Portugal", "351"), new("QA", "Qatar", "974"),
        new("RO", "Romania", "40"), new("RU", "Russia", "7"), new("SA", "Saudi Arabia", "966"),
        new("SN", "Senegal", "221"), new("RS", "Serbia", "381"), new("SG", "Singapore", "65"),
        new("SK", "Slovakia", "421"), new("SI", "Slovenia", "386"), new("ZA", "South Africa", "27"),
        new("KR", "South Korea", "82"), new("ES", "Spain", "34"), new("LK", "Sri Lanka", "94"),
        new("SE", "Sweden", "46"), new("CH", "Switzerland", "41"), new("TW", "Taiwan", "886"),
        new("TH", "Thailand", "66"), new("TR", "Turkey", "90"), new("UA", "Ukraine", "380"),
        new("AE", "United Arab Emirates", "971"), new("GB", "United Kingdom", "44"),
        new("US", "United States", "1"), new("UY", "Uruguay", "598"), new("UZ", "Uzbekistan", "998"),
        new("VE", "Venezuela", "58"), new("VN", "Vietnam", "84"), new("YE", "Yemen", "967"),
        new("ZM", "Zambia", "260"), new("ZW", "Zimbabwe", "263"),
    ];

    /// <summary>Prefix the dial code to the national digits (leading zeros removed).</summary>
    public static string Join(Country country, string national)
    {
        // Keeps only characters that char.IsDigit accepts, which drops spaces, dashes, brackets
        // and a leading plus. It then strips leading zeros, which removes a local trunk zero. For
        // example, "0772 123-456" becomes "0772123456" and then "772123456". Because char.IsDigit
        // also accepts decimal digits from other scripts, such digits pass through unchanged.
        var digits = new string(national.Where(char.IsDigit).ToArray()).TrimStart('0');
        // Returns an empty string instead of a bare dial code when no significant digit remains,
        // which happens for empty, all-zero or digit-free input. The result has no plus sign. For
        // example, Uganda ("256") with "772123456" gives "256772123456", and Split then recognises
        // the "256" prefix and returns "772123456" as the remainder. When codes are equally long,
        // MaxBy keeps the first match in list order. Canada and the United States share "1", so
        // Split returns Canada, which comes first in the list.
        return digits.Length == 0 ? "" : country.Code + digits;
    }

    /// <summary>
    /// The country a full number starts with and the national remainder;
    /// defaults to Uganda when nothing matches. Prefer the longest prefix
    /// so the split matches the join.
    /// </summary>
    public static (Country Country, string Number) Split(string number) =>
        All.Where(c => number.StartsWith(c.Code, StringComparison.Ordinal))
            .MaxBy(c => c.Code.Length) is { } c
            ? (c, number[c.Code.Length..])
            : (All[0], number);
}

/// <summary>Selectable options for the client forms.</summary>
public sealed record ClientTemplate(
    IReadOnlyList<Option> Offices,
    IReadOnlyList<Option> Staff,
    IReadOnlyList<Option> Genders,
    IReadOnlyList<Option> SourcesOfIncome,
    IReadOnlyList<Option> MaritalStatuses,
    IReadOnlyList<Option> DocumentTypes,
    IReadOnlyList<Option> BusinessLines,
    IReadOnlyList<Option> KinRelationships,
    IReadOnlyList<Option> KinGenders,
    IReadOnlyList<Option> KinProfessions,
    IReadOnlyList<Option> KinMaritalStatuses);

/// <summary>One level of the geographic hierarchy.</summary>
public sealed record AdministrativeLevel(int Level, string Label);
