using System.Text.RegularExpressions;
using Xunit;

namespace TwoFactorDll.Tests;

// Jobs 7 to 12: setting up a method, then finding it offered at the next sign-in.
[Collection("site")]
public class SetUpTests
{
    private static string[] OfferedAtNextSignIn(string user) =>
        Regex.Matches(Browser.SignedIn(user).Get("2faoptionform.aspx").Html, "<h4>([^<]*)</h4>").Select(m => m.Groups[1].Value).ToArray();

    [Fact]
    public void EnabledMethodsAreListedAndEachLeadsToItsConfigurePage()
    {
        var browser = Browser.SignedIn("bob").Get("setup2faoptionform.aspx");
        var keys = Regex.Matches(browser.Html, "selectMethod\\(\"([^\"]*)\"\\)").Select(m => m.Groups[1].Value).ToArray();
        Assert.Equal(12, keys.Length);
        Assert.DoesNotContain("VOICE AUTHENTICATION", keys);
        var expected = new Dictionary<string, string>
        {
            ["SMS AND EMAIL"] = "configurePhoneEmail.aspx?method=SMS%20AND%20EMAIL",
            ["OUT OF BAND SMS"] = "configureOutOfBandSmsEmail.aspx?method=OUT%20OF%20BAND%20SMS",
            ["AUTHY AUTHENTICATOR"] = "configureAuthenticatorApps.aspx?method=AUTHY%20AUTHENTICATOR",
            ["KBA"] = "configureKba.aspx?method=SECURITY%20QUESTIONS",
            ["SOFT TOKEN"] = "configureMelronixAuthenticator.aspx?method=SOFT%20TOKEN",
        };
        foreach (var (key, page) in expected)
        {
            browser.Get("setup2faoptionform.aspx").Post("setup2faoptionform.aspx", "btnSubmit", ("hfSelectedOption", key));
            Assert.EndsWith("/en-US/" + page, browser.Location);
        }
    }

    [Fact]
    public void SmsCodeStoresTheMethod_EmptyPhoneIsRefused()
    {
        const string page = "configurePhoneEmail.aspx?method=SMS";
        var browser = Browser.SignedIn("erin").Get(page);
        browser.Post(page, "btnSendOtp", ("txtPhoneNumber", ""), ("txtEmail", ""));
        Assert.Contains("style=\"display:flex;\">Please make sure to enter your phone number.", browser.Html);

        browser.Post(page, "btnSendOtp", ("txtPhoneNumber", "+15550109001"), ("txtEmail", ""));
        Assert.Contains("A one-time code has been sent to +15550109001.", browser.Html);
        browser.PostCode(page, "btnValidateOtp", Site.Code("+15550109001") == "000000" ? "111111" : "000000");
        Assert.Contains("style=\"display:flex;\">400: Invalid otp entered. Please try again.", browser.Get(page).Html);

        browser.Post(page, "btnSendOtp", ("txtPhoneNumber", "+15550109001"), ("txtEmail", ""));
        browser.PostCode(page, "btnValidateOtp", Site.Code("+15550109001"));
        browser.AssertSignedIn();
        Assert.Equal(new[] { "OTP OVER SMS" }, OfferedAtNextSignIn("erin"));
    }

    [Fact]
    public void AuthenticatorCodeStoresTheSecret_WrongCodeIsRefused()
    {
        const string page = "configureAuthenticatorApps.aspx?method=GOOGLE AUTHENTICATOR";
        string Secret(Browser b) => Regex.Match(b.Html, "<span id=\"secretCodeLabel\">([A-Z2-7]+)</span>").Groups[1].Value;
        var browser = Browser.SignedIn("frank").Get(page);
        Assert.Contains("src='data:image/png;base64,iVBOR", browser.Html);
        Assert.Contains("https://play.google.com/store/apps/details?id=com.google.android.apps.authenticator2", browser.Html);

        string wrong = SignInTests.Totp(Secret(browser)) == "123456" ? "654321" : "123456";
        browser.Post(page, "btnSave", ("txtPasscode", wrong));
        Assert.Contains("400: Invalid otp entered. Please try again.", browser.Get(page).Html);
        string secret = Secret(browser);
        browser.Post(page, "btnSave", ("txtPasscode", SignInTests.Totp(secret)));
        browser.AssertSignedIn();

        Assert.Equal(new[] { "GOOGLE AUTHENTICATOR" }, OfferedAtNextSignIn("frank"));
        const string signIn = "tokenform.aspx?method=GOOGLE AUTHENTICATOR";
        browser = Browser.SignedIn("frank").Get(signIn).PostCode(signIn, "btnConfirm", SignInTests.Totp(secret));
        browser.AssertSignedIn();
    }

    [Fact]
    public void SecurityQuestionsAreRegisteredAndAskedAtNextSignIn_MissingAnswerIsRefused()
    {
        const string page = "configureKba.aspx?method=SECURITY QUESTIONS";
        var browser = Browser.SignedIn("carol").Get(page);
        browser.Post(page, "btnSave", ("ddlQuestion1", "pet"), ("txtAnswer1", "Tom"), ("ddlQuestion2", "book"), ("txtAnswer2", ""),
            ("txtCustomQuestion3", "What is your favourite colour?"), ("txtAnswer3", "Blue"));
        Assert.Contains("Please make sure to select all questions and provide answers for each.", browser.Html);

        browser.Post(page, "btnSave", ("ddlQuestion1", "pet"), ("txtAnswer1", "Tom"), ("ddlQuestion2", "book"), ("txtAnswer2", "Emma"),
            ("txtCustomQuestion3", "What is your favourite colour?"), ("txtAnswer3", "Blue"));
        browser.AssertSignedIn();
        Assert.Equal(new[] { "SECURITY QUESTIONS" }, OfferedAtNextSignIn("carol"));

        var answers = new Dictionary<string, string>
        {
            ["What was the name of your first pet?"] = "Tom",
            ["What is your favourite book?"] = "Emma",
            ["What is your favourite colour?"] = "Blue",
        };
        const string signIn = "kba.aspx?method=SECURITY QUESTIONS";
        browser = Browser.SignedIn("carol").Get(signIn);
        var questions = SignInTests.Questions(browser);
        browser.Post(signIn, "btnConfirm", ("txtAnswer1", answers[questions[0]]), ("txtAnswer2", answers[questions[1]]));
        browser.AssertSignedIn();
    }

    [Fact]
    public void EmailLinkStoresTheMethodOnceAccepted_EmptyEmailIsRefused()
    {
        const string page = "configureOutOfBandSmsEmail.aspx?method=OUT OF BAND EMAIL";
        var browser = Browser.SignedIn("grace").Get(page);
        browser.Post(page, "btnSendLink", ("txtEmail", ""), ("txtPhoneNumber", ""));
        Assert.Contains("style=\"display:flex;\">Please make sure to enter your email.", browser.Html);

        browser.Post(page, "btnSendLink", ("txtEmail", "grace.home@example.test"), ("txtPhoneNumber", ""));
        Assert.Contains("<div id=\"otpDiv\" style=\"display:flex;\">", browser.Html);
        Assert.Equal("{\"status\":false}", browser.Get(page + "&status=polling").Html);
        new Browser().Get(Site.Link("grace.home@example.test", "accept"));
        Assert.Equal("{\"status\":\"SUCCESS\"}", browser.Get(page + "&status=polling").Html);
        Assert.Contains("The second factor was passed.", browser.Get("default.aspx").Html);
        Assert.Equal(new[] { "EMAIL LINK" }, OfferedAtNextSignIn("grace"));
    }

    [Fact]
    public void MelronixAuthenticatorIsStoredOnceRegistered()
    {
        const string page = "configureMelronixAuthenticator.aspx?method=MOBILE AUTHENTICATION";
        var browser = Browser.SignedIn("heidi").Get(page);
        Assert.Contains("<img class='qr-code' src='data:image/png;base64,iVBOR", browser.Html);
        Assert.Equal("{\"Success\":false}", browser.Get(page + "&status=polling").Html);
        new Browser().Get(Site.Link("heidi@example.test", "accept"));
        Assert.Equal("{\"Success\":true}", browser.Get(page + "&status=polling").Html);
        Assert.Contains("The second factor was passed.", browser.Get("default.aspx").Html);
        Assert.Equal(new[] { "QR CODE AUTHENTICATION" }, OfferedAtNextSignIn("heidi"));
    }
}
