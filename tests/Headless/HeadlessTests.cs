using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Shared.Client.App;
using Shared.Client.App.Configuration;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Tokens;
using Shared.Service.Configurator;
using Shared.Service.Headless;
using Xunit;

namespace Client.Tests.Headless;

public class HeadlessTests
{
    /// <summary>
    /// The ca value is 64 hex characters, the length of a SHA-256 thumbprint, and name=Office
    /// becomes the selected profile name.
    /// </summary>
    private static readonly string Link = $"https://127.0.0.1:8443/?idp=local&ca={new string('c', 64)}&name=Office";

    private sealed record Service(string Folder, AppConfiguration Config, ConfiguratorManager Manager, StatusProvider StatusProvider,
        ServiceUiHandler Ui, ConfigureParser Parser)
    {
        public Task<string> SendAsync(string line) => Parser.HandleAsync(line, Ui);
    }

    /// <summary>
    /// Each call gets its own temporary folder, so settings, secure storage and certificates do not
    /// carry over between tests.
    /// </summary>
    private static Service NewService()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var settings = new SettingsManager(folder);
        var storage = new SecureStorage(folder);
        var tools = new AlwaysOnHeadlessPlatformTools();
        // The same Setup goes to the parser and to the status provider, so the profile the parser
        // selects shows up in StatusProvider.AppSettings.
        var setup = new Setup(settings, storage);
        var config = new AppConfiguration(settings, storage, tools, new CertificateStore(Path.Combine(folder, "certificates")));
        var statusProvider = new StatusProvider(new AppSettings(setup) { ClientType = ClientType.Headless }, config);
        var manager = new ConfiguratorManager(folder, config);
        var ui = new ServiceUiHandler(statusProvider, manager, tools);
        return new Service(folder, config, manager, statusProvider, ui, new ConfigureParser(manager, setup));
    }

    /// <summary>
    /// Writes a one-day self-signed PKCS#12 file for CN=device-1, protected by the password "pin".
    /// </summary>
    private static string CertificateFile(string folder)
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=device-1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddDays(1));
        var file = Path.Combine(folder, "device.p12");
        File.WriteAllBytes(file, certificate.Export(X509ContentType.Pkcs12, "pin"));
        return file;
    }

    [Fact]
    public async Task ConfigureCommandsChangeTheConfiguration()
    {
        var s = NewService();
        Assert.StartsWith("ok: profile 'Office'", await s.SendAsync($"configure --url {Link} --username alice --password \"a secret\""));
        Assert.Equal(Link, s.Manager.ControllerUrl!.OriginalString);
        Assert.Equal("Office", s.StatusProvider.AppSettings.Setup.SelectedProfileName);
        Assert.Equal(("alice", "a secret"), (s.Manager.GetCredentials()!.UserName, s.Manager.GetCredentials()!.Password));

        var file = CertificateFile(s.Folder);
        // A wrong PKCS#12 password is an error and stores nothing.
        Assert.StartsWith("error:", await s.SendAsync($"configure --certificate {file} --certificate-password wrong"));
        Assert.Null(s.Manager.GetAuthenticationCert());
        Assert.Equal("ok: certificate 'device-1', preferred certificate 'device 1'",
            await s.SendAsync($"configure --certificate {file} --certificate-password pin --certificate-name \"device 1\""));
        // A fresh manager over the same folder still finds the certificate and its password, so
        // the import was written to disk and not only held in memory.
        Assert.Equal(("device-1", "pin"), new ConfiguratorManager(s.Folder, s.Config).GetAuthenticationCert() is { } c ? (c.Subject, c.Password) : default);
        // A missing file is an error and keeps the certificate stored before it.
        Assert.StartsWith("error:", await s.SendAsync($"configure --certificate {file}.x --certificate-password pin"));
        Assert.Equal("pin", s.Manager.GetAuthenticationCert()?.Password);

        s.Config.SecureStorage.StoreCaCertificate("127.0.0.1:8443", "MIIB");
        // Entries have the form host#fingerprint, matching the host and ca value of Link.
        s.Config.SettingsManager.ProfilesControlledByAdminCollectives = ["127.0.0.1#" + new string('c', 64)];
        Assert.StartsWith("ok:", await s.SendAsync("configure --remove-credentials --remove-certificate --remove-certificate-name " +
                                              "--remove-ca 127.0.0.1:8443 --remove-admin-profiles --remove-url"));
        Assert.True(s.Manager is { ControllerUrl: null, PreferredAuthenticationCertificateName: null } && s.Manager.GetCredentials() == null);
        Assert.Empty(s.Manager.GetLocalComputerCertificates());
        Assert.Equal("", s.Config.SecureStorage.FetchCaCertificate("127.0.0.1:8443", false));
        Assert.Null(s.Config.SettingsManager.ProfilesControlledByAdminCollectives);

        // --reload rereads configurator.json from the service folder.
        File.WriteAllText(Path.Combine(s.Folder, "configurator.json"), $"{{\"controllerUrl\": \"{Link}\"}}");
        Assert.Equal("ok: configuration reloaded", await s.SendAsync("configure --reload"));
        Assert.Equal(Link, s.Manager.ControllerUrl!.OriginalString);
        // Malformed JSON is an error and keeps the URL loaded before it.
        File.WriteAllText(Path.Combine(s.Folder, "configurator.json"), "{");
        Assert.StartsWith("error:", await s.SendAsync("configure --reload"));
        Assert.Equal(Link, s.Manager.ControllerUrl!.OriginalString);
    }

    [Fact]
    public async Task WrongCommandsGetTheUsage()
    {
        var s = NewService();
        // Empty input, unknown commands or options, extra arguments, an option without its value,
        // a username without a password and a repeated option all get the usage text.
        foreach (var line in new[] { "", "hello", "status now", "configure", "configure --url", "configure --username bob",
                     "configure --reload --reload", "configure --colour red" })
        {
            Assert.Equal(ConfigureParser.Usage, await s.SendAsync(line));
        }

        // A URL without the profile-link parameters is rejected and leaves the controller URL
        // unset.
        Assert.StartsWith("error: A profile link", await s.SendAsync("configure --url http://example"));
        Assert.Null(s.Manager.ControllerUrl);
    }

    [Fact]
    public async Task ConfigurationAnswersTheLoginOnceAndProfileConfigurationsApplyWithoutAsking()
    {
        var s = NewService();
        // Clears every pending action first, so the new login action is the only one the
        // configuration can answer.
        LoginRequest Ask(IdentityProviderKind kind)
        {
            s.StatusProvider.RemovePendingConsumerActions(_ => true);
            var request = new LoginRequest();
            s.StatusProvider.AddPendingConsumerAction(new LoginAction(kind, "idp") { Consumable = request });
            return request;
        }

        var request = Ask(IdentityProviderKind.Credentials);
        Assert.Null(request.Take());
        await s.SendAsync($"configure --url {Link} --username alice --password one");
        Assert.Equal(new LoginAnswer { UserName = "alice", Password = "one" }, request.Take());
        // Take hands out an answer once, and sending the state again does not answer the same
        // request a second time.
        s.StatusProvider.SendCurrentState();
        Assert.Null(request.Take());

        await s.SendAsync($"configure --certificate {CertificateFile(s.Folder)} --certificate-password pin");
        // For a certificate login the user name is the certificate thumbprint and the password is
        // its PKCS#12 password.
        Assert.Equal(new LoginAnswer { UserName = s.Manager.GetAuthenticationCert()!.Thumbprint, Password = "pin" },
            Ask(IdentityProviderKind.Certificate).Take());

        s.StatusProvider.RemovePendingConsumerActions(_ => true);
        var applied = 0;
        // The delegate runs as soon as the action is added, and the action is then dropped, so the
        // counts are 1 applied and 0 pending.
        s.StatusProvider.AddPendingConsumerAction(new ConsumerAction("update")
            { Consumable = new ProfileConfigurationUpdateConsumable(() => Task.FromResult(applied++)) });
        Assert.Equal((1, 0), (applied, s.StatusProvider.GetPendingConsumerActions().Count));
    }
}
