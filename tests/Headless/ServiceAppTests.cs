using System.Net;
using System.Net.Sockets;
using Peers;
using Shared.Cryptography;
using Xunit;

namespace Client.Tests.Headless;

public class ServiceAppTests
{
    [Fact]
    public async Task ServiceSignsInFromItsConsolePausesResumesAndSignsInAgainAfterACredentialsChange()
    {
        // alice sees Office and Lab and bob sees only Lab. carol has no password and signs in
        // through the certificate provider "cert".
        using var peers = PeerHost.Start(new PeersConfig
        {
            Users = { new() { Name = "alice", Password = "a-pw", Sites = { "Office", "Lab" } }, new() { Name = "bob", Password = "b-pw", Sites = { "Lab" } }, new() { Name = "carol", Sites = { "Lab" } } },
            Controller = { IdentityProviders = { new() { Name = "cert", Type = "Certificate" } } },
            Sites = { new() { Name = "Office", Gateways = { new() { Name = "gw1" } } }, new() { Name = "Lab", Gateways = { new() { Name = "gw2" } } } }
        });
        var folder = Directory.CreateTempSubdirectory("headless").FullName;
        using (var service = Shared.Client.App.Program.CreateService(folder, 0).Service)
        {
            await service.StartService();
            using var client = new TcpClient();
            // The service writes its console endpoint as ip:port to the file "endpoint" in its
            // folder. Each request is one line and gets one line back.
            await client.ConnectAsync(IPEndPoint.Parse(File.ReadAllText(Path.Combine(folder, "endpoint"))));
            using var reader = new StreamReader(client.GetStream());
            await using var writer = new StreamWriter(client.GetStream()) { AutoFlush = true };

            async Task<string> SendAsync(string line)
            {
                await writer.WriteLineAsync(line);
                return (await reader.ReadLineAsync())!;
            }

            async Task StatusBecomesAsync(string expected)
            {
                // Polls up to 240 times at 250 ms, about a minute, then asserts, so a timeout
                // shows the last status.
                for (var i = 0; i < 240 && await SendAsync("status") != expected; i++)
                {
                    await Task.Delay(250);
                }

                Assert.Equal(expected, await SendAsync("status"));
            }

            var link = $"{peers.Controller.Url}?idp=local&ca={peers.Ca.CaPem.GetSha256ThumbprintLower()}&name=Office";
            Assert.Equal("Disconnected, no profile; sites: none", await SendAsync("status"));
            Assert.StartsWith("ok:", await SendAsync($"configure --url {link} --username alice --password a-pw"));
            await StatusBecomesAsync("Connected, profile 'Office'; sites all up: Lab, Office");
            Assert.Equal("ok: paused", await SendAsync("pause"));
            await StatusBecomesAsync("Disconnected (paused), profile 'Office'; sites: none");
            Assert.Equal("ok: resumed", await SendAsync("resume"));
            await StatusBecomesAsync("Connected, profile 'Office'; sites all up: Lab, Office");
            // Changing only the credentials signs in again as bob, whose sites shrink to Lab.
            Assert.StartsWith("ok:", await SendAsync("configure --username bob --password b-pw"));
            await StatusBecomesAsync("Connected, profile 'Office'; sites all up: Lab");

            peers.Ca.WriteUserToken("carol", "1234", Path.Combine(folder, "carol.p12"));
            // Storing carol's own certificate as the controller's CA makes the next sign-in fail.
            // Removing it with --remove-ca lets the link's fingerprint apply again.
            new Shared.Client.App.Configuration.SecureStorage(folder).StoreCaCertificate(peers.Controller.Url.Authority, File.ReadAllText($"{folder}/carol.pem"));
            Assert.StartsWith("ok:", await SendAsync($"configure --url {link.Replace("=local", "=cert").Replace("=Office", "=Carol")} " +
                                                     $"--remove-credentials --certificate {folder}/carol.p12 --certificate-password 1234"));
            await StatusBecomesAsync("Disconnected, profile 'Carol', sign-in failed: The controller's certificate is not valid.; sites: none");
            Assert.StartsWith("ok:", await SendAsync($"configure --remove-ca {peers.Controller.Url.Authority}"));
            await StatusBecomesAsync("Connected, profile 'Carol'; sites all up: Lab");
        }

        // Runs only after the using block has disposed the service.
        Directory.Delete(folder, true);
    }
}
