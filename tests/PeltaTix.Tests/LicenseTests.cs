using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using PeltaTix.Helpers;
using PeltaTix.Stubs;
using Xunit;

namespace PeltaTix.Tests
{
    /// <summary>The licence/update stand-in on a free loopback port, with the app's API base pointed at it.</summary>
    public sealed class LicenseServerFixture : IDisposable
    {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "px-licserver-" + Guid.NewGuid().ToString("N"));
        public readonly LicenseServer Server;

        public LicenseServerFixture()
        {
            Directory.CreateDirectory(Folder);
            WriteSettings("1.0.0");

            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            Server = new LicenseServer($"http://127.0.0.1:{port}/", Path.Combine(Folder, "server_settings.json"));
            Server.Start();
            OnlineLicenseService.ApiBase = Server.ApiBase;
        }

        public void WriteSettings(string latestVersion, string more = "")
        {
            File.WriteAllText(Path.Combine(Folder, "server_settings.json"),
                "{ \"latest_version\": \"" + latestVersion + "\", \"installer\": \"PXStudio_Setup.exe\", " + more + "\"mandatory\": false }");
        }

        public void Dispose()
        {
            Server.Dispose();
            try { Directory.Delete(Folder, true); } catch { }
        }
    }

    [CollectionDefinition("LicenseServer")]
    public class LicenseServerCollection : ICollectionFixture<LicenseServerFixture>
    {
    }

    [Collection("LicenseServer")]
    public class LicenseTests
    {
        private readonly LicenseServerFixture _server;

        public LicenseTests(LicenseServerFixture server)
        {
            _server = server;
        }

        [Fact]
        public async Task OnlineActivationIsRefusedByTheReachableServer()
        {
            var result = await OnlineLicenseService.ActivateLicenseOnlineAsync(HardwareIdHelper.GetHardwareId(), "PXS-20990101-PRO-0000");

            Assert.False(result.Success);
            Assert.True(result.ServerReachable);
            Assert.Contains("PXS-20990101-PRO-0000", result.Message);
        }

        [Fact]
        public async Task OnlineValidationGivesNotFound()
        {
            var result = await OnlineLicenseService.ValidateOnlineAsync(HardwareIdHelper.GetHardwareId(), "PXS-20990101-PRO-0000");

            Assert.Equal(OnlineLicenseService.ValidationResult.NotFound, result.Result);
        }

        [Fact]
        public async Task HeartbeatReadsThePingAnswer()
        {
            _server.WriteSettings("999.0");

            var response = await OnlineLicenseService.SendHeartbeatAsync(HardwareIdHelper.GetHardwareId(), false, null);

            Assert.NotNull(response);
            Assert.True(response.IsOnline);
            Assert.False(response.IsBanned);
            Assert.Equal("999.0", response.LatestVersion);
            Assert.StartsWith(_server.Server.ApiBase, response.DownloadUrl);
            Assert.True(string.IsNullOrEmpty(response.Announcement));
        }

        [Fact]
        public async Task HeartbeatCarriesTheAnnouncementAndBanSetOnTheServer()
        {
            _server.WriteSettings("1.0.0", "\"announcement\": \"Maintenance tonight\", \"banned\": true, \"ban_reason\": \"Refund\", ");
            try
            {
                var response = await OnlineLicenseService.SendHeartbeatAsync(HardwareIdHelper.GetHardwareId(), false, null);

                Assert.Equal("Maintenance tonight", response.Announcement);
                Assert.True(response.IsBanned);
                Assert.Equal("Refund", response.BanReason);
            }
            finally
            {
                _server.WriteSettings("1.0.0");
            }
        }

        [Theory]
        [InlineData("")]
        [InlineData(null)]
        [InlineData("ABCD-1234-EFGH-5678")]
        [InlineData("PXS-20990101-PRO-00")]
        public void MadeUpOrEmptyKeysAreRefused(string? key)
        {
            string hwid = HardwareIdHelper.GetHardwareId();

            Assert.False(SignedLicense.IsSignedKey(key));
            Assert.False(SignedLicense.TryValidate(key, hwid, out _, out _));
            Assert.False(LicenseManager.ValidateLicenseKey(key, hwid));
            Assert.False(LicenseManager.ValidateAnyLicenseKey(key, hwid, out _));
        }

        [Fact]
        public void ForgedSignatureIsRefused()
        {
            string key = "PXS-20990101-PRO-" + Convert.ToHexString(new byte[64]).Replace('0', '7');
            string hwid = HardwareIdHelper.GetHardwareId();

            Assert.True(SignedLicense.IsSignedKey(key));
            Assert.False(SignedLicense.TryValidate(key, hwid, out var expiry, out _));
            Assert.Equal(new DateTime(2099, 1, 1), expiry);
            Assert.False(LicenseManager.ValidateLicenseKey(key, hwid));
        }

        [Fact]
        public void ClockSetBackKeepsProtectedTimeAdvancing()
        {
            var later = new DateTime(2100, 1, 2, 12, 0, 0);

            Assert.Equal(later, LicenseManager.ProtectTime(later));
            Thread.Sleep(100);
            var setBack = LicenseManager.ProtectTime(later.AddYears(-1));
            Assert.True(setBack >= later.AddMilliseconds(50));
            Thread.Sleep(100);
            Assert.True(LicenseManager.ProtectTime(later.AddYears(-1)) >= setBack.AddMilliseconds(50));
            Assert.Equal(later.AddMinutes(1), LicenseManager.ProtectTime(later.AddMinutes(1)));
        }
    }
}
