using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using PeltaTix.Services;
using Xunit;

namespace PeltaTix.Tests
{
    /// <summary>
    /// The shared license server fixture is used through a collection, so these tests never run in
    /// parallel with others that rewrite its settings.
    /// </summary>
    [Collection("LicenseServer")]
    public class UpdateServiceTests
    {
        private readonly LicenseServerFixture _server;

        public UpdateServiceTests(LicenseServerFixture server)
        {
            _server = server;
        }

        private sealed class ProgressLog : IProgress<UpdateProgressInfo>
        {
            public readonly List<UpdateProgressInfo> Reports = new List<UpdateProgressInfo>();
            public void Report(UpdateProgressInfo value) => Reports.Add(value);
        }

        [Fact]
        public async Task UpdateIsReportedOnlyWhenTheServerVersionIsNewer()
        {
            // 999.0 is newer than the running version and 0.0.1 is older, so both outcomes are
            // checked.
            _server.WriteSettings("999.0");
            var newer = await UpdateService.CheckForUpdatesAsync();

            Assert.True(newer.HasUpdate);
            Assert.Equal("999.0", newer.LatestVersion);
            Assert.StartsWith(_server.Server.ApiBase, newer.DownloadUrl);

            _server.WriteSettings("0.0.1");
            var older = await UpdateService.CheckForUpdatesAsync();

            Assert.False(older.HasUpdate);
            Assert.Equal("0.0.1", older.LatestVersion);
            // "No update" is not an error: ErrorMessage is empty, not null.
            Assert.Equal("", older.ErrorMessage);
        }

        [Fact]
        public async Task DownloadWritesTheInstallerAndReportsProgress()
        {
            // A fixed seed gives the same bytes every run, and random content makes the
            // byte-for-byte comparison meaningful.
            byte[] installer = new byte[1_500_000];
            new Random(7).NextBytes(installer);
            File.WriteAllBytes(Path.Combine(_server.Folder, "PXStudio_Setup.exe"), installer);
            _server.WriteSettings("999.0");
            var check = await UpdateService.CheckForUpdatesAsync();
            var progress = new ProgressLog();
            // A unique target name keeps runs from colliding on the downloaded file.
            string target = "999.0-test-" + Guid.NewGuid().ToString("N");

            string path = await UpdateService.DownloadUpdatePackageAsync(check.DownloadUrl, target, progress);
            try
            {
                Assert.Equal(installer, File.ReadAllBytes(path));
                var last = progress.Reports[progress.Reports.Count - 1];
                // The final report must be 100 % with every byte counted.
                Assert.Equal(100, last.Percent);
                Assert.Equal(installer.Length, last.BytesDownloaded);
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
