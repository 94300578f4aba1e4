/*
 * Tests the second factor at sign-in for each method. Each test reaches a page through `Browser`,
 * proves that a wrong code or answer is refused, then passes the factor and checks that the user
 * is signed in. For link and push methods, the test opens the link from a separate `Browser` to
 * play the user's click or phone, and polls the page. Other checks cover the guards: no session
 * sends the user to log off, Cancel logs off, Back returns to the choice page, and a user who has
 * already passed goes home. The helpers `Totp`, `Questions` and `AliceAnswers` are public because
 * `SetUpTests` uses them too.
 */
using System.Text.RegularExpressions;
using OtpNet;
using Xunit;

namespace TwoFactorDll.Tests;

// The second factor at sign-in, and the guards and buttons on every page.
[Collection("site")]
public class SignInTests
{
    /// <summary>
    /// The Base32 secret behind alice's authenticator codes; the authenticator sign-ins only pass
    /// if the service holds the same secret for alice.
    /// </summary>
    public const string AliceSecret = "JBMRJ6EKCWZR0FQOGWITP2VPTILP1DCI";

    /// <summary>
    /// Computes the current code for the secret with the `OtpNet` defaults: six digits, a 30-second
    /// step and SHA-1.
    /// </summary>
    public static string Totp(string secret) => new Totp(Base32Encoding.ToBytes(secret)).ComputeTotp();

    [Fact]
    public void ConfiguredMethodsAreListedAndEachLeadsToItsPage()
    {
        var browser = Browser.SignedIn("alice");
        // Pairs each `selectMethod` key with the next heading and maps heading to key. Without the
        // Singleline option, `.` does not match a newline, so a key and its heading must sit on
        // the same line.
        var options = Regex.Matches(browser.Get("2faoptionform.aspx").Html, "selectMethod\\(\"([^\"]*)\"\\)'>.*?<h4>([^<]*)</h4>")
            .ToDictionary(m => m.Groups[2].Value, m => m.Groups[1].Value);
        var expected = new Dictionary<string, string>
        {
            ["OTP OVER SMS"] = "tokenform.aspx?method=SMS",
            ["OTP OVER EMAIL"] = "tokenform.aspx?method=EMAIL",
            ["OTP OVER SMS AND EMAIL"] = "tokenform.aspx?method=SMS%20AND%20EMAIL",
            ["SOFT TOKEN"] = "tokenform.aspx?method=SOFT%20TOKEN",
            ["GOOGLE AUTHENTICATOR"] = "tokenform.aspx?method=GOOGLE%20AUTHENTICATOR",
            ["MICROSOFT AUTHENTICATOR"] = "tokenform.aspx?method=MICROSOFT%20AUTHENTICATOR",
            ["AUTHY AUTHENTICATOR"] = "tokenform.aspx?method=AUTHY%20AUTHENTICATOR",
            ["SMS LINK"] = "pushnotificationform.aspx?method=OUT%20OF%20BAND%20SMS",
            ["EMAIL LINK"] = "pushnotificationform.aspx?method=OUT%20OF%20BAND%20EMAIL",
            ["PUSH NOTIFICATIONS"] = "pushnotificationform.aspx?method=PUSH%20NOTIFICATIONS",
            ["QR CODE AUTHENTICATION"] = "mobileauthentication.aspx?method=MOBILE%20AUTHENTICATION",
            ["SECURITY QUESTIONS"] = "kba.aspx?method=SECURITY%20QUESTIONS",
        };
        // Sorting both sides makes this compare the set of headings, not their order.
        Assert.Equal(expected.Keys.OrderBy(k => k), options.Keys.OrderBy(k => k));
        foreach (var (heading, page) in expected)
        {
            // Posts the key that belongs to each heading, so the test checks the mapping from key
            // to page and not the headings alone.
            browser.Get("2faoptionform.aspx").Post("2faoptionform.aspx", "btnSubmit", ("hfSelectedOption", options[heading]));
            Assert.EndsWith("/en-US/" + page, browser.Location);
        }
    }

    [Fact]
    public void ChoiceBranches_EnforcedGoesToSetUp_DisabledIsNotAsked_NothingChosenIsRefused()
    {
        // bob must set up a method first, so the choice page sends him to set-up.
        Assert.EndsWith("/en-US/setup2faoptionform.aspx", Browser.SignedIn("bob").Get("2faoptionform.aspx").Location);

        var dan = Browser.SignedIn("dan").Get("2faoptionform.aspx");
        // dan is not asked for a second factor and is sent straight home.
        Assert.EndsWith("/en-US/default.aspx", dan.Location);
        Assert.Contains("The second factor is not required.", dan.Get("default.aspx").Html);

        var alice = Browser.SignedIn("alice").Get("2faoptionform.aspx").Post("2faoptionform.aspx", "btnSubmit", ("hfSelectedOption", ""));
        // An empty choice causes no redirect; the same page comes back with the message.
        Assert.Null(alice.Location);
        Assert.Contains("Please select a 2FA method.", alice.Html);

        Assert.Contains("class=\"error\">500: An error occurred while challenging the user.", Browser.SignedIn("nobody").Get("2faoptionform.aspx").Html);
    }

    [Fact]
    public void Guards_NoSessionLogsOff_CancelLogsOff_BackReturns_SignedInGoesHome()
    {
        // Without a session, both sign-in and set-up pages redirect to log off.
        Assert.EndsWith("/en-US/logoff.aspx", new Browser().Get("tokenform.aspx?method=SMS").Location);
        Assert.EndsWith("/en-US/logoff.aspx", new Browser().Get("setup2faoptionform.aspx").Location);

        var browser = Browser.SignedIn("alice");
        browser.Get("kba.aspx").Post("kba.aspx", "btnBack");
        Assert.EndsWith("/en-US/2faoptionform.aspx", browser.Location);
        browser.Get("tokenform.aspx?method=GOOGLE AUTHENTICATOR").Post("tokenform.aspx?method=GOOGLE AUTHENTICATOR", "btnCancel");
        Assert.EndsWith("/en-US/logoff.aspx", browser.Location);
        browser.Get("logoff.aspx");
        // After log off, the session is gone, so the choice page redirects to log off again.
        Assert.EndsWith("/en-US/logoff.aspx", browser.Get("2faoptionform.aspx").Location);

        browser = Browser.SignedIn("alice");
        browser.Get("tokenform.aspx?method=GOOGLE AUTHENTICATOR").PostCode("tokenform.aspx?method=GOOGLE AUTHENTICATOR", "btnConfirm", Totp(AliceSecret));
        browser.AssertSignedIn();
        // Once the factor has been passed, the choice page sends the user home instead of asking
        // again.
        Assert.EndsWith("/en-US/default.aspx", browser.Get("2faoptionform.aspx").Location);
    }

    [Fact]
    public void SmsCodeSignsIn_WrongCodeIsRefusedAndANewCodeSent()
    {
        const string page = "tokenform.aspx?method=SMS";
        var browser = Browser.SignedIn("alice").Get(page);
        // Loading the page sends the code at once, without a button.
        Assert.Contains("A one-time code has been sent to +15550100101.", browser.Html);
        // Keeps the first message sent to the number so a later step can show that a new one went
        // out.
        string first = Site.Outbox("+15550100101");

        browser.PostCode(page, "btnConfirm", "000000");
        // A wrong code redirects back to the same page, with its space encoded as %20.
        Assert.EndsWith("/en-US/" + page.Replace(" ", "%20"), browser.Location);
        Assert.Contains("400: Invalid otp entered. Please try again.", browser.Get(page).Html);
        // The refusal also sends a new message, so the number's latest message has changed.
        Assert.NotEqual(first, Site.Outbox("+15550100101"));

        // Posts the latest code, not the first one.
        browser.PostCode(page, "btnConfirm", Site.Code("+15550100101"));
        browser.AssertSignedIn();

        // An unknown user, and a challenge the service refuses, show the message.
        Assert.Contains("id=\"lblSmsToken\">500: An error occurred while challenging the user.", Browser.SignedIn("nobody").Get(page).Html);
        // For "nobody", SOFT TOKEN gives the 403 message, while SMS gave the 500 one.
        Assert.Contains("id=\"lblSmsToken\">403: The strong authentication method", Browser.SignedIn("nobody").Get("tokenform.aspx?method=SOFT TOKEN").Html);
    }

    [Fact]
    public void AuthenticatorCodeSignsIn_WrongCodeIsRefused()
    {
        const string page = "tokenform.aspx?method=GOOGLE AUTHENTICATOR";
        var browser = Browser.SignedIn("alice").Get(page);
        Assert.Contains("Google authenticator app", browser.Html);
        // The wrong code differs from the current one: if that were "123456", "654321" is posted.
        string wrong = Totp(AliceSecret) == "123456" ? "654321" : "123456";
        browser.PostCode(page, "btnConfirm", wrong);
        Assert.Contains("400: Invalid otp entered. Please try again.", browser.Get(page).Html);
        browser.PostCode(page, "btnConfirm", Totp(AliceSecret));
        browser.AssertSignedIn();
    }

    /// <summary>
    /// alice's three questions and answers, keyed by the exact question text that `Questions`
    /// returns.
    /// </summary>
    public static readonly Dictionary<string, string> AliceAnswers = new Dictionary<string, string>
    {
        ["What was the name of your first pet?"] = "Rex",
        ["In which city were you born?"] = "Lisbon",
        ["What is your favourite book?"] = "Dune",
    };

    /// <summary>
    /// Reads each shown question from its "Question N:" label and decodes HTML entities so the text
    /// matches the dictionary keys.
    /// </summary>
    public static string[] Questions(Browser browser) =>
        Regex.Matches(browser.Html, "Question \\d: ([^<]*)</span>").Select(m => System.Net.WebUtility.HtmlDecode(m.Groups[1].Value)).ToArray();

    [Fact]
    public void SecurityAnswersSignIn_WrongAnswerIsRefused()
    {
        const string page = "kba.aspx?method=SECURITY QUESTIONS";
        var browser = Browser.SignedIn("alice").Get(page);
        var questions = Questions(browser);
        Assert.Equal(2, questions.Length);
        // Only the second answer is wrong, and that alone is enough for the refusal.
        browser.Post(page, "btnConfirm", ("txtAnswer1", AliceAnswers[questions[0]]), ("txtAnswer2", "wrong"));
        Assert.Contains("400: Invalid answer entered. Please try again.", browser.Get(page).Html);
        // The questions are read again because the new attempt may ask a different pair.
        questions = Questions(browser);
        browser.Post(page, "btnConfirm", ("txtAnswer1", AliceAnswers[questions[0]]), ("txtAnswer2", AliceAnswers[questions[1]]));
        browser.AssertSignedIn();

        // An unknown user, and one with no questions registered, see the message.
        Assert.Contains("class=\"error\">500: An error occurred while challenging the user.", Browser.SignedIn("nobody").Get(page).Html);
        Assert.Contains("class=\"error\">403: The strong authentication method", Browser.SignedIn("bob").Get(page).Html);
    }

    [Fact]
    public void QrCodeSignsInOncePhoneAccepts()
    {
        var browser = Browser.SignedIn("alice").Get("mobileauthentication.aspx?method=MOBILE AUTHENTICATION");
        Assert.Contains("<img id='qrCodeImage' src='data:image/png;base64,iVBOR", browser.Html);
        Assert.Contains("Scan the QR code", browser.Html);
        // Before the phone answers, polling reports false.
        Assert.Equal("{\"Success\":false}", browser.Get("mobileauthentication.aspx?method=MOBILE AUTHENTICATION&status=polling").Html);
        // A separate `Browser` opens the accept link, playing the phone scanning the code.
        new Browser().Get(Site.Link("alice@example.test", "accept"));
        Assert.Equal("{\"Success\":true}", browser.Get("mobileauthentication.aspx?method=MOBILE AUTHENTICATION&status=polling").Html);
        // Passing the factor leaves a non-empty `SessionId` cookie.
        Assert.False(string.IsNullOrEmpty(browser.Cookie("SessionId")));
        Assert.Contains("The second factor was passed.", browser.Get("default.aspx").Html);

        var nobody = Browser.SignedIn("nobody").Get("mobileauthentication.aspx?method=MOBILE AUTHENTICATION");
        Assert.Contains("id=\"ScanQRMessage\">500: An error occurred while challenging the user.", nobody.Html);
        // For the unknown user, polling keeps returning false.
        Assert.Equal("{\"Success\":false}", nobody.Get("mobileauthentication.aspx?method=MOBILE AUTHENTICATION&status=polling").Html);
    }

    [Fact]
    public void PushSignsInAfterAccept_EmailLinkReportsDenial()
    {
        const string push = "pushnotificationform.aspx?method=PUSH NOTIFICATIONS";
        var browser = Browser.SignedIn("alice").Get(push);
        Assert.Contains("A push notification has been sent", browser.Html);
        Assert.Equal("{\"status\":false}", browser.Get(push + "&status=polling").Html);
        // The push is accepted through the same kind of link, found by alice's email address.
        new Browser().Get(Site.Link("alice@example.test", "accept"));
        Assert.Equal("{\"status\":\"SUCCESS\"}", browser.Get(push + "&status=polling").Html);
        Assert.Contains("The second factor was passed.", browser.Get("default.aspx").Html);

        const string link = "pushnotificationform.aspx?method=OUT OF BAND EMAIL";
        browser = Browser.SignedIn("alice").Get(link);
        Assert.Contains("A link has been sent to alice@example.test.", browser.Html);
        // A deny on the emailed link makes polling report "DENIED".
        new Browser().Get(Site.Link("alice@example.test", "deny"));
        Assert.Equal("{\"status\":\"DENIED\"}", browser.Get(link + "&status=polling").Html);
        // After a denial no `SessionId` cookie is set.
        Assert.Null(browser.Cookie("SessionId"));

        Assert.Contains("id=\"MessageLabel\">500: An error occurred while challenging the user.", Browser.SignedIn("nobody").Get(push).Html);
        // A method the service refuses: its name is shown as text, then the message.
        var refused = Browser.SignedIn("alice").Get("pushnotificationform.aspx?method=SMS %26 EMAIL");
        // The method name is HTML-escaped, so the ampersand shows as text, not markup.
        Assert.Contains("id=\"lblTokenTitle\">SMS &amp; EMAIL</span>", refused.Html);
        Assert.Contains("id=\"MessageLabel\">403: The strong authentication method", refused.Html);
    }
}
