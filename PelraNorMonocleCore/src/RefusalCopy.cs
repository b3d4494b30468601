/*
 * Builds the user-facing text for refusals: a headline per refusal reason, the title and body of
 * the grant prompt, and a self-contained blocked page shown through a base64 data: URI.
 * ReasonCodes.Parse turns string reason codes into RefusalReason values before text is chosen. The
 * origin and headline are HTML-encoded before they go into the page. IsOwnDataUri rebuilds the
 * page's URI so a caller can recognize a navigation to the blocked page itself.
 */
using System.Net;
using System.Text;

namespace PelraNor.Monocle.Core;

public static class RefusalCopy
{
    /// <summary>
    /// Any reason without its own case gets the generic headline.
    /// </summary>
    public static string Headline(RefusalReason reason) => reason switch
    {
        RefusalReason.NoMandateInForce => "This site is blocked because it does not have your permission yet.",
        RefusalReason.MandateExpired => "This site is blocked because its permission has expired.",
        RefusalReason.MandateRevoked => "This site is blocked because its permission was withdrawn.",
        RefusalReason.GrantClassMissing => "This site is blocked because its permission does not cover this kind of page.",
        RefusalReason.PromptDismissed => "This site is blocked because the permission prompt closed before you answered.",
        _ => "This site is blocked by your Monocle permission settings."
    };

    public static string Headline(string reason) => Headline(ReasonCodes.Parse(reason));
}

public static class GrantPromptCopy
{
    // The prompt's title and body, with the origin filled in.
    public static string Title(string origin) => "Grant access to " + origin + "?";

    // initiatedFromOrigin != null: this prompt is for a new origin the page is
    // redirecting to; the copy says the mandate covers only the navigated-to origin.
    public static string Body(string origin, string? initiatedFromOrigin, bool refusedEarlier)
    {
        // Paragraphs are joined with CRLF pairs in the order refusal note, redirect note, fixed
        // text; either optional note is empty when it does not apply.
        var refusalNote = refusedEarlier
            ? "You refused this address earlier — that refusal is sealed in your receipt journal. Granting now reverses it.\r\n\r\n"
            : "";
        var via = initiatedFromOrigin is null
            ? ""
            : "You are being redirected there from " + initiatedFromOrigin + ". This is how download links and file storage usually work: the site you opened sends your browser to a separate storage address. The mandate below would cover the NEW address (" + origin + ") only.\r\n\r\n";
        return refusalNote + via + "No mandate in force for " + origin + ".\r\n\r\nGrant Monocle a 1-hour mandate to NAVIGATE and READ pages on this origin only? The grant is sealed into the receipt journal and stored in the encrypted vault. Without a mandate, Monocle will not load the page — and the refusal is sealed into the journal too.\r\n\r\nCancel closes this prompt without deciding: the page stays blocked, and the unanswered prompt is noted in your journal.";
    }
}

public static class BlockedPage
{
    /// <summary>
    /// A null html encodes as an empty page, and base64-encoding the UTF-8 bytes means no character
    /// needs URL escaping.
    /// </summary>
    public static string DataUri(string html) => "data:text/html;charset=utf-8;base64,"
        + Convert.ToBase64String(Encoding.UTF8.GetBytes(html ?? ""));

    // True only when the URI is exactly the page's own data: URI.
    public static bool IsOwnDataUri(string? uri, string? html)
    {
        // The URI is rebuilt from the html and compared ordinally, so any change to the page text,
        // even one character, gives false.
        if (string.IsNullOrEmpty(uri) || html is null) return false;
        return string.Equals(uri, DataUri(html), StringComparison.Ordinal);
    }

    /// <summary>
    /// The string overloads parse the reason code, and the two-argument forms pass refusedEarlier
    /// as false.
    /// </summary>
    public static string Html(string origin, string reason) => Html(origin, ReasonCodes.Parse(reason));
    public static string Html(string origin, RefusalReason reason) => Html(origin, reason, false);

    public static string Html(string origin, RefusalReason reason, bool refusedEarlier)
    {
        // Origin and headline are HTML-encoded, while the note and earlier paragraphs are fixed
        // markup inserted as is.
        var safeOrigin = WebUtility.HtmlEncode(origin ?? "");
        var headline = WebUtility.HtmlEncode(RefusalCopy.Headline(reason));
        // Only PromptDismissed gets the no-decision wording; every other reason says the refusal
        // was sealed.
        var note = reason == RefusalReason.PromptDismissed
            ? "<p>Nothing from this site was loaded. Monocle only opens sites you have given a mandate to. The permission prompt closed before you answered, so no decision was recorded — the unanswered prompt has been noted in your receipt journal, and nothing was fetched.</p>"
            : "<p>Nothing from this site was loaded. Monocle only opens sites you have given a mandate to, and this refusal has been sealed in your receipt journal.</p>";
        var earlier = refusedEarlier
            ? "<p>You refused this site earlier. To change your mind, choose the <b>Mandate</b> button in the toolbar — Monocle will ask again, and if you grant, the site opens right away.</p>"
            : "<p>To open this site, choose the <b>Mandate</b> button in the toolbar and grant permission for this address.</p>";
        return "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>Blocked by Monocle</title>"
            + "<style>body{background:#0a1a26;color:#dcebf5;font-family:'Segoe UI',sans-serif;margin:0;padding:56px 48px;}"
            + ".brand{color:#7fd4e6;letter-spacing:2px;font-size:13px;text-transform:uppercase;}"
            + "h1{font-weight:600;font-size:26px;margin:14px 0 10px;}"
            + "p{font-size:15px;line-height:1.55;max-width:560px;color:#b9cfdd;}"
            + ".site{color:#ffffff;font-size:17px;}</style></head><body>"
            + "<div class=\"brand\">PelraNor Monocle</div>"
            + "<h1>" + headline + "</h1>"
            + "<p class=\"site\">" + safeOrigin + "</p>"
            + note + earlier
            + "</body></html>";
    }
}
