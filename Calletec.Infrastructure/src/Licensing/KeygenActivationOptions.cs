/*
 * Resolves where and as whom activation requests go, from four environment variables with a
 * default for each. FromEnvironment reads every variable once. The endpoint goes through
 * ResolveBaseUrl, account and product through NonEmptyOr, and the policy is taken as it stands,
 * untrimmed. The resulting immutable record never sets Timeout from the environment, so it always
 * keeps 30 seconds, and IsConfigured says whether a request can be attempted at all.
 */
namespace Calletec.Infrastructure.Licensing;

/// <summary>
/// Where and as whom the Verify &amp; Activate action talks to the activation service. An empty
/// <see cref="BaseUrl"/> leaves activation unconfigured.
/// </summary>
public sealed record KeygenActivationOptions
{
    /// <summary>The environment variable overriding <see cref="BaseUrl"/>; set but empty disables activation.</summary>
    public const string BaseUrlEnvVar = "CALLETEC_ACTIVATION_URL";

    /// <summary>The environment variable overriding <see cref="Account"/>.</summary>
    public const string AccountEnvVar = "CALLETEC_ACTIVATION_ACCOUNT";

    /// <summary>The environment variable overriding <see cref="Product"/>.</summary>
    public const string ProductEnvVar = "CALLETEC_ACTIVATION_PRODUCT";

    /// <summary>The environment variable supplying <see cref="Policy"/>.</summary>
    public const string PolicyEnvVar = "CALLETEC_ACTIVATION_POLICY";

    /// <summary>The activation service's default endpoint.</summary>
    public const string DefaultBaseUrl = "https://api.keygen.sh";

    /// <summary>The default account at the activation service.</summary>
    public const string DefaultAccount = "YOUR_KEYGEN_ACCOUNT_ID";

    /// <summary>The default product at the activation service.</summary>
    public const string DefaultProduct = "YOUR_KEYGEN_PRODUCT_ID";

    /// <summary>The activation service API version requested.</summary>
    public const string KeygenApiVersion = "1.7";

    /// <summary>The service endpoint, or <see langword="null"/> when activation is disabled.</summary>
    public string? BaseUrl { get; init; } = DefaultBaseUrl;

    /// <summary>The account at the activation service.</summary>
    public string Account { get; init; } = DefaultAccount;

    /// <summary>The product at the activation service.</summary>
    public string Product { get; init; } = DefaultProduct;

    /// <summary>The policy at the activation service, or empty when none is named.</summary>
    public string Policy { get; init; } = string.Empty;

    /// <summary>How long a single activation request may take.</summary>
    public TimeSpan Timeout { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>Whether an endpoint is set, so activation can be attempted.</summary>
    public bool IsConfigured => !string.IsNullOrWhiteSpace(BaseUrl);

    /// <summary>The options read from the environment, defaulting each unset value.</summary>
    /// <returns>The resolved options.</returns>
    public static KeygenActivationOptions FromEnvironment() => new()
    {
        BaseUrl = ResolveBaseUrl(Environment.GetEnvironmentVariable(BaseUrlEnvVar)),
        Account = NonEmptyOr(Environment.GetEnvironmentVariable(AccountEnvVar), DefaultAccount),
        Product = NonEmptyOr(Environment.GetEnvironmentVariable(ProductEnvVar), DefaultProduct),
        Policy = Environment.GetEnvironmentVariable(PolicyEnvVar) ?? string.Empty,
    };

    // Unset keeps the default endpoint; set but blank switches activation off.
    private static string? ResolveBaseUrl(string? value)
    {
        // Null means the variable is unset, which is different from set to blank; only a set but
        // blank value disables activation.
        if (value is null)
        {
            return DefaultBaseUrl;
        }

        // For example, an unset variable yields DefaultBaseUrl, while "  " yields null and
        // IsConfigured becomes false; any other text is used as the endpoint without trimming or
        // validation.
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }

    /// <summary>
    /// Unlike the endpoint, a blank account or product never disables activation; an empty account
    /// variable still yields DefaultAccount.
    /// </summary>
    private static string NonEmptyOr(string? value, string fallback) =>
        string.IsNullOrWhiteSpace(value) ? fallback : value;
}
