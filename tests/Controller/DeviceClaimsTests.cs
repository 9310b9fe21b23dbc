using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Tokens;
using Shared.Cryptography;
using Xunit;

namespace Client.Tests.Controller;

public class DeviceClaimsTests
{
    [Fact]
    public void RunScriptClaimsRunOnlyVouchedScriptsUnlessScriptsAreDisabled()
    {
        var folder = Directory.CreateTempSubdirectory("scripts").FullName;
        var scripts = new Dictionary<string, string> { ["ok.sh"] = "echo compliant", ["bad.sh"] = "echo tampered" };
        // ok.sh's checksum matches its content; bad.sh's is of other content, so its claim must
        // come back null.
        var authentication = new AuthenticationData(new ClaimsToken(),
            [new() { Name = "fw", Command = "runScript", Args = ["ok.sh"] }, new() { Name = "av", Command = "runScript", Args = ["bad.sh"] }],
            [new() { Name = "ok.sh", Checksum = Crypto.ComputeSha256Hash("echo compliant") }, new() { Name = "bad.sh", Checksum = Crypto.ComputeSha256Hash("echo original") }],
            null, [], [], false, false, null, 0, false);
        var downloads = new List<string>();
        List<DeviceScriptFileContract> Download(IEnumerable<string> names) =>
            names.Select(name => { downloads.Add(name); return new DeviceScriptFileContract { Name = name, Content = scripts[name] }; }).ToList();

        var handler = new DeviceClaimsHandler(folder, false);
        var token = handler.CreateDeviceClaimsToken(authentication, Download);
        Assert.Equal("compliant", token.OnDemandClaims["fw"]);
        Assert.Null(token.OnDemandClaims["av"]);
        Assert.Equal(handler.DeviceInfo.Hostname, token.Claims["hostname"]);

        handler.CreateDeviceClaimsToken(authentication, Download);
        // The second call downloads bad.sh again but not ok.sh.
        Assert.Equal(["ok.sh", "bad.sh", "bad.sh"], downloads);

        // With scripts disabled every on-demand claim is null.
        var disabled = new DeviceClaimsHandler(folder, true).CreateDeviceClaimsToken(authentication, Download);
        Assert.Equal([null, null], disabled.OnDemandClaims.Values);
        Directory.Delete(folder, true);
    }
}
