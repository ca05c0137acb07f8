/*
 * The country a person declares for the output mark: ISO 3166-1 alpha-2 codes with their English
 * names (from the ISO 3166-1 list), and the rule that AI-generated output made for someone in the
 * EU AI Act's region carries a machine-readable mark. Assigned accepts only an assigned code, in
 * any letter case; everything else reads as no country.
 */
namespace Calletec.Core.Rendering.OutputMark;

/// <summary>Declared countries, by ISO 3166-1 alpha-2 code.</summary>
public static class DeclaredCountry
{
    /// <summary>A country as the picker lists it.</summary>
    public sealed record Named(string Code, string EnglishName)
    {
        /// <summary>
        /// Returning only the English name makes a control that shows items through ToString list
        /// the country's name, where the record's generated ToString would show both properties in
        /// braces.
        /// </summary>
        public override string ToString() => EnglishName;
    }

    /// <summary>Every assigned country, by English name.</summary>
    public static IReadOnlyList<Named> Names { get; } = ByCode().Values.OrderBy(n => n.EnglishName, StringComparer.Ordinal).ToArray();

    /// <summary>
    /// Static initializers run in declaration order, so Names is built before this field is set;
    /// Names calls ByCode itself rather than reading Codes, and making it read Codes.Values would
    /// find a null field. Each ByCode call builds its own array and dictionary, so Names and Codes
    /// hold separate but equal Named instances. Keys are compared ordinally, so every lookup has to
    /// go through Normalize first: " de " becomes "DE" and is found, while a raw "de" would not be.
    /// </summary>
    private static readonly FrozenDictionary<string, Named> Codes = ByCode();

    /// <summary>The code trimmed and in capitals, or null for blank text.</summary>
    public static string? Normalize(string? code)
        => string.IsNullOrWhiteSpace(code) ? null : code.Trim().ToUpperInvariant();

    /// <summary>The normalised code when it is an assigned country; otherwise null.</summary>
    public static string? Assigned(string? code)
        => Normalize(code) is { } normal && Codes.ContainsKey(normal) ? normal : null;

    /// <summary>
    /// Assigned has already confirmed that the normalised code is a key of Codes, so the indexer
    /// here cannot miss. For example, "gb" normalises to "GB" and yields the United Kingdom entry,
    /// while "XX" or blank text yields null.
    /// </summary>
    public static Named? NamedFor(string? code) => Assigned(code) is { } assigned ? Codes[assigned] : null;

    /// <summary>
    /// The name is null for blank, unassigned or null input, and otherwise the listed English name,
    /// so "ch" gives "Switzerland".
    /// </summary>
    public static string? EnglishNameOf(string? code) => NamedFor(code)?.EnglishName;

    /// <summary>The first assigned country of the payment card, the connection and the machine's region.</summary>
    public static string? Suggest(string? paymentCard, string? connection, string? machineRegion)
        => Assigned(paymentCard) ?? Assigned(connection) ?? Assigned(machineRegion);

    /// <summary>
    /// Every key must be written as two upper-case letters: input is upper-cased by Normalize and
    /// then matched ordinally, so a lower-case key here could never be found. The array is in code
    /// order, but Names re-sorts by name with an ordinal comparer, which orders by character value.
    /// Accented first letters therefore fall after every plain letter: "Åland Islands" comes after
    /// "Zimbabwe" and ends up last. Likewise "Côte d'Ivoire" comes after "Czechia", because 'ô' has
    /// a higher value than any lower-case ASCII letter.
    /// </summary>
    private static FrozenDictionary<string, Named> ByCode() => new Named[]
    {
        new("AD", "Andorra"),
        new("AE", "United Arab Emirates"),
        new("AF", "Afghanistan"),
        new("AG", "Antigua and Barbuda"),
        new("AI", "Anguilla"),
        new("AL", "Albania"),
        new("AM", "Armenia"),
        new("AO", "Angola"),
        new("AQ", "Antarctica"),
        new("AR", "Argentina"),
        new("AS", "American Samoa"),
        new("AT", "Austria"),
        new("AU", "Australia"),
        new("AW", "Aruba"),
        new("AX", "Åland Islands"),
        new("AZ", "Azerbaijan"),
        new("BA", "Bosnia and Herzegovina"),
        new("BB", "Barbados"),
        new("BD", "Bangladesh"),
        new("BE", "Belgium"),
        new("BF", "Burkina Faso"),
        new("BG", "Bulgaria"),
        new("BH", "Bahrain"),
        new("BI", "Burundi"),
        new("BJ", "Benin"),
        new("BL", "Saint Barthélemy"),
        new("BM", "Bermuda"),
        new("BN", "Brunei Darussalam"),
        new("BO", "Bolivia"),
        new("BQ", "Bonaire, Sint Eustatius and Saba"),
        new("BR", "Brazil"),
        new("BS", "Bahamas"),
        new("BT", "Bhutan"),
        new("BV", "Bouvet Island"),
        new("BW", "Botswana"),
        new("BY", "Belarus"),
        new("BZ", "Belize"),
        new("CA", "Canada"),
        new("CC", "Cocos (Keeling) Islands"),
        new("CD", "Congo, The Democratic Republic of the"),
        new("CF", "Central African Republic"),
        new("CG", "Congo"),
        new("CH", "Switzerland"),
        new("CI", "Côte d'Ivoire"),
        new("CK", "Cook Islands"),
        new("CL", "Chile"),
        new("CM", "Cameroon"),
        new("CN", "China"),
        new("CO", "Colombia"),
        new("CR", "Costa Rica"),
        new("CU", "Cuba"),
        new("CV", "Cabo Verde"),
        new("CW", "Curaçao"),
        new("CX", "Christmas Island"),
        new("CY", "Cyprus"),
        new("CZ", "Czechia"),
        new("DE", "Germany"),
        new("DJ", "Djibouti"),
        new("DK", "Denmark"),
        new("DM", "Dominica"),
        new("DO", "Dominican Republic"),
        new("DZ", "Algeria"),
        new("EC", "Ecuador"),
        new("EE", "Estonia"),
        new("EG", "Egypt"),
        new("EH", "Western Sahara"),
        new("ER", "Eritrea"),
        new("ES", "Spain"),
        new("ET", "Ethiopia"),
        new("FI", "Finland"),
        new("FJ", "Fiji"),
        new("FK", "Falkland Islands (Malvinas)"),
        new("FM", "Micronesia, Federated States of"),
        new("FO", "Faroe Islands"),
        new("FR", "France"),
        new("GA", "Gabon"),
        new("GB", "United Kingdom"),
        new("GD", "Grenada"),
        new("GE", "Georgia"),
        new("GF", "French Guiana"),
        new("GG", "Guernsey"),
        new("GH", "Ghana"),
        new("GI", "Gibraltar"),
        new("GL", "Greenland"),
        new("GM", "Gambia"),
        new("GN", "Guinea"),
        new("GP", "Guadeloupe"),
        new("GQ", "Equatorial Guinea"),
        new("GR", "Greece"),
        new("GS", "South Georgia and the South Sandwich Islands"),
        new("GT", "Guatemala"),
        new("GU", "Guam"),
        new("GW", "Guinea-Bissau"),
        new("GY", "Guyana"),
        new("HK", "Hong Kong"),
        new("HM", "Heard Island and McDonald Islands"),
        new("HN", "Honduras"),
        new("HR", "Croatia"),
        new("HT", "Haiti"),
        new("HU", "Hungary"),
        new("ID", "Indonesia"),
        new("IE", "Ireland"),
        new("IL", "Israel"),
        new("IM", "Isle of Man"),
        new("IN", "India"),
        new("IO", "British Indian Ocean Territory"),
        new("IQ", "Iraq"),
        new("IR", "Iran"),
        new("IS", "Iceland"),
        new("IT", "Italy"),
        new("JE", "Jersey"),
        new("JM", "Jamaica"),
        new("JO", "Jordan"),
        new("JP", "Japan"),
        new("KE", "Kenya"),
        new("KG", "Kyrgyzstan"),
        new("KH", "Cambodia"),
        new("KI", "Kiribati"),
        new("KM", "Comoros"),
        new("KN", "Saint Kitts and Nevis"),
        new("KP", "North Korea"),
        new("KR", "South Korea"),
        new("KW", "Kuwait"),
        new("KY", "Cayman Islands"),
        new("KZ", "Kazakhstan"),
        new("LA", "Laos"),
        new("LB", "Lebanon"),
        new("LC", "Saint Lucia"),
        new("LI", "Liechtenstein"),
        new("LK", "Sri Lanka"),
        new("LR", "Liberia"),
        new("LS", "Lesotho"),
        new("LT", "Lithuania"),
        new("LU", "Luxembourg"),
        new("LV", "Latvia"),
        new("LY", "Libya"),
        new("MA", "Morocco"),
        new("MC", "Monaco"),
        new("MD", "Moldova"),
        new("ME", "Montenegro"),
        new("MF", "Saint Martin (French part)"),
        new("MG", "Madagascar"),
        new("MH", "Marshall Islands"),
        new("MK", "North Macedonia"),
        new("ML", "Mali"),
        new("MM", "Myanmar"),
        new("MN", "Mongolia"),
        new("MO", "Macao"),
        new("MP", "Northern Mariana Islands"),
        new("MQ", "Martinique"),
        new("MR", "Mauritania"),
        new("MS", "Montserrat"),
        new("MT", "Malta"),
        new("MU", "Mauritius"),
        new("MV", "Maldives"),
        new("MW", "Malawi"),
        new("MX", "Mexico"),
        new("MY", "Malaysia"),
        new("MZ", "Mozambique"),
        new("NA", "Namibia"),
        new("NC", "New Caledonia"),
        new("NE", "Niger"),
        new("NF", "Norfolk Island"),
        new("NG", "Nigeria"),
        new("NI", "Nicaragua"),
        new("NL", "Netherlands"),
        new("NO", "Norway"),
        new("NP", "Nepal"),
        new("NR", "Nauru"),
        new("NU", "Niue"),
        new("NZ", "New Zealand"),
        new("OM", "Oman"),
        new("PA", "Panama"),
        new("PE", "Peru"),
        new("PF", "French Polynesia"),
        new("PG", "Papua New Guinea"),
        new("PH", "Philippines"),
        new("PK", "Pakistan"),
        new("PL", "Poland"),
        new("PM", "Saint Pierre and Miquelon"),
        new("PN", "Pitcairn"),
        new("PR", "Puerto Rico"),
        new("PS", "Palestine, State of"),
        new("PT", "Portugal"),
        new("PW", "Palau"),
        new("PY", "Paraguay"),
        new("QA", "Qatar"),
        new("RE", "Réunion"),
        new("RO", "Romania"),
        new("RS", "Serbia"),
        new("RU", "Russian Federation"),
        new("RW", "Rwanda"),
        new("SA", "Saudi Arabia"),
        new("SB", "Solomon Islands"),
        new("SC", "Seychelles"),
        new("SD", "Sudan"),
        new("SE", "Sweden"),
        new("SG", "Singapore"),
        new("SH", "Saint Helena, Ascension and Tristan da Cunha"),
        new("SI", "Slovenia"),
        new("SJ", "Svalbard and Jan Mayen"),
        new("SK", "Slovakia"),
        new("SL", "Sierra Leone"),
        new("SM", "San Marino"),
        new("SN", "Senegal"),
        new("SO", "Somalia"),
        new("SR", "Suriname"),
        new("SS", "South Sudan"),
        new("ST", "Sao Tome and Principe"),
        new("SV", "El Salvador"),
        new("SX", "Sint Maarten (Dutch part)"),
        new("SY", "Syria"),
        new("SZ", "Eswatini"),
        new("TC", "Turks and Caicos Islands"),
        new("TD", "Chad"),
        new("TF", "French Southern Territories"),
        new("TG", "Togo"),
        new("TH", "Thailand"),
        new("TJ", "Tajikistan"),
        new("TK", "Tokelau"),
        new("TL", "Timor-Leste"),
        new("TM", "Turkmenistan"),
        new("TN", "Tunisia"),
        new("TO", "Tonga"),
        new("TR", "Türkiye"),
        new("TT", "Trinidad and Tobago"),
        new("TV", "Tuvalu"),
        new("TW", "Taiwan"),
        new("TZ", "Tanzania"),
        new("UA", "Ukraine"),
        new("UG", "Uganda"),
        new("UM", "United States Minor Outlying Islands"),
        new("US", "United States"),
        new("UY", "Uruguay"),
        new("UZ", "Uzbekistan"),
        new("VA", "Holy See (Vatican City State)"),
        new("VC", "Saint Vincent and the Grenadines"),
        new("VE", "Venezuela"),
        new("VG", "Virgin Islands, British"),
        new("VI", "Virgin Islands, U.S."),
        new("VN", "Vietnam"),
        new("VU", "Vanuatu"),
        new("WF", "Wallis and Futuna"),
        new("WS", "Samoa"),
        new("YE", "Yemen"),
        new("YT", "Mayotte"),
        new("ZA", "South Africa"),
        new("ZM", "Zambia"),
        new("ZW", "Zimbabwe"),
    }.ToFrozenDictionary(n => n.Code, StringComparer.Ordinal);
}

/// <summary>The region where the EU AI Act asks for AI-generated output to be marked (the EU and the EEA).</summary>
public static class EuAiActRegion
{
    /// <summary>
    /// The set holds thirty codes: the twenty-seven EU members plus IS, LI and NO for the EEA. They
    /// are compared ordinally and in capitals, matching what Normalize produces. A code added here
    /// must also appear in the ByCode list, because RequiresMarking first filters through
    /// DeclaredCountry.Assigned, and a code missing from that list would never mark anything.
    /// </summary>
    public static IReadOnlySet<string> Countries { get; } = new HashSet<string>(StringComparer.Ordinal)
    {
        "AT", "BE", "BG", "HR", "CY", "CZ", "DK", "EE", "FI", "FR", "DE", "GR", "HU", "IE", "IT", "LV", "LT", "LU", "MT", "NL", "PL", "PT", "RO", "SK", "SI", "ES", "SE", "IS", "LI", "NO",
    };

    /// <summary>
    /// Input goes through Assigned first, so case and surrounding spaces do not matter: "  fr "
    /// becomes "FR", which is in the set, so the result is true. "CH" is an assigned country but
    /// not in the region, so the result is false. "EU" is not an assigned code, and null or blank
    /// text reads as no country, so both give false. OutputMarkPolicy.Marks and
    /// EuMarkingNotice.Required both decide through this method.
    /// </summary>
    public static bool RequiresMarking(string? countryCode)
        => DeclaredCountry.Assigned(countryCode) is { } code && Countries.Contains(code);
}

/// <summary>Whether output carries the mark.</summary>
public static class OutputMarkPolicy
{
    /// <summary>Output is marked for a declared country in the region, or whenever the owner asked for it.</summary>
    public static bool Marks(string? declaredCountry, bool ownerAskedForMark)
        => ownerAskedForMark || EuAiActRegion.RequiresMarking(declaredCountry);
}

/// <summary>Whether the notice about the mark must be shown.</summary>
public static class EuMarkingNotice
{
    /// <summary>Shown for a declared country in the region until the owner acknowledges it.</summary>
    public static bool Required(string? declaredCountry, bool acknowledged)
        => !acknowledged && EuAiActRegion.RequiresMarking(declaredCountry);
}
