/*
 * Pins the user-facing wording and the small formatting helpers of the core library. It covers the
 * blocked page's escaping and its data URI, and the headline for each refusal reason and reason
 * code. It also covers the grant prompt text, the splash version label, when a retry navigates,
 * how Origin.Of canonicalises URLs and which scopes are grantable. The last test checks the UTC
 * timestamp format and its parsing.
 */
using PelraNor.Monocle.Core;
using Xunit;

namespace PelraNor.Monocle.Core.Tests;

public class CopyTests
{
    [Fact]
    public void BlockedPageEscapesTheOriginAndTravelsAsItsOwnDataUri()
    {
        // The origin carries markup, so the page must HTML-escape it and still show the
        // expired-mandate headline picked by the "mandate-expired" code.
        var html = BlockedPage.Html("https://<script>.example", "mandate-expired");
        var uri = BlockedPage.DataUri(html);

        Assert.Contains("https://&lt;script&gt;.example", html);
        Assert.DoesNotContain("<script>", html);
        Assert.Contains(RefusalCopy.Headline(RefusalReason.MandateExpired), html);
        Assert.StartsWith("data:text/html;charset=utf-8;base64,", uri);
        // IsOwnDataUri matches only the exact markup the URI was built from: one extra space, null
        // markup or an empty URI all fail.
        Assert.True(BlockedPage.IsOwnDataUri(uri, html));
        Assert.False(BlockedPage.IsOwnDataUri(uri, html + " "));
        Assert.False(BlockedPage.IsOwnDataUri(uri, null));
        Assert.False(BlockedPage.IsOwnDataUri("", html));
    }

    [Fact]
    public void BlockedPageWordsADismissedPromptAndAnEarlierRefusalApart()
    {
        // The third argument marks an earlier refusal; a dismissed prompt must not claim that a
        // refusal was sealed.
        var refused = BlockedPage.Html("https://a.example", RefusalReason.NoMandateInForce, false);
        var dismissed = BlockedPage.Html("https://a.example", RefusalReason.PromptDismissed, false);
        var earlier = BlockedPage.Html("https://a.example", RefusalReason.NoMandateInForce, true);

        Assert.Contains("this refusal has been sealed", refused);
        Assert.Contains("no decision was recorded", dismissed);
        Assert.DoesNotContain("refusal has been sealed", dismissed);
        Assert.Contains("You refused this site earlier", earlier);
        Assert.DoesNotContain("You refused this site earlier", refused);
    }

    [Fact]
    public void HeadlinesFollowTheirReasonCodes()
    {
        // The reason code "prompt-unanswered" maps to the dismissed-prompt headline, and any
        // unknown code falls back to the Unknown headline.
        Assert.Equal(RefusalCopy.Headline(RefusalReason.PromptDismissed), RefusalCopy.Headline("prompt-unanswered"));
        Assert.Equal(RefusalCopy.Headline(RefusalReason.Unknown), RefusalCopy.Headline("no-such-code"));
        // All six RefusalReason values must have distinct headlines.
        Assert.Equal(6, Enum.GetValues<RefusalReason>().Select(RefusalCopy.Headline).Distinct().Count());
        Assert.Contains("does not have your permission", RefusalCopy.Headline(RefusalReason.NoMandateInForce));
    }

    [Fact]
    public void GrantPromptNamesTheRedirectAndTheEarlierRefusal()
    {
        var plain = GrantPromptCopy.Body("https://files.example", null, false);
        // The second argument is the initiating origin and the third marks an earlier refusal; the
        // body then opens with the refusal and says the grant covers only the new address.
        var redirected = GrantPromptCopy.Body("https://files.example", "https://app.example", true);

        Assert.Equal("Grant access to https://files.example?", GrantPromptCopy.Title("https://files.example"));
        Assert.StartsWith("No mandate in force for https://files.example.", plain);
        Assert.StartsWith("You refused this address earlier", redirected);
        Assert.Contains("You are being redirected there from https://app.example.", redirected);
        Assert.Contains("would cover the NEW address (https://files.example) only", redirected);
    }

    [Theory]
    [InlineData(null, "Version unknown")]
    [InlineData("1.2", "Version 1.2.0")]
    [InlineData("0.1.7.3", "Version 0.1.7")]
    public void SplashSlotLabelsTheVersion(string? version, string label)
    {
        Assert.Equal(label, SplashSlot.VersionLabel(version == null ? null : Version.Parse(version)));
    }

    [Theory]
    [InlineData("", "https://a.example/", false)]
    [InlineData("https://a.example/", "", true)]
    [InlineData("https://A.example/Page", "https://a.example/page", false)]
    [InlineData("https://b.example/", "https://a.example/", true)]
    public void NavigationRetryNavigatesOnlyToAnotherTarget(string address, string shown, bool navigate)
    {
        Assert.Equal(navigate, NavigationRetry.ShouldNavigate(address, shown));
    }

    [Theory]
    [InlineData("https://Example.COM:443/a?b#c", "https://example.com")]
    [InlineData("http://example.com:80", "http://example.com")]
    [InlineData("https://example.com:8443/", "https://example.com:8443")]
    [InlineData("https://user:pa@ss@example.com/", "https://example.com")]
    [InlineData("https://[::1]:8443/x", "https://::1:8443")]
    [InlineData("https:\\\\Example.com\\path", "https://example.com")]
    [InlineData("ht\ttps://exa\nmple.com", "https://example.com")]
    [InlineData("DATA:text/html,Hi", "data:text/html,hi")]
    public void OriginOfCanonicalisesUrls(string url, string origin)
    {
        Assert.Equal(origin, Origin.Of(url));
    }

    [Theory]
    [InlineData("https://example.com", true)]
    [InlineData("HTTP://example.com/x", true)]
    [InlineData("ftp://example.com", false)]
    [InlineData("https://", false)]
    public void OnlyHttpSchemesWithAHostAreGrantable(string scope, bool grantable)
    {
        Assert.Equal(grantable, Origin.IsGrantableScope(scope));
    }

    [Fact]
    public void TimeFormatWritesUtcSecondsAndReadsThemBack()
    {
        // A +2 h instant with 900 ms is written as UTC seconds two hours earlier, with the
        // milliseconds dropped. Text with no zone is read as UTC, and text that cannot be parsed,
        // or null, gives null.
        var instant = new DateTimeOffset(2026, 12, 1, 12, 30, 15, 900, TimeSpan.FromHours(2));

        Assert.Equal("2026-12-01T10:30:15Z", TimeFormat.String(instant));
        Assert.Equal(new DateTimeOffset(2026, 12, 1, 10, 30, 15, TimeSpan.Zero), TimeFormat.Date("2026-12-01T10:30:15Z"));
        Assert.Equal(TimeSpan.Zero, TimeFormat.Date("2026-12-01 10:30:15")!.Value.Offset);
        Assert.Equal(10, TimeFormat.Date("2026-12-01 10:30:15")!.Value.Hour);
        Assert.Null(TimeFormat.Date("yesterday"));
        Assert.Null(TimeFormat.Date(null));
    }
}
