/*
 * Builds terminal settings and sends requests to one terminal over a TCP connection that is opened
 * lazily and then reused. Every public method except Dispose first calls ConnectAsync, which
 * creates the connection only while none is held. Dispose(bool) clears the connection, so the next
 * call reconnects. RefreshConfigAsync fills a PackageInfo from the terminal model, the package and
 * the server config, and lets the subclass adjust it before sending. The other methods send an op
 * code with a payload and then read a typed reply, copy the log into a caller's stream, or read
 * nothing back.
 */
#nullable enable
using System;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Core.Controllers.DTOs;
using Core.Core;
using Core.Database.Model;
using Core.Network.Model;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace Core.Network;



/// <summary>
/// Subclasses supply the terminal-specific changes to the settings and may supply a derived
/// PackageInfo type.
/// </summary>
public abstract class TcpProvider : IDisposable
{
    
    protected readonly Terminal Terminal;
    /// <summary>
    /// Null until the first ConnectAsync, and null again after Dispose(bool); the methods below
    /// rely on ConnectAsync having set it.
    /// </summary>
    protected TcpConnection? Connection;

    /// <summary>
    /// Runs after the default values are filled in, so anything the subclass writes here replaces
    /// those defaults.
    /// </summary>
    protected abstract Task ModifyPackageInfoAsync(PackageManager packageManager, PackageInfo packageInfo);

    protected TcpProvider(Terminal terminal)
    {
        
        Terminal = terminal;
    }

    protected async Task ConnectAsync(CancellationToken ct)
    {
        // The existing connection is kept, so the token passed on the first connect is the one
        // given to TcpConnection; tokens passed by later calls never reach it.
        if (Connection != null) return;
        Connection = new TcpConnection(Terminal, 30000, ct);
        await Connection.Connect();
    }

    /// <summary>
    /// A subclass can return a derived type so that ModifyPackageInfoAsync can set extra fields on
    /// the same object.
    /// </summary>
    protected virtual PackageInfo CreatePackageInfo()
    {
        return new PackageInfo();
    }

    public async Task RefreshConfigAsync(PackageManager packageManager, bool force, CancellationToken ct)
    {
        await ConnectAsync(ct);
        var packageInfo = CreatePackageInfo();
        // The defaults must be set before the subclass hook runs; in the reverse order the
        // defaults would overwrite the subclass's values.
        await SetPackageInfoDefaultValuesAsync(packageManager, packageInfo);
        await ModifyPackageInfoAsync(packageManager, packageInfo);
        // HasResponse is false, so the task completes once the message is sent and no reply is
        // read.
        await Connection!.SendMsg(new Msg
        {
            OpCode = OpCode.RefreshConfig,
            Data = new RefreshConfigDto
            {
                Force = force,
                PackageInfo = packageInfo,
            },
            HasResponse = false,
        });
    }

    private async Task SetPackageInfoDefaultValuesAsync(PackageManager packageManager, PackageInfo packageInfo)
    {
        var package = await packageManager.GetPackageAsync();
        packageInfo.PackageUrl = (new UriBuilder(Terminal.TerminalModel.PackageUrl)
        {
            Port = new Uri(package.FennoNoUrl).Port
        }).ToString();
        var serverConfig = packageManager.ServerConfigStore.ServerConfig;
        packageInfo.TerminalId = Terminal.Id;
        packageInfo.PrinterId = Terminal.TerminalModel.PrinterId;
        packageInfo.IdleLogout = Terminal.TerminalModel.IdleTimeout > 0;
        packageInfo.GuiIdleTimeout = Terminal.TerminalModel.IdleTimeout;

        // True for every login method other than Simple.
        packageInfo.LoginIdCardRequired = Terminal.TerminalModel.LoginMethod != TerminalLoginMethod.Simple;
        // && binds tighter than ||. For example, CardPin gives LoginByPin true, while Simple gives
        // it only when the Pin flag is set.
        packageInfo.LoginByPin = Terminal.TerminalModel.LoginMethod == TerminalLoginMethod.Simple
            && Terminal.TerminalModel.LoginMethodSimple.HasFlag(TerminalSimpleLoginMethods.Pin) ||
            Terminal.TerminalModel.LoginMethod == TerminalLoginMethod.CardPin;
        // Card login by itself is only possible in Simple mode with the Card flag set.
        packageInfo.LoginByIdCard = Terminal.TerminalModel.LoginMethod == TerminalLoginMethod.Simple
            && Terminal.TerminalModel.LoginMethodSimple.HasFlag(TerminalSimpleLoginMethods.Card);
        // With CardPass, LoginByPass is true and LoginIdCardRequired is also true.
        packageInfo.LoginByPass = Terminal.TerminalModel.LoginMethod == TerminalLoginMethod.Simple
            && Terminal.TerminalModel.LoginMethodSimple.HasFlag(TerminalSimpleLoginMethods.Pwd) ||
            Terminal.TerminalModel.LoginMethod == TerminalLoginMethod.CardPass;

        packageInfo.Currency = serverConfig.Locale.Currency;
        packageInfo.Precision = serverConfig.Locale.CurrencyPrecision;
        packageInfo.Lang = serverConfig.Locale.Lang;

        packageInfo.ClientId = package.ClientId;
        packageInfo.Secret = package.Secret;
        packageInfo.Scope = package.Scope;

        // The scheme comes from the rebuilt terminal URL, not from the package URL that supplied
        // the port.
        packageInfo.ServerScheme = new Uri(packageInfo.PackageUrl).Scheme;
        packageInfo.ServerName = Terminal.TerminalModel.ServerAddress;
        packageInfo.ServerPort = serverConfig.Network.WebServerPort;
        packageInfo.Version = serverConfig.Version;
        packageInfo.Smtp = Terminal.TerminalModel.Smtp;
        packageInfo.LogoUrl = serverConfig.Personalization.TerminalLogoUrl;
        packageInfo.LangSelection = Terminal.TerminalModel.LanguageSelection;
        packageInfo.ThemeId = serverConfig.Personalization.TerminalThemeId;
        packageInfo.AdminUsername = Terminal.TerminalModel.AdminUsername;
        packageInfo.AdminPassword = Terminal.TerminalModel.AdminPassword;
        packageInfo.DisplayNumericKeypad = Terminal.TerminalModel.NumericKeyboard;
        packageInfo.FaxPresent = Terminal.TerminalModel.FaxModule;
        packageInfo.ProjectsEnabled = serverConfig.Projects.Enabled;
        packageInfo.PrintWithoutProjectsEnabled = serverConfig.Projects.AllowNoProject;
        packageInfo.ScanWithoutProjectsEnabled = serverConfig.Projects.ScanWithoutProjects;
        packageInfo.PrintAllAfterLogin = serverConfig.Printers.PrintAllAfterLogin;
        packageInfo.AlwaysDisplayPrice = serverConfig.Printers.AlwaysDisplayPrice;
        // Equals is ordinal and case-sensitive, so any value other than exactly "false" turns
        // guest login on, including "False".
        packageInfo.GuestLogin = !Terminal.TerminalModel.GuestLogin.Equals("false");
        packageInfo.GuestScreen = ParseGuestScreen(Terminal.TerminalModel.GuestLoginScreen);
        packageInfo.LocalSpool = Terminal.TerminalModel.LocalSpool.Enabled;
        packageInfo.LocalFollowMe = Terminal.TerminalModel.LocalSpool.FollowMe;
        packageInfo.LocalDeleteTimeout = Terminal.TerminalModel.LocalSpool.DeleteTimeout;
        // Each missing optional setting from here on falls back to a fixed default, such as off,
        // page range 1 or 72 resolution.
        packageInfo.ReportProblem = serverConfig.Printers.EnableProblemReporting ?? false;
        packageInfo.JobArchiving = serverConfig.JobArchiving?.Enabled ?? false;
        packageInfo.JobsArchFormat = ParseArchivingFormat(serverConfig.JobArchiving?.Connector);
        packageInfo.JobsArchRange = serverConfig.JobArchiving?.PageRange ?? 1;
        packageInfo.JobsArchResolution = serverConfig.JobArchiving?.Resolution ?? 72;
        packageInfo.OfflineLogin = Terminal.TerminalModel.OfflineLogin.Enabled ?? false;
        // Without a configured value this defaults to 259200 seconds.
        packageInfo.UserStoreTimeout = Terminal.TerminalModel.OfflineLogin.DeleteTimeout ?? (int) TimeSpan.FromDays(3).TotalSeconds; //Store index for 72h
        packageInfo.UserInfoSynchronization = Terminal.TerminalModel.OfflineLogin.Sync.Enabled ?? false;
        packageInfo.UserInfoSynchronizationInterval = Terminal.TerminalModel.OfflineLogin.Sync.SyncInterval ?? 60;
        packageInfo.ServerCertificate = serverConfig.ServerCertificate;
        packageInfo.ServerCertificateAuthority = serverConfig.ServerCertificateAuthority;
        packageInfo.LogLevel = ParseLogLevel(serverConfig.LogLevel?.MinimumLevel);
        packageInfo.AccountingMode = serverConfig.Accounting.Mode;
        packageInfo.LoginMethodDefault = Terminal.TerminalModel.LoginMethodDefault;
        packageInfo.LicenseSpecialEdition = serverConfig.License?.SpecialEdition;
        packageInfo.LicenseWarning = serverConfig.License?.Warning;
        packageInfo.KeepPrintingAfterLogout = serverConfig.Printers.KeepPrintingAfterLogout ?? false;
        packageInfo.JobPreviewEnabled = serverConfig.Jobs?.Preview?.Enabled ?? false;
        packageInfo.JobPreviewPages = serverConfig.Jobs?.Preview?.Pages ?? 1;
        packageInfo.MultipleDomains = serverConfig.Users?.MultipleDomains ?? false;
    }

    public async Task<CapabilitiesPlatformInfoDto> GetCapabilitiesAndPlatformInfo(CancellationToken ct = default)
    {
        await ConnectAsync(ct);

        // Connection is non-null here because ConnectAsync has just run.
        return await Connection.GetData<CapabilitiesPlatformInfoDto>(OpCode.GetCapabilitiesAndPlatformInfo);
    }

    public async Task<TerminalApiErrorDto?> SendReleaseRequestAsync(JobReleaseInputDto releaseInput, CancellationToken ct = default)
    {
        await ConnectAsync(ct);
        return await Connection.GetData<JobReleaseInputDto, TerminalApiErrorDto>(OpCode.JobRelease, releaseInput);
    }

    public async Task<TerminalApiErrorDto?> ExternalLogin(ExternalLoginRequestDto externalLoginRequest, CancellationToken ct = default)
    {
        await ConnectAsync(ct);

        return await Connection.GetData<ExternalLoginRequestDto, TerminalApiErrorDto>(OpCode.StartExternalLogin, externalLoginRequest);
    }

    public async Task<TerminalApiErrorDto?> ExternalLogout(ExternalLogoutRequestDto request, CancellationToken ct = default)
    {
        await ConnectAsync(ct);
        return await Connection.GetData<ExternalLogoutRequestDto, TerminalApiErrorDto>(OpCode.StartExternalLogout, request);
    }
    /// <summary>
    /// No reply is read; the payload is an anonymous object built from the three arguments.
    /// </summary>
    public async Task NotifyStartJobAsync(int jobId, int userId, string? externalId, CancellationToken ct = default)
    {
        await ConnectAsync(ct);
        await Connection.SendMsg(new Msg
        {
            OpCode = OpCode.NotifyStartJob,
            Data = new { jobId, userId, externalId},
            HasResponse = false,
        });
    }

    public async Task NotifyFinishJobAsync(int jobId, bool success, CancellationToken ct = default)
    {
        await ConnectAsync(ct);
        await Connection.SendMsg(new Msg
        {
            OpCode = OpCode.NotifyFinishJob,
            Data = new { jobId, success },
            HasResponse = false,
        });
    }

    /// <summary>
    /// The request expects a reply, which ReadLog copies into responseBody. The result is true
    /// whenever ReadLog completes; failures surface as exceptions instead of a false result.
    /// </summary>
    public async Task<bool> GetLogAsync(Stream responseBody, CancellationToken ct)
    {
        await ConnectAsync(ct);
        await Connection.SendMsg(new Msg
        {
            OpCode = OpCode.GetAllLog,
            HasResponse = true,
        });

        await Connection.ReadLog(responseBody);
        return true;
    }

    /// <summary>
    /// GC.SuppressFinalize follows the standard dispose pattern and tells the runtime that no
    /// finalizer needs to run for this instance.
    /// </summary>
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }



    /// <summary>
    /// The connection is opened with CancellationToken.None, so a connect started from here cannot
    /// be cancelled.
    /// </summary>
    public async Task UpdateLicenseAsync(License license)
    {
        await ConnectAsync(CancellationToken.None);
        await Connection!.SendMsg(new Msg
        {
            OpCode = OpCode.UpdateLicense,
            Data = license,
            HasResponse = false
        });
    }

    /// <summary>
    /// Setting the field to null means a later call reconnects instead of using a disposed
    /// connection. A second Dispose does nothing.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        Connection?.Dispose();
        Connection = null;
    }

    /// <summary>
    /// A null level maps to Info. Notice maps to Finer, and Alert and Emergency both map to System.
    /// A value outside the named members throws ArgumentOutOfRangeException.
    /// </summary>
    private static TerminalLogLevel ParseLogLevel(FennoNoLogLevel? logLevel)
    {
        if (logLevel == null) return TerminalLogLevel.Info;
        switch (logLevel)
        {
            case FennoNoLogLevel.Trace:
                return TerminalLogLevel.Verbose;
            case FennoNoLogLevel.Debug:
                return TerminalLogLevel.Debug;
            case FennoNoLogLevel.Info:
                return TerminalLogLevel.Info;
            case FennoNoLogLevel.Notice:
                return TerminalLogLevel.Finer;
            case FennoNoLogLevel.Warning:
                return TerminalLogLevel.Warning;
            case FennoNoLogLevel.Error:
                return TerminalLogLevel.Error;
            case FennoNoLogLevel.Critical:
                return TerminalLogLevel.Severe;
            case FennoNoLogLevel.Alert:
            case FennoNoLogLevel.Emergency:
                return TerminalLogLevel.System;
            default:
                throw new ArgumentOutOfRangeException(nameof(logLevel), logLevel, null);
        }
    }

    /// <summary>
    /// The match is exact and case-sensitive, so any other string, including an empty one, maps to
    /// 2000.
    /// </summary>
    protected static int ParseGuestScreen(string guestScreen)
    {
        return guestScreen switch
        {
            "copy" => 1000,
            "scan" => 1010,
            "fax" => 1020,
            "usb" => 1040,
            "box" => 1043,
            _ => 2000
        };
    }

    /// <summary>
    /// Parsing ignores case, so "PDF" and "pdf" match the same member. A null or unrecognised name
    /// gives None. Enum.TryParse also accepts numeric strings, even ones that match no named
    /// member.
    /// </summary>
    private static JobArchivingConnector ParseArchivingFormat(string? connector)
    {
        if (!Enum.TryParse<JobArchivingConnector>(connector, true, out var format))
        {
            return JobArchivingConnector.None;
        }
        return format;
    }
}
