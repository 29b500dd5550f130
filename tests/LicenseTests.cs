/*
 * Checks that UploadHelper.CheckLicense, called with null, throws an exception whose message
 * mentions the license.
 */
using System;
using Xunit;

namespace GartaTra.Tests
{
    public class LicenseTests
    {
        [Fact]
        public void CheckLicenseBeforeFileUploadedRefuses()
        {
            Exception e = Assert.ThrowsAny<Exception>(() => UploadHelper.CheckLicense(null));
            Assert.Contains("license", e.Message);
        }
    }
}
