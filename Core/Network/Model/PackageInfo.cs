/*
 * Holds the settings of a terminal package in one flat object: server endpoint, login options,
 * credentials, FTP, SMTP, job archiving, job preview and license notices. Nullable properties stay
 * null when absent from the JSON, while non-nullable ones fall back to zero, false or the enum's
 * default value. Only LoginMethodDefault has a converter, so it is written as the enum member name
 * while the other enums are written as numbers.
 */
using Core.Core;
using Core.Database.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Core.Network.Model
{
    public class PackageInfo
    {
        public string PackageUrl { get; set; }
        public string TerminalId { get; set; }
        
        /// <summary>
        /// Non-nullable, so a missing value reads as 0 rather than null.
        /// </summary>
        public int PrinterId { get; set; }
        
        /// <summary>
        /// Being a ushort, the port is limited to 0 through 65535, and a value outside that range
        /// fails deserialization.
        /// </summary>
        public ushort FtpServerPort { get; set; }
        
        /// <summary>
        /// The login flags are independent booleans, and nothing here stops several or none of them
        /// from being set.
        /// </summary>
        public bool LoginIdCardRequired { get; set; }
        public bool LoginByPin { get; set; }
        public bool LoginByIdCard { get; set; }
        public bool LoginByPass { get; set; }
        
        /// <summary>
        /// Nullable, unlike FtpServerPort, so an absent server port can be told apart from 0.
        /// </summary>
        public int? ServerPort { get; set; }
        
        public string? Currency { get; set; }
        
        public decimal? Precision { get; set; }
        
        public bool? ProjectsEnabled { get; set; }
        
        public bool? PrintWithoutProjectsEnabled { get; set; }
        
        public bool? ScanWithoutProjectsEnabled { get; set; }
        
        public string? Lang { get; set; }
        
        public string? ClientId { get; set; }
        
        public string? Secret { get; set; }
        
        public string? Scope { get; set; }
        
        public string? ServerScheme { get; set; }
        
        public string? ServerName { get; set; }
        
        public string? Version { get; set; }

        public bool FtpServerEnabled { get; set; }

        public string? FtpUsername { get; set; }

        public string? FtpPassword { get; set; }

        /// <summary>
        /// Nested SMTP settings; null when the JSON has no smtp object.
        /// </summary>
        public TerminalSmtpConfiguration? Smtp { get; set; }

        public bool? PrintAllAfterLogin { get; set; }

        public bool? AlwaysDisplayPrice { get; set; }

        public bool GuestLogin { get; set; }

        public int GuestScreen { get; set; }

        public string? LogoUrl { get; set; }

        public bool LangSelection { get; set; }

        public string? ThemeId { get; set; }

        public string? AdminPin { get; set; }

        public string? AdminUsername { get; set; }

        public string? AdminPassword { get; set; }

        public bool DisplayNumericKeypad { get; set; }

        /// <summary>
        /// Null means no level was sent, which is distinct from any member of TerminalLogLevel.
        /// </summary>
        public TerminalLogLevel? LogLevel { get; set; }

        public bool FaxPresent { get; set; }

        public bool LocalSpool { get; set; }

        public bool LocalFollowMe { get; set; }

        public int LocalDeleteTimeout { get; set; }

        public int GuiIdleTimeout { get; set; }

        public bool IdleLogout { get; set; }

        public bool ReportProblem { get; set; }

        public bool OfflineLogin { get; set; }

        public bool UserInfoSynchronization { get; set; }

        public int UserInfoSynchronizationInterval { get; set; }

        public int UserStoreTimeout { get; set; }
        
        public bool JobArchiving { get; set; }

        public int JobsArchRange { get; set; }

        public JobArchivingConnector JobsArchFormat { get; set; }

        public int JobsArchResolution { get; set; }

        public string? ServerCertificate { get; set; }
        public string? ServerCertificateAuthority { get; set; }

        public AccountingMode AccountingMode { get; set; }

        /// <summary>
        /// StringEnumConverter writes the member name instead of its number, and it accepts either
        /// form when reading.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public LoginMethodDefault LoginMethodDefault { get; set; }

        public string? LicenseSpecialEdition { get; set; }
        public string? LicenseWarning { get; set; }

        public bool KeepPrintingAfterLogout { get; set; }
        public bool DiscardJobs { get; set; }

        public bool JobPreviewEnabled { get; set; }
        public int JobPreviewPages { get; set; }

        public bool MultipleDomains { get; set; }
        
        /// <summary>
        /// Null when the JSON carries no customOptions object.
        /// </summary>
        public CustomOptions? CustomOptions { get; set; }
    }
}
