/*
 * Drives the sign-in pages through `Browser` to set up each second factor. It checks that each
 * method, once set up, is offered on the next sign-in. Each test follows one path: load the
 * configure page, trip the input checks, then finish the method with a code or an accepted link
 * read through `Site`. After that it either reads the headings of the choice page from a fresh
 * session, or signs in with the new method. The unknown user "nobody" is used to show the error
 * each page reports when the service refuses the call.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace TwoFactorDll.Tests;

// Setting up a method, then finding it offered at the next sign-in.
[Collection("site")]
public class SetUpTests
{
    /// <summary>
    /// Opens a new session for the user and returns the text of every `h4` heading on the choice
    /// page, in page order; the tests compare this for exact equality, so any leftover method fails
    /// them.
    /// </summary>
    private static string[] OfferedAtNextSignIn(string user) =>
        Regex.Matches(Browser.SignedIn(user).Get("2faoptionform.aspx").Html, "<h4>([^<]*)</h4>").Select(m => m.Groups[1].Value).ToArray();

    [Fact]
    public void EnabledMethodsAreListedAndEachLeadsToItsConfigurePage()
    {
        var browser = Browser.SignedIn("bob").Get("setup2faoptionform.aspx");
        var keys = Regex.Matches(browser.Html, "selectMethod\\(\"([^\"]*)\"\\)").Select(m => m.Groups[1].Value).ToArray();
        // Exactly twelve methods are offered for set-up, and "VOICE AUTHENTICATION" is never one
        // of them.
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
            // Reloads the set-up page before each post, so every key is submitted from the same
            // starting page rather than from the page the last redirect reached.
            browser.Get("setup2faoptionform.aspx").Post("setup2faoptionform.aspx", "btnSubmit", ("hfSelectedOption", key));
            // `Location` is the redirect target after the post; the expected paths keep their
            // spaces encoded as %20.
            Assert.EndsWith("/en-US/" + page, browser.Location);
        }
    }

    [Fact]
    public void SmsCodeStoresTheMethod_EmptyPhoneIsRefused()
    {
        const string page = "configurePhoneEmail.aspx?method=SMS";
        var browser = Browser.SignedIn("erin").Get(page);
        browser.Post(page, "btnSendOtp", ("txtPhoneNumber", ""), ("txtEmail", ""));
        // The `display:flex` style is asserted along with the text, so the message must be
        // visible, not only present in the markup.
        Assert.Contains("style=\"display:flex;\">Please make sure to enter your phone number.", browser.Html);

        browser.Post(page, "btnSendOtp", ("txtPhoneNumber", "+15550109001"), ("txtEmail", ""));
        Assert.Contains("A one-time code has been sent to +15550109001.", browser.Html);
        // Posts a code that is sure to differ from the one sent: if the sent code were "000000",
        // "111111" is used instead.
        browser.PostCode(page, "btnValidateOtp", Site.Code("+15550109001") == "000000" ? "111111" : "000000");
        // The error is read from a fresh load of the page, so it must survive the post and the
        // reload.
        Assert.Contains("style=\"display:flex;\">400: Invalid otp entered. Please try again.", browser.Get(page).Html);

        browser.Post(page, "btnSendOtp", ("txtPhoneNumber", "+15550109001"), ("txtEmail", ""));
        // A new code is requested first, and the code just sent to that number is the one posted.
        browser.PostCode(page, "btnValidateOtp", Site.Code("+15550109001"));
        browser.AssertSignedIn();
        Assert.Equal(new[] { "OTP OVER SMS" }, OfferedAtNextSignIn("erin"));

        // The email entered at set-up is where the codes go at the next sign-in.
        const string email = "configurePhoneEmail.aspx?method=EMAIL";
        // The email is typed here and is not taken from the account, so the next step can show
        // whether it was stored.
        browser = Browser.SignedIn("erin").Get(email).Post(email, "btnSendOtp", ("txtPhoneNumber", ""), ("txtEmail", "erin.new@example.test"));
        browser.PostCode(email, "btnValidateOtp", Site.Code("erin.new@example.test"));
        browser.AssertSignedIn();
        // At the next sign-in the EMAIL code goes to the address typed at set-up, which proves
        // that address was saved.
        Assert.Contains("A one-time code has been sent to erin.new@example.test.", Browser.SignedIn("erin").Get("tokenform.aspx?method=EMAIL").Html);

        browser = Browser.SignedIn("nobody").Get(page).Post(page, "btnSendOtp", ("txtPhoneNumber", "+15550109002"), ("txtEmail", ""));
        // The user "nobody" is unknown, so sending the code fails with the 500 message.
        Assert.Contains("style=\"display:flex;\">500: An error occurred while challenging the user.", browser.Html);
    }

    [Fact]
    public void AuthenticatorCodeStoresTheSecret_WrongCodeIsRefused()
    {
        const string page = "configureAuthenticatorApps.aspx?method=GOOGLE AUTHENTICATOR";
        // Reads the Base32 secret the page shows; the class `[A-Z2-7]` is the Base32 alphabet.
        string Secret(Browser b) => Regex.Match(b.Html, "<span id=\"secretCodeLabel\">([A-Z2-7]+)</span>").Groups[1].Value;
        // For an unknown user the page fails as it loads, before anything is posted.
        Assert.Contains("class=\"error\">500: An error occurred while challenging the user.", Browser.SignedIn("nobody").Get(page).Html);
        var browser = Browser.SignedIn("frank").Get(page);
        Assert.Contains("src='data:image/png;base64,iVBOR", browser.Html);
        Assert.Contains("https://play.google.com/store/apps/details?id=com.google.android.apps.authenticator2", browser.Html);

        // Picks a six-digit code that differs from the current one for the shown secret: if that
        // code were "123456", "654321" is used.
        string wrong = SignInTests.Totp(Secret(browser)) == "123456" ? "654321" : "123456";
        browser.Post(page, "btnSave", ("txtPasscode", wrong));
        Assert.Contains("400: Invalid otp entered. Please try again.", browser.Get(page).Html);
        // The secret is read again from the page reloaded after the failed attempt, because the
        // valid code must match the secret that page now shows.
        string secret = Secret(browser);
        browser.Post(page, "btnSave", ("txtPasscode", SignInTests.Totp(secret)));
        browser.AssertSignedIn();

        Assert.Equal(new[] { "GOOGLE AUTHENTICATOR" }, OfferedAtNextSignIn("frank"));
        const string signIn = "tokenform.aspx?method=GOOGLE AUTHENTICATOR";
        // Signing in with a code from the same secret proves the secret was stored against frank.
        browser = Browser.SignedIn("frank").Get(signIn).PostCode(signIn, "btnConfirm", SignInTests.Totp(secret));
        browser.AssertSignedIn();
    }

    [Fact]
    public void SecurityQuestionsAreRegisteredAndAskedAtNextSignIn_MissingAnswerIsRefused()
    {
        const string page = "configureKba.aspx?method=SECURITY QUESTIONS";
        // The answers carry accents and the third question is typed by the user, so both are
        // stored as entered.
        var fields = new[] { ("ddlQuestion1", "pet"), ("txtAnswer1", "Tomás"), ("ddlQuestion2", "book"), ("txtAnswer2", "Éowyn"),
            ("txtCustomQuestion3", "What is your favourite colour?"), ("txtAnswer3", "Blå") };
        // Without the method, or for an unknown user, nothing is registered and the page says so.
        Assert.Contains("400: Invalid answer entered. Please try again.", Browser.SignedIn("carol").Get("configureKba.aspx")
            .Post("configureKba.aspx", "btnSave", fields).Get("configureKba.aspx").Html);
        // For the unknown user the save fails with the 500 message, shown after a reload.
        Assert.Contains("500: An Error Occurred while validating OTP.", Browser.SignedIn("nobody").Get(page).Post(page, "btnSave", fields).Get(page).Html);

        var browser = Browser.SignedIn("carol").Get(page);
        browser.Post(page, "btnSave", ("ddlQuestion1", "pet"), ("txtAnswer1", "Tom"), ("ddlQuestion2", "book"), ("txtAnswer2", ""),
            ("txtCustomQuestion3", "What is your favourite colour?"), ("txtAnswer3", "Blue"));
        // One empty answer is enough for the page to refuse the whole form.
        Assert.Contains("Please make sure to select all questions and provide answers for each.", browser.Html);

        browser.Post(page, "btnSave", fields);
        browser.AssertSignedIn();
        Assert.Equal(new[] { "SECURITY QUESTIONS" }, OfferedAtNextSignIn("carol"));

        // Answers keep their accents: a different accent is a wrong answer.
        var answers = new Dictionary<string, string>
        {
            ["What was the name of your first pet?"] = "Tomás",
            ["What is your favourite book?"] = "Éowyn",
            ["What is your favourite colour?"] = "Blå",
        };
        const string signIn = "kba.aspx?method=SECURITY QUESTIONS";
        browser = Browser.SignedIn("carol").Get(signIn);
        var questions = SignInTests.Questions(browser);
        // Swaps one accent in each answer, so "Tomás" is posted as "Tomàs". The dictionary lookup
        // uses the real text of the question, so whichever question comes first gets a wrong
        // answer.
        browser.Post(signIn, "btnConfirm", ("txtAnswer1", answers[questions[0]].Replace('á', 'à').Replace('É', 'È').Replace('å', 'ä')),
            ("txtAnswer2", answers[questions[1]]));
        Assert.Contains("400: Invalid answer entered. Please try again.", browser.Get(signIn).Html);
        // The questions are read again because the new attempt may ask a different pair.
        questions = SignInTests.Questions(browser);
        browser.Post(signIn, "btnConfirm", ("txtAnswer1", answers[questions[0]]), ("txtAnswer2", answers[questions[1]]));
        browser.AssertSignedIn();
    }

    [Fact]
    public void EmailLinkStoresTheMethodOnceAccepted_EmptyEmailIsRefused()
    {
        const string page = "configureOutOfBandSmsEmail.aspx?method=OUT OF BAND EMAIL";
        var nobody = Browser.SignedIn("nobody").Get(page).Post(page, "btnSendLink", ("txtEmail", "nobody@example.test"), ("txtPhoneNumber", ""));
        // For the unknown user, sending the link fails with the 500 message.
        Assert.Contains("style=\"display:flex;\">500: An error occurred while challenging the user.", nobody.Html);
        var browser = Browser.SignedIn("grace").Get(page);
        browser.Post(page, "btnSendLink", ("txtEmail", ""), ("txtPhoneNumber", ""));
        Assert.Contains("style=\"display:flex;\">Please make sure to enter your email.", browser.Html);

        browser.Post(page, "btnSendLink", ("txtEmail", "grace.home@example.test"), ("txtPhoneNumber", ""));
        // After the link is sent, the waiting block is shown.
        Assert.Contains("<div id=\"otpDiv\" style=\"display:flex;\">", browser.Html);
        // The polling request answers JSON; `status` stays false until the link is used.
        Assert.Equal("{\"status\":false}", browser.Get(page + "&status=polling").Html);
        // The link is opened from a new `Browser` with no session, as a click from the mailbox
        // would be.
        new Browser().Get(Site.Link("grace.home@example.test", "accept"));
        // After the accept, polling reports the string "SUCCESS" in place of false.
        Assert.Equal("{\"status\":\"SUCCESS\"}", browser.Get(page + "&status=polling").Html);
        Assert.Contains("The second factor was passed.", browser.Get("default.aspx").Html);
        Assert.Equal(new[] { "EMAIL LINK" }, OfferedAtNextSignIn("grace"));
    }

    [Fact]
    public void MelronixAuthenticatorIsStoredOnceRegistered()
    {
        const string page = "configureMelronixAuthenticator.aspx?method=MOBILE AUTHENTICATION";
        Assert.Contains("class=\"error\">500: An error occurred while challenging the user.", Browser.SignedIn("nobody").Get(page).Html);
        // A method value the page does not know gives the 403 message.
        Assert.Contains("class=\"error\">403: The strong authentication method", Browser.SignedIn("heidi").Get("configureMelronixAuthenticator.aspx?method=OTHER").Html);
        var browser = Browser.SignedIn("heidi").Get(page);
        Assert.Contains("<img class='qr-code' src='data:image/png;base64,iVBOR", browser.Html);
        // This page polls with a `Success` key holding a boolean, unlike the link pages, which use
        // `status`.
        Assert.Equal("{\"Success\":false}", browser.Get(page + "&status=polling").Html);
        // The accept link is found by the user's email address.
        new Browser().Get(Site.Link("heidi@example.test", "accept"));
        Assert.Equal("{\"Success\":true}", browser.Get(page + "&status=polling").Html);
        Assert.Contains("The second factor was passed.", browser.Get("default.aspx").Html);
        Assert.Equal(new[] { "QR CODE AUTHENTICATION" }, OfferedAtNextSignIn("heidi"));
    }
}
