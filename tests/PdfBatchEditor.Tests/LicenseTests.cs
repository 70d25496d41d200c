/*
 * Tests the licence client and the guard: a refused activation, the offline trial rule and its
 * stored end date, an ended stored trial, and how each status maps to CanProcess. The constructor
 * points app data at a fresh temp folder and clears the server-address variable, and Dispose
 * restores both. Because these are process-wide, the collection defined here turns off parallel
 * runs, and CoreServicesTests joins it.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using DraviTra.Client;
using LicenseServer;
using PdfBatchEditor.Services;
using PdfBatchEditor.ViewModels;

namespace PdfBatchEditor.Tests;

/// <summary>These tests set process environment variables (server address, app-data folder), so they run alone.</summary>
[CollectionDefinition(nameof(LicenseTests), DisableParallelization = true)]
public class LicenseCollection;

[Collection(nameof(LicenseTests))]
public class LicenseTests : IDisposable
{
    /// <summary>
    /// The tests set this variable to choose which server address the client uses.
    /// </summary>
    private const string UrlVariable = "PDFBATCHEDITOR_LICENSE_URL";
    private readonly string? _savedConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
    private readonly string? _savedUrl = Environment.GetEnvironmentVariable(UrlVariable);

    public LicenseTests()
    {
        // Trial dates and license.dat go under the app-data folder, here a fresh temp folder.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", TestPdfs.Dir());
        // Cleared so that no value from the machine reaches the client; each test sets its own.
        Environment.SetEnvironmentVariable(UrlVariable, null);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _savedConfig);
        Environment.SetEnvironmentVariable(UrlVariable, _savedUrl);
    }

    /// <summary>
    /// Binding port 0 lets the system pick a free loopback port, which is read and then released.
    /// Nothing listens on it afterwards unless a test starts a server there.
    /// </summary>
    internal static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>
    /// A fresh client with a fresh SettingsService, initialized as at app start, so each call reads
    /// the stored state in the app-data folder again.
    /// </summary>
    private static async Task<LicenseClientService> LaunchAsync()
    {
        var license = new LicenseClientService(new SettingsService(), new MessageService());
        await license.InitializeAsync();
        return license;
    }

    [Fact]
    public async Task ActivateCommand_AgainstTheRefusingServer_ShowsItsMessageAndTheTrialStaysClosed()
    {
        using var server = new RefusingLicenseServer(FreePort());
        Environment.SetEnvironmentVariable(UrlVariable, server.BaseUrl);
        var license = await LaunchAsync();
        var vm = new ActivationViewModel(license, new MessageService())
        {
            ActivationKey = "ABCD-EFGH-1234", Email = "user@example.com", ConfirmEmail = "user@example.com"
        };

        await vm.ActivateCommand.ExecuteAsync(null);

        Assert.True(vm.HasError);
        // The server's refusal text, naming the request, must reach the view model's status
        // message.
        Assert.Contains("Refused: POST /activate", vm.StatusMessage);
        Assert.False(await license.IsLicenseValidAsync());
        Assert.Equal(LicenseStatus.TrialExpired, license.GetLicenseStatus());
        Assert.False(await license.SendSupportTicketAsync("user@example.com", "Help", "Text"));
    }

    [Fact]
    public async Task WithNoServer_TheOfflineRuleGivesASevenDayWatermarkedTrialThatIsKept()
    {
        // Nothing listens at this address, so the client falls back to the offline rule: a trial
        // ending seven days from today, with a watermark and without overwrite.
        Environment.SetEnvironmentVariable(UrlVariable, $"http://127.0.0.1:{FreePort()}/");
        var license = await LaunchAsync();
        var guard = new LicenseGuard(license, new MessageService());

        Assert.Equal(LicenseStatus.Trial, license.GetLicenseStatus());
        Assert.Equal(DateTime.Today.AddDays(7), await license.GetTrialExpirationDateAsync());
        Assert.True(guard.CanProcess());
        Assert.True(guard.RequiresWatermark);
        Assert.False(guard.CanOverwrite);

        // Next launch, no address set at all: the stored grace end is read back, not restarted.
        Environment.SetEnvironmentVariable(UrlVariable, null);
        Assert.Equal(DateTime.Today.AddDays(7), await (await LaunchAsync()).GetTrialExpirationDateAsync());
    }

    [Fact]
    public async Task WithNoServer_AnEndedStoredTrialIsNotRenewed()
    {
        // Stores an ended trial (-1) under the hardware id generated with default client options;
        // no server address is set in this test.
        TrialStorageService.SetTrialExpiration(new DraviTraClient(new DraviTraClientOptions()).GenerateHardwareId(), -1);
        var license = await LaunchAsync();

        Assert.Equal(LicenseStatus.TrialExpired, license.GetLicenseStatus());
        Assert.False(new LicenseGuard(license, new MessageService()).CanProcess());
    }

    [Theory]
    [InlineData(LicenseStatus.Trial, true)]
    [InlineData(LicenseStatus.Licensed, true)]
    [InlineData(LicenseStatus.TrialExpired, false)]
    [InlineData(LicenseStatus.Expired, false)]
    public void CanProcess_LetsTrialAndLicensedThroughAndStopsTheExpiredStates(LicenseStatus status, bool expected)
    {
        // The proxy answers only the status, so this checks the mapping alone: Trial and Licensed
        // pass, TrialExpired and Expired stop.
        Assert.Equal(expected, new LicenseGuard(StatusOnly.Of(status), new MessageService()).CanProcess());
    }

    /// <summary>A licence service that only reports a status.</summary>
    public class StatusOnly : DispatchProxy
    {
        private LicenseStatus _status;

        public static ILicenseClientService Of(LicenseStatus status)
        {
            // Create returns an object that implements the interface and sends every call to
            // Invoke; the cast through object reaches its _status field.
            var proxy = Create<ILicenseClientService, StatusOnly>();
            ((StatusOnly)(object)proxy)._status = status;
            return proxy;
        }

        /// <summary>
        /// Only GetLicenseStatus returns a value; every other member gets null, so the test depends
        /// on CanProcess needing nothing else.
        /// </summary>
        protected override object? Invoke(MethodInfo? method, object?[]? args)
            => method?.Name == nameof(ILicenseClientService.GetLicenseStatus) ? _status : null;
    }
}
