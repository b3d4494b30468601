/*
 * Checks how typed address-bar text becomes a URL. Surrounding spaces are trimmed, http is raised
 * to https, and bare host paths get https. Plain words become a search URL, and empty input gives
 * the start page. Other schemes, and http with no slashes, give null.
 */
using PelraNor.Monocle;
using Xunit;

namespace PelraNor.Monocle.Tests
{
    public class AddressTests
    {
        /// <summary>
        /// Host case is kept ("Example.com" stays as typed), so normalisation only trims and fixes
        /// the scheme and does not canonicalise the host.
        /// </summary>
        [Theory]
        [InlineData("  https://Example.com/a?b ", "https://Example.com/a?b")]
        [InlineData("HTTP://example.com/x", "https://example.com/x")]
        [InlineData("example.com/path", "https://example.com/path")]
        [InlineData("receipt journal", "https://duckduckgo.com/html/?q=receipt%20journal")]
        [InlineData("", "https://start.example")]
        [InlineData("ftp://example.com", null)]
        [InlineData("javascript:alert(document.cookie)", null)]
        [InlineData("http:example.com", null)]
        public void NormalizeAddressInputKeepsOnlyHttps(string typed, string? expected)
        {
            Assert.Equal(expected, MainForm.NormalizeAddressInput(typed));
        }
    }
}
