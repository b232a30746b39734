/*
 * Calls LicenseChecker.CheckLicenseStatus with a LicenseModel that carries the URL, bot name and
 * key, and expects an inactive result in two cases. When the server refuses the key, the result
 * carries the exact refusal text. When nothing answers at the URL, the result only needs some
 * non-empty message.
 */
using System.Threading.Tasks;
using LicenseChecker.Models;
using Xunit;

namespace Tests
{
    public class LicenseCheckerTests
    {
        [Fact]
        public async Task LicenseServerRefusesTheKey()
        {
            var response = await LicenseChecker.LicenseChecker.CheckLicenseStatus(new LicenseModel { Url = "http://127.0.0.1:8091/", Bot = "TalnoVelX", Key = "any-key" });
            Assert.False(response.Active);
            Assert.Equal("license key is not valid", response.ErrorMessage);
        }

        [Fact]
        public async Task UnreachableServerReadsAsInactive()
        {
            // Nothing listens on port 9.
            var response = await LicenseChecker.LicenseChecker.CheckLicenseStatus(new LicenseModel { Url = "http://127.0.0.1:9/", Bot = "TalnoVelX", Key = "any-key" });
            Assert.False(response.Active);
            Assert.False(string.IsNullOrEmpty(response.ErrorMessage));
        }
    }
}
