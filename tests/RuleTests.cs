/*
 * Unit tests for BrowserDetector and for the extension, regular expression, MIME type and size
 * rules of UploaderValidateOption.
 */
using Xunit;

namespace GartaTra.Tests
{
    public class RuleTests
    {
        /// <summary>
        /// The OPR case and the Trident case check the detector's pattern order, and the curl case
        /// checks the Unknown fallback with version 0.
        /// </summary>
        [Theory]
        [InlineData("Opera/9.80 (Windows NT 6.1) Presto/2.12", "Opera", 9.80)]
        [InlineData("Mozilla/5.0 AppleWebKit/537.36 Chrome/120.0 Safari/537.36 OPR/106.0", "Opera", 106.0)]
        [InlineData("Mozilla/5.0 AppleWebKit/537.36 (KHTML, like Gecko) Chrome/120.0 Safari/537.36", "Chrome", 120.0)]
        [InlineData("Mozilla/5.0 (Macintosh) AppleWebKit/605.1.15 Version/17.1 Safari/605.1.15", "Safari", 17.1)]
        [InlineData("Mozilla/5.0 (X11; Linux x86_64; rv:121.0) Gecko/20100101 Firefox/121.0", "Firefox", 121.0)]
        [InlineData("Mozilla/4.0 (compatible; MSIE 5.5; Windows NT 5.0)", "WinIE", 5.5)]
        [InlineData("Mozilla/4.0 (compatible; MSIE 5.2; Mac_PowerPC)", "MacIE", 5.2)]
        [InlineData("Mozilla/5.0 (Windows NT 10.0; Trident/7.0; rv:11.0) like Gecko", "WinIE", 11.0)]
        [InlineData("curl/7.88.1", "Unknown", 0)]
        public void BrowserDetectorFindsTypeAndVersion(string userAgent, string type, double version)
        {
            BrowserDetector info = new BrowserDetector(userAgent);
            Assert.Equal(type, info.Type.ToString());
            Assert.Equal((decimal)version, info.Version);
        }

        [Fact]
        public void ValidateOptionNormalisesAndMatchesExtensions()
        {
            UploaderValidateOption option = new UploaderValidateOption();
            // With no extension list set, every name matches.
            Assert.True(option.MatchExtension("any.exe"));
            option.AllowedFileExtensions = " *.TXT; .Jpg|gif";
            // The setter strips spaces, "*" and dots, lowercases, and joins with commas whatever
            // was separated by ";" or "|": " *.TXT; .Jpg|gif" becomes "txt,jpg,gif".
            Assert.Equal("txt,jpg,gif", option.AllowedFileExtensions);
            Assert.True(option.MatchExtension("Photo.JPG"));
            Assert.False(option.MatchExtension("a.exe"));
            // Once a list is set, a name without an extension does not match.
            Assert.False(option.MatchExtension("README"));
        }

        [Fact]
        public void ValidateOptionMatchesRegExpAndMimeTypes()
        {
            UploaderValidateOption option = new UploaderValidateOption();
            // With no expression set, any name matches.
            Assert.True(option.MatchRegExp("anything"));
            option.AllowedFileRegExp = @"^report-\d+\.";
            // Matching ignores case: ^report-\d+\. accepts "REPORT-12.txt".
            Assert.True(option.MatchRegExp("REPORT-12.txt"));
            Assert.False(option.MatchRegExp("other.txt"));

            option.AllowedFileMimeTypes = "image/*;Text/Plain";
            Assert.True(option.MatchMimeType("a.png", "image/png"));
            Assert.True(option.MatchMimeType("a.txt", "text/plain"));
            Assert.False(option.MatchMimeType("a.zip", "application/zip"));
            option.AllowedFileMimeTypes = "*/*";
            Assert.True(option.MatchMimeType("a.zip", "application/zip"));
        }

        [Fact]
        public void ValidateOptionClampsMaxSize()
        {
            UploaderValidateOption option = new UploaderValidateOption();
            // A negative size is stored as -1 and a large one is capped at 0x1fffff.
            option.MaxSizeKB = -5;
            Assert.Equal(-1, option.MaxSizeKB);
            option.MaxSizeKB = int.MaxValue;
            Assert.Equal(0x1fffff, option.MaxSizeKB);
            option.MaxSizeKB = 1024;
            // With 1024 set on the option, GetMaxSizeKBWithConfig returns 1024.
            Assert.Equal(1024, option.GetMaxSizeKBWithConfig());
        }
    }
}
