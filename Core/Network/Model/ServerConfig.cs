using Newtonsoft.Json;

namespace Core.Network.Model;

/// <summary>
/// Sections set with new() are not null when missing from the JSON. The nullable sections can be
/// null and are read with ?. when building package info.
/// </summary>
public class ServerConfig
{
    [JsonProperty("version")]
    public string? Version { get; set; }

    [JsonProperty("locale")]
    public LocaleConfig Locale { get; set; } = new();

    [JsonProperty("network")]
    public NetworkConfig Network { get; set; } = new();

    [JsonProperty("personalization")]
    public PersonalizationConfig Personalization { get; set; } = new();

    [JsonProperty("projects")]
    public ProjectsConfig Projects { get; set; } = new();

    [JsonProperty("printers")]
    public PrintersConfig Printers { get; set; } = new();

    [JsonProperty("accounting")]
    public AccountingConfig Accounting { get; set; } = new();

    [JsonProperty("mobile")]
    public MobileConfig Mobile { get; set; } = new();

    [JsonProperty("jobArchiving")]
    public JobArchivingConfig? JobArchiving { get; set; }

    [JsonProperty("jobs")]
    public JobsConfig? Jobs { get; set; }

    [JsonProperty("users")]
    public UsersConfig? Users { get; set; }

    [JsonProperty("logLevel")]
    public LogLevelConfig? LogLevel { get; set; }

    [JsonProperty("license")]
    public License? License { get; set; }

    /// <summary>
    /// This field and serverCertificateAuthority are in the global masked field list, so logged
    /// JSON hides them.
    /// </summary>
    [JsonProperty("serverCertificate")]
    public string? ServerCertificate { get; set; }

    [JsonProperty("serverCertificateAuthority")]
    public string? ServerCertificateAuthority { get; set; }

    public class LocaleConfig
    {
        [JsonProperty("currency")]
        public string? Currency { get; set; }

        [JsonProperty("currencyPrecision")]
        public decimal? CurrencyPrecision { get; set; }

        [JsonProperty("lang")]
        public string? Lang { get; set; }
    }

    public class NetworkConfig
    {
        [JsonProperty("webServerPort")]
        public int? WebServerPort { get; set; }
    }

    public class PersonalizationConfig
    {
        [JsonProperty("terminalLogoUrl")]
        public string? TerminalLogoUrl { get; set; }

        [JsonProperty("terminalThemeId")]
        public string? TerminalThemeId { get; set; }
    }

    public class ProjectsConfig
    {
        [JsonProperty("enabled")]
        public bool? Enabled { get; set; }

        [JsonProperty("allowNoProject")]
        public bool? AllowNoProject { get; set; }

        [JsonProperty("scanWithoutProjects")]
        public bool? ScanWithoutProjects { get; set; }
    }

    public class PrintersConfig
    {
        [JsonProperty("printAllAfterLogin")]
        public bool? PrintAllAfterLogin { get; set; }

        [JsonProperty("alwaysDisplayPrice")]
        public bool? AlwaysDisplayPrice { get; set; }

        [JsonProperty("enableProblemReporting")]
        public bool? EnableProblemReporting { get; set; }

        [JsonProperty("keepPrintingAfterLogout")]
        public bool? KeepPrintingAfterLogout { get; set; }
    }

    public class AccountingConfig
    {
        /// <summary>
        /// Not nullable, so a missing mode reads as CostCenter (0).
        /// </summary>
        [JsonProperty("mode")]
        public AccountingMode Mode { get; set; }
    }

    public class MobileConfig
    {
        [JsonProperty("enabled")]
        public bool? Enabled { get; set; }

        [JsonProperty("allowPrintersLogin")]
        public bool? AllowPrintersLogin { get; set; }

        [JsonProperty("mobileUnlockUrl")]
        public string? MobileUnlockUrl { get; set; }
    }

    public class JobArchivingConfig
    {
        [JsonProperty("enabled")]
        public bool? Enabled { get; set; }

        /// <summary>
        /// Free text mapped to JobArchivingConnector. Unknown text falls back to None.
        /// </summary>
        [JsonProperty("connector")]
        public string? Connector { get; set; }

        /// <summary>
        /// When null, package info uses a page range of 1 and a resolution of 72.
        /// </summary>
        [JsonProperty("pageRange")]
        public int? PageRange { get; set; }

        [JsonProperty("resolution")]
        public int? Resolution { get; set; }
    }

    public class JobsConfig
    {
        [JsonProperty("preview")]
        public PreviewConfig? Preview { get; set; }
    }

    public class PreviewConfig
    {
        [JsonProperty("enabled")]
        public bool? Enabled { get; set; }

        /// <summary>
        /// When null, package info uses 1 preview page.
        /// </summary>
        [JsonProperty("pages")]
        public int? Pages { get; set; }
    }

    public class UsersConfig
    {
        [JsonProperty("multipleDomains")]
        public bool? MultipleDomains { get; set; }
    }

    public class LogLevelConfig
    {
        /// <summary>
        /// Null maps to the terminal's Info level.
        /// </summary>
        [JsonProperty("minimumLevel")]
        public FennoNoLogLevel? MinimumLevel { get; set; }
    }
}
