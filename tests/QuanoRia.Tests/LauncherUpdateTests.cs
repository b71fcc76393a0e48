/*
 * Checks LauncherUpdateService's manifest reading against UpdateServerStub, whose URL is passed
 * through PELSATROMC_UPDATE_URL, along with its version comparison.
 */
using QuanoRia.Services;
using QuanoRia.Stubs;
using Xunit;

namespace QuanoRia.Tests
{
    public class LauncherUpdateTests
    {
        /// <summary>
        /// The running launcher reports 1.0.3. A newer latest with min below it is optional, and
        /// force makes it mandatory. A min above 1.0.3 makes it mandatory without force. A latest
        /// equal to 1.0.3 means no update, and force then changes nothing.
        /// </summary>
        [Theory]
        [InlineData("1.1.0", "1.0.0", false, true, false)]
        [InlineData("1.1.0", "1.0.0", true, true, true)]
        [InlineData("1.1.0", "1.0.5", false, true, true)]
        [InlineData("1.0.3", "1.0.3", true, false, false)]
        public async Task CheckForUpdate_ReadsTheManifest(string latest, string min, bool force, bool expectUpdate, bool expectMandatory)
        {
            // The second entry has surrounding spaces, which the result is expected to trim.
            using var server = new UpdateServerStub(latest, min, force, new[] { "Yeni özellik", " Hata düzeltmesi " });
            Environment.SetEnvironmentVariable("PELSATROMC_UPDATE_URL", server.Url);

            var result = await LauncherUpdateService.CheckForUpdateAsync();

            Assert.True(result.CheckSucceeded);
            Assert.Equal("1.0.3", result.CurrentVersion);
            Assert.Equal(expectUpdate, result.UpdateAvailable);
            Assert.Equal(expectMandatory, result.IsMandatory);
            Assert.Equal(new[] { "Yeni özellik", "Hata düzeltmesi" }, result.Changelog);
        }

        [Fact]
        public async Task CheckForUpdate_WithNoServer_Fails()
        {
            string url;
            // Disposing the stub first leaves nothing listening at its URL, so the check must
            // report failure instead of throwing.
            using (var server = new UpdateServerStub("1.1.0", "1.0.0", false, Array.Empty<string>()))
            {
                url = server.Url;
            }
            Environment.SetEnvironmentVariable("PELSATROMC_UPDATE_URL", url);

            var result = await LauncherUpdateService.CheckForUpdateAsync();

            Assert.False(result.CheckSucceeded);
            Assert.False(result.UpdateAvailable);
            Assert.Equal("Güncelleme sunucusuna ulaşılamadı.", result.ErrorMessage);
        }

        [Fact]
        public void CompareSemVer_IgnoresPrefixAndSuffix()
        {
            Assert.Equal(0, LauncherUpdateService.CompareSemVer("v1.2.0-beta", "1.2.0"));
            // Parts compare as numbers, so 2 < 10 puts 1.2.0 first, and the prefix's case does not
            // matter.
            Assert.True(LauncherUpdateService.CompareSemVer("V1.2.0", "1.10.0") < 0);
        }
    }
}
