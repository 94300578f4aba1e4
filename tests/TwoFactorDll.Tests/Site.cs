/*
 * Test support that starts the site once for every test in the "site" collection and drives its
 * pages over HTTP. Site runs start.sh from the folder found by walking up from the test binaries,
 * waits for its ready line, and reads codes and links back from a log file under .site. Browser
 * keeps cookies, does not follow redirects so tests can check Location, and builds each postback
 * from the hidden fields of the page it fetched last. So Post only works after a Get or Post that
 * returned the page holding the form.
 */
using System.Diagnostics;
using System.Net;
using System.Text.RegularExpressions;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TwoFactorDll.Tests;

// Starts the program once with the README's start script and stops it after the last test.
public sealed class Site : IDisposable
{
    public const string Port = "18080";
    public static readonly string Root = FindRoot();
    public static string Pages => "http://127.0.0.1:" + Port + "/en-US/";
    private readonly Process process;

    public Site()
    {
        var info = new ProcessStartInfo("bash", "start.sh") { WorkingDirectory = Root, RedirectStandardOutput = true, RedirectStandardError = true };
        info.Environment["PORT"] = Port;
        info.Environment["FCGI_PORT"] = "19090";
        process = Process.Start(info);
        // Reads stderr asynchronously so the child never blocks on a full, unread error pipe.
        process.BeginErrorReadLine();
        string line;
        // Blocks until a line starting with "Sign in at" arrives; null means stdout closed first.
        while ((line = process.StandardOutput.ReadLine()) != null && !line.StartsWith("Sign in at")) { }
        if (line == null) throw new InvalidOperationException("start.sh ended before the site was up.");
        // Keeps draining the rest of stdout in the background, again so the script never stalls
        // writing output.
        Task.Run(() => process.StandardOutput.ReadToEnd());
    }

    public void Dispose()
    {
        // Kills the whole tree, not just bash, so processes started by the script stop too.
        process.Kill(entireProcessTree: true);
        process.WaitForExit();
    }

    private static string FindRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "start.sh"))) dir = dir.Parent;
        return dir.FullName;
    }

    // The last line of the stand-in's outbox addressed to the recipient.
    public static string Outbox(string recipient) =>
        File.ReadAllLines(Path.Combine(Root, ".site", "outbox.log")).Last(l => l.Contains(" to " + recipient + ":"));

    /// <summary>
    /// Takes the six digits that end the line, e.g. "...: 123456" gives "123456"; empty if the line
    /// has none.
    /// </summary>
    public static string Code(string recipient) => Regex.Match(Outbox(recipient), @"(\d{6})$").Groups[1].Value;

    /// <summary>
    /// answer is used as a regex pattern; the result is the non-space run that follows it and one
    /// space.
    /// </summary>
    public static string Link(string recipient, string answer) => Regex.Match(Outbox(recipient), answer + @" (\S+)").Groups[1].Value;
}

[CollectionDefinition("site")]
public class SiteCollection : ICollectionFixture<Site> { }

// A browser as far as these pages need one: cookies, GET, and postbacks of the last page's form.
public sealed class Browser
{
    private readonly CookieContainer cookies = new CookieContainer();
    private readonly HttpClient client;
    public string Html { get; private set; } = "";
    public HttpStatusCode Status { get; private set; }
    public string Location { get; private set; }

    /// <summary>
    /// With redirects off, a 302 stays the final response, so its Location header can be asserted.
    /// </summary>
    public Browser() => client = new HttpClient(new HttpClientHandler { CookieContainer = cookies, AllowAutoRedirect = false });

    public static Browser SignedIn(string user)
    {
        var browser = new Browser();
        browser.Send(HttpMethod.Post, "login.aspx", new Dictionary<string, string> { ["DomainUserName"] = "EXAMPLE\\" + user, ["UserPass"] = "secret" });
        Assert.EndsWith("/en-US/2faoptionform.aspx", browser.Location);
        return browser;
    }

    public Browser Get(string page) => Send(HttpMethod.Get, page, null);

    // Posts the last page's form back with its view state, the given fields and the button's name.
    public Browser Post(string page, string button, params (string Name, string Value)[] fields)
    {
        var form = new Dictionary<string, string>();
        // Collects hidden fields named "__" plus capitals, such as __VIEWSTATE, and decodes their
        // HTML-encoded values.
        foreach (Match m in Regex.Matches(Html, "<input type=\"hidden\" name=\"(__[A-Z]+)\" id=\"__[A-Z]+\" value=\"([^\"]*)\""))
            form[m.Groups[1].Value] = WebUtility.HtmlDecode(m.Groups[2].Value);
        foreach (var (name, value) in fields) form[name] = value;
        // Web Forms finds the clicked button by its name in the posted data; the value does not
        // matter.
        form[button] = "x";
        return Send(HttpMethod.Post, page, form);
    }

    public Browser PostCode(string page, string button, string code) =>
        Post(page, button, code.Select((c, i) => ("otpDigit" + (i + 1), c.ToString())).ToArray());

    public string Cookie(string name) => cookies.GetCookies(new Uri(Site.Pages))[name]?.Value;

    /// <summary>
    /// Tags become spaces so text from neighbouring elements does not run together.
    /// </summary>
    public string Text => WebUtility.HtmlDecode(Regex.Replace(Html, "<[^>]+>", " "));

    public void AssertSignedIn()
    {
        Assert.EndsWith("/en-US/default.aspx", Location);
        Assert.False(string.IsNullOrEmpty(Cookie("SessionId")));
        Assert.Contains("The second factor was passed.", Get("default.aspx").Html);
    }

    private Browser Send(HttpMethod method, string page, Dictionary<string, string> form)
    {
        // Absolute URLs, such as a Location value, are used as given; anything else is resolved
        // under Pages.
        var request = new HttpRequestMessage(method, page.StartsWith("http") ? page : Site.Pages + page);
        if (form != null) request.Content = new FormUrlEncodedContent(form);
        var response = client.Send(request);
        // Each call replaces Status, Location and Html, so they always describe the latest
        // response only.
        Status = response.StatusCode;
        Location = response.Headers.Location?.OriginalString;
        Html = response.Content.ReadAsStringAsync().Result;
        return this;
    }
}
