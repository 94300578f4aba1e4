/*
 * Runs the page where a signed-in user picks a second sign-in method. Page_PreInit rejects extra
 * path info and works out the page's base URL and help source. Page_Load then checks the session
 * credentials, logging off when they are missing, and on a first GET asks the remote service for
 * the user record and the sign-in policy, rendering one clickable entry per allowed method into
 * LiteralOptions. A postback from btnSubmit reads the chosen method from hfSelectedOption and
 * redirects to the page that runs it. Every redirect goes through SafeRedirect, and both API calls
 * go through CallMelroNixAPI, which signs each request and turns any failure into a JSON object
 * whose status is null.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Configuration;
using System.Net;
using System.IO;
using System.Collections;
using System.Text;
using System.Web.Script.Serialization;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace TwoFactorDll
{
    /// <summary>
    /// Session keys read here are DomainUserName, UserPass and SMSTOKEN; logoff clears these and
    /// the other sign-in keys before leaving the page.
    /// </summary>
    public class TwoFactorOption : System.Web.UI.Page
    {
        /// <summary>
        /// Filled from the session by login_required; BeginAuthentication later overwrites username
        /// with only the part after the backslash.
        /// </summary>
        private string username;
        private string password;
        public const string L_CompanyName_Text = "Work Resources";

        /// <summary>
        /// Set in Page_PreInit: a local help page when the LocalHelp setting is exactly the
        /// lowercase string "true", otherwise an external help address.
        /// </summary>
        public string sHelpSourceServer;
        public string sLocalHelp;
        public string strWorksSpaceName;
        /// <summary>
        /// Directory of the current page, so a request for /app/2fa/TwoFactorOption.aspx gives a
        /// base ending in /app/2fa/.
        /// </summary>
        public Uri baseUrl;

        protected HtmlForm form1;
        protected Literal LiteralOptions;
        /// <summary>
        /// Holds the method name posted back with btnSubmit; btnSubmit_Click reads it and treats an
        /// empty value as no choice made.
        /// </summary>
        protected HiddenField hfSelectedOption;
        protected Button btnSubmit;
        

        protected void btnSubmit_Click(object sender, EventArgs e)
        {
            string method = hfSelectedOption.Value;

            if (!string.IsNullOrEmpty(method))
            {
                // The SMS link method is renamed before routing so that it falls into the same
                // case as the out-of-band methods and reaches the push notification page.
                if (method == "SMS LINK")
                {
                    method = "OUT OF BAND SMS";
                }

                // Standard check for which 2FA method is selected
                string targetPage = string.Empty;
                Response.Write("Selected 2FA Method: " + HttpUtility.HtmlEncode(method));
                // Out-of-band and push methods share one page, security questions and mobile
                // authentication each have their own, and every other value lands on the token
                // page.
                switch (method)
                {
                    case "OUT OF BAND SMS":
                    case "OUT OF BAND EMAIL":
                    case "PUSH NOTIFICATIONS":
                        targetPage = "pushnotificationform.aspx";
                        break;
                    case "SECURITY QUESTIONS":
                        targetPage = "kba.aspx";
                        break;
                    case "MOBILE AUTHENTICATION":
                        targetPage = "mobileauthentication.aspx";
                        break;
                    // Any unlisted value, including all the code-entry methods such as OTP over
                    // email or SMS and the authenticator apps, is routed to the token form.
                    default:
                        targetPage = "tokenform.aspx";
                        break;
                }

                // Redirect with the selected 2FA method as query parameter
                if (!string.IsNullOrEmpty(targetPage))
                {
                    // The method travels to the next page in the query string; for "SMS LINK" the
                    // redirect target is pushnotificationform.aspx?method=OUT%20OF%20BAND%20SMS,
                    // since EscapeDataString turns each space into %20.
                    SafeRedirect($"{targetPage}?method={Uri.EscapeDataString(method)}");
                }
            }
            else
            {
                // No redirect happens in this branch, so the postback renders this same page again
                // with the message stored in the session.
                Session["Message"] = "Please select a 2FA method.";
            }
        }
        
        /// <summary>
        /// Clears every sign-in value this page or the later method pages keep in the session, then
        /// leaves for the logoff page.
        /// </summary>
        void logoff()
        {
            Session["UserPass"] = null;
            Session["DomainUserName"] = null;
            Session["txId"] = null;
            Session["authType"] = null;
            Session["SESSIONGUID"] = null;
            Session["SMSTOKEN"] = null;
            Session["Configured2FAMethods"] = null;
            SafeRedirect("../en-US/logoff.aspx");
            // Ending the response here stops the rest of the request, so Page_Load does not go on
            // to BeginAuthentication after a failed login check.
            Response.End();
        }

        // A simple version of redirect which checks if the URL is local and has
        // the same authority, otherwise redirects to the homepage.
        private void SafeRedirect(string strRedirectUrl)
        {
            string strHomepageUrl = null;

            if (!String.IsNullOrEmpty(strRedirectUrl))
            {
                // Relative targets such as "kba.aspx" are resolved against the URI built from the
                // Host header, so they land in the same directory as this page.
                Uri redirectUrl = new Uri(GetRealRequestUri(), strRedirectUrl);

                // Authority includes the port, so the target must match Request.Url in host, port
                // and scheme; otherwise the fallback below is used.
                if (redirectUrl.Authority.Equals(Request.Url.Authority) &&
                    redirectUrl.Scheme.Equals(Request.Url.Scheme))
                {
                    strHomepageUrl = redirectUrl.AbsoluteUri;
                }
            }

            if (strHomepageUrl == null)
            {
                // Also used when strRedirectUrl is null or empty.
                strHomepageUrl = "../en-US/default.aspx";
            }

            // Passing false leaves the response running, which is why each caller returns or does
            // nothing more after calling SafeRedirect.
            Response.Redirect(strHomepageUrl, false);
        }
    
        /// <summary>
        /// Rebuilds the request URL with the host and port from the Host header; with no Host
        /// header the request URL is returned unchanged.
        /// </summary>
        public static Uri GetRealRequestUri(HttpRequest request)
        {
	        if(String.IsNullOrEmpty(request.Headers["Host"])) return request.Url;
            UriBuilder uriBuilder = new UriBuilder(request.Url);
            string[] hostAndPort = request.Headers["Host"].Split(':');
            string host = hostAndPort[0];
            uriBuilder.Host = host;
            string portStr = hostAndPort.Length > 1 ? hostAndPort[1] : "";
            int port;
            // A header of "portal:8443" sets host portal and port 8443, while "portal" leaves an
            // empty port string that fails TryParse, so the port of request.Url is kept.
            if (Int32.TryParse(portStr, out port)) uriBuilder.Port = port;
            return uriBuilder.Uri;
        }
            
        /// <summary>
        /// Works only inside an HTTP request; outside one it throws ApplicationException instead of
        /// returning null.
        /// </summary>
        public static Uri GetRealRequestUri()
        {
            if(HttpContext.Current == null|| HttpContext.Current.Request == null) throw new ApplicationException("Cannot get current request.");
            return GetRealRequestUri(HttpContext.Current.Request);
        }
    
        private void Page_PreInit(object Sender, EventArgs e)
        {
            // Any extra path after the .aspx name, as in TwoFactorOption.aspx/extra, gets a 404
            // and ends the request before the page runs.
            if (Request.PathInfo.Length != 0)
            {
                Response.StatusCode = 404;
                Response.End();
            }

            // Resolving "." against the page URL drops the file name and keeps its directory, with
            // the host taken from GetRealRequestUri.
            baseUrl = new Uri(new Uri(GetRealRequestUri(), Request.FilePath), ".");
            sLocalHelp = ConfigurationManager.AppSettings["LocalHelp"];

            // The comparison is case-sensitive, so "True" or a missing setting selects the
            // external help address.
            if (sLocalHelp != null && sLocalHelp == "true")
            {
                sHelpSourceServer = "./rap-help.htm";
            }
            else
            {
                sHelpSourceServer = "http://go.microsoft.com/fwlink/?LinkId=141038";
            }

        }

        /// <summary>
        /// Both the domain user name and the password must be present and non-empty in the session;
        /// if either is missing, logoff ends the request.
        /// </summary>
        private void login_required()
        {
            username = (string)Session["DomainUserName"];
            password = (string)Session["UserPass"];

            if (username == null || username == "" || password == null || password == "")
            {
                logoff();
            }
        }

        private void Page_Load(object sender, EventArgs e)
        {
            login_required();
            // A SessionId cookie together with SMSTOKEN set to "SMS_AUTH" sends the user to the
            // home page instead of showing the method choice.
            if (Request.Cookies["SessionId"] != null && (string)Session["SMSTOKEN"] == "SMS_AUTH")
            {
                SafeRedirect("../en-US/default.aspx");
            }
            else
            {
                // Options are built only on the first GET; a postback goes on to btnSubmit_Click
                // without calling the service again.
                if (Page.IsPostBack)
                {
                    return;
                }
                BeginAuthentication();
            }
        }


        /// <summary>
        /// Looks up the user, then the sign-in policy, and either redirects (forced setup, or no
        /// second factor needed) or fills LiteralOptions with the allowed methods.
        /// </summary>
        private void BeginAuthentication()
        {
        
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            string[] domainUser = ((string)Session["DomainUserName"]).Split('\\');
            username = domainUser[1];
            string userDetails = FetchUserFromMelroNix(username);
            // If the user lookup failed, userDetails is null here: say so, and offer no methods.
            if (userDetails == null)
            {
                Session["Message"] = "500: An error occurred while challenging the user.";
                return;
            }
            // JavaScriptSerializer turns JSON objects into Dictionary<string, object> and JSON
            // arrays into ArrayList, which the casts below depend on.
            Dictionary<string, object> data = serializer.Deserialize<Dictionary<string, object>>(userDetails);
    
            if ((string)data["status"] == "SUCCESS")
            {
                // Only the first user in the returned list is used.
                ArrayList users = (ArrayList)data["users"];
                Dictionary<string, object> user = (Dictionary<string, object>)users[0];
                // When the service flags the account for 2FA setup on next login, the user goes to
                // the setup page before any policy lookup.
                bool enforce2FA = (bool)user["enforce_2faOnNextLogin"];
                if (enforce2FA)
                {
                    SafeRedirect("setup2faoptionform.aspx");
                    return;
                }

                // The local baseUrl below holds the service address from configuration and hides
                // the page field of the same name inside this method.
                string customerKey = System.Configuration.ConfigurationManager.AppSettings["CustomerID"];
                string baseUrl = System.Configuration.ConfigurationManager.AppSettings["BaseUrl"];
                string applicationName = System.Configuration.ConfigurationManager.AppSettings["ApplicationName"];
                string postData = "{\"customerKey\":\"" + customerKey + "\",\"username\":\"" + username +"\",\"applicationName\":\"" + applicationName + "\"}";
                string getPolicyURL = baseUrl + "/api/admin/policy/get";

                // On failure CallMelroNixAPI returns an object with only status and message, so
                // the missing secondFactorEnabled key below catches it.
                string response = CallMelroNixAPI(getPolicyURL, postData);
                Dictionary<string, object> responseJson = serializer.Deserialize<Dictionary<string, object>>(response);
                if (!responseJson.ContainsKey("secondFactorEnabled")) // the policy lookup failed
                {
                    Session["Message"] = "500: An error occurred while challenging the user.";
                    return;
                }
                // When the policy says no second factor is needed, the else branch records
                // SmsToken as "false" and sends the user home.
                if ((bool)responseJson["secondFactorEnabled"])
                {
                    if (responseJson.ContainsKey("user2FAMethods")) {
                        var user2FAMethods = responseJson["user2FAMethods"] as ArrayList;
                        if (user2FAMethods != null)
                        {
                            string options = "";
                            foreach (var method in user2FAMethods)
                            {
                                var methodObj = method as Dictionary<string, object>;
                                // Both keys must be present in each entry; a missing one throws
                                // KeyNotFoundException.
                                string optionDisplayName = methodObj["methodDisplayName"].ToString();
                                string optionName = methodObj["methodName"].ToString();
                                string optionDescription = "";
                                string optionLogoURI = "";
                                // CSS filter applied to the method icon by default; the Google and
                                // Microsoft authenticator cases clear it.
                                string filter = "filter: brightness(0) saturate(100%) invert(48%) sepia(92%) saturate(1964%) hue-rotate(341deg) brightness(91%) contrast(86%);";
                                // Matches methodName, not the display name, to choose an icon and
                                // a description; unknown names get neither.
                                switch (optionName)
                                {
                                    case "OTP OVER EMAIL":
                                        optionLogoURI = "images/email-icon.png";
                                        optionDescription = "You receive an email containing a 6-8 digit numeric key which you need to enter";
                                        break;
                                    case "EMAIL LINK":
                                        optionLogoURI = "images/link-icon.png";
                                        optionDescription = "You receive an email with link which you need to click to ACCEPT | DENY the transaction";
                                        break;
                                    case "GOOGLE AUTHENTICATOR":
                                        optionLogoURI = "images/google-icon.png";
                                        optionDescription = "You need to enter 6 digit passcode generated by Google Authenticator app";
                                        filter = "";
                                        break;
                                    case "SECURITY QUESTIONS":
                                        optionLogoURI = "images/question-icon.png";
                                        optionDescription = "You need to answer some knowledge based security questions which are only known to you to authenticate yourself";
                                        break;
                                    case "AUTHY AUTHENTICATOR":
                                        optionLogoURI = "images/authy-icon.png";
                                        optionDescription = "You need to enter 6 digit passcode generated by Authy Authenticator app";
                                        break;
                                    case "MICROSOFT AUTHENTICATOR":
                                        optionLogoURI = "images/windows-icon.png";
                                        optionDescription = "You need to enter 6 digit passcode generated by Microsoft Authenticator app";
                                        filter = "";
                                        break;
                                    case "SMS LINK":
                                        optionLogoURI = "images/link-icon.png";
                                        optionDescription = "You receive an sms with link, which you need to click to ACCEPT | DENY to complete the transaction";
                                        break;
                                    case "QR CODE AUTHENTICATION":
                                        optionLogoURI = "images/melronix-authenticator-icon.png";
                                        optionDescription = "You need to scan the barcode from your mobile using the melroNix Authenticator app";
                                        break;
                                    case "PUSH NOTIFICATIONS":
                                        optionLogoURI = "images/push-icon.png";
                                        optionDescription = "You receive a push notification on the MFA-Authenticator App by melroNix which you need to ACCEPT | DENY";
                                        break;
                                    case "SOFT TOKEN":
                                        optionLogoURI = "images/soft-token-icon.png";
                                        optionDescription = "You need to enter the 6-8 numeric key from the MFA-Authenticator App by melroNix to complete the MFA challenge";
                                        break;
                                    case "OTP OVER SMS AND EMAIL":
                                        optionLogoURI = "images/email-sms-icon.png";
                                        optionDescription = "You receive an sms and an email containing a numeric key which you need to enter";
                                        break;
                                    case "OTP OVER SMS":
                                        optionLogoURI = "images/message-icon.png";
                                        optionDescription = "You receive an SMS containing a 6-8 numeric key which you need to enter to authenticate yourself";
                                        break;
                                    default:
                                        optionLogoURI = "";
                                        optionDescription = "";
                                        break;
                                }
                                // The display name sits in a JavaScript string inside an HTML
                                // attribute, so it is JS-encoded first and HTML-encoded second; a
                                // quote becomes \" and then \&quot;, which the browser decodes
                                // back to \" before running the script.
                                options += "<a href='javascript:void(0)' class='method-option' onclick='selectMethod(\"" + HttpUtility.HtmlEncode(HttpUtility.JavaScriptStringEncode(optionDisplayName)) + "\")'>" +
                                    "<div class='icon'><img src='" + optionLogoURI + "' alt='" + HttpUtility.HtmlEncode(optionDisplayName) + " icon' class='method-icon' style='" + filter + "' /></div>" +
                                    "<div class='text-content'><h4>" + HttpUtility.HtmlEncode(optionName) + "</h4><p>" + optionDescription + "</p></div>" +
                                    "<div class='arrow'><img src='images/next-icon.png' alt='arrow icon' class='arrow-icon'/></div>" +
                                    "</a>";
                            }
                            // Replaces the whole option list at once; if user2FAMethods is missing
                            // or not a list, the literal is left empty.
                            LiteralOptions.Text = options;
                        }
                    }
                }
                else
                {
                    Session["SmsToken"] ="false";
                    SafeRedirect("../en-US/default.aspx");
                }
            }
        }

        /// <summary>
        /// Returns the user record as a JSON string when the service reports SUCCESS, and null for
        /// any other status, including the null status of a failed call.
        /// </summary>
        private string FetchUserFromMelroNix(string username)
        {
            string customerId = ConfigurationManager.AppSettings["CustomerID"];
            string baseURL = ConfigurationManager.AppSettings["BaseUrl"];
            string fetchUserPostData = "{\"customerKey\":\"" + customerId + "\",\"username\":\"" + username + "\"}";
            string fetchUserURL = baseURL + "/api/admin/users/get";
            // The request body carries the customer key and the user name, built as raw JSON text.
            string fetchUserApiResponse = CallMelroNixAPI(fetchUserURL, fetchUserPostData);
    
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            Dictionary<string, object> fetchUserResponse = serializer.Deserialize<Dictionary<string, object>>(fetchUserApiResponse);
    
            // A null status means melroNix didn't answer. A missing "status" key throws instead.
            string status = fetchUserResponse["status"]?.ToString();
            if (status == null)
            {
                return null;
            }
            // The parsed response is serialized again so that BeginAuthentication gets a JSON
            // string it can deserialize itself.
            if (status == "SUCCESS")
            {
                return serializer.Serialize(fetchUserResponse);
            }
    
            return null;
        }
    
        /// <summary>
        /// Sends DATA as a JSON POST to URL with signed headers and returns the response body as
        /// normalized JSON, or a status-null error object if anything fails.
        /// </summary>
        private string CallMelroNixAPI(string URL, string DATA) 
        { 
            try 
            { 
                string customerId = System.Configuration.ConfigurationManager.AppSettings["CustomerID"];
                string ApiKey = System.Configuration.ConfigurationManager.AppSettings["ApiKey"];
        
                // ServicePointManager is static, so this TLS 1.2 setting applies to every later
                // request in the application domain, not only this one.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(URL); 
                httpWebRequest.Method = "POST"; 
                httpWebRequest.ContentType = "application/json"; 

                // Calculate the number of milliseconds since January 1st, 1970
                long millisecondsSinceEpoch = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
                // The timestamp goes into both the hash and its own header, so the two always
                // carry the same value for one request.
                string currentTimeInMillis = millisecondsSinceEpoch.ToString();

                // Concatenate customerId, currentTimeInMillis, and ApiKey
                string hashInput = customerId + currentTimeInMillis + ApiKey;
                string stringHash;

                // Compute SHA-512 hash
                using (SHA512 sha512 = SHA512.Create())
                {
                    byte[] hashBytes = Encoding.UTF8.GetBytes(hashInput);
                    byte[] hashValue = sha512.ComputeHash(hashBytes);
                    // BitConverter gives uppercase hex pairs joined by dashes; removing the dashes
                    // leaves the 128-character SHA-512 digest used as the Authorization value.
                    stringHash = BitConverter.ToString(hashValue).Replace("-", String.Empty);
                }
                // Add headers following the specified pattern
                httpWebRequest.Headers.Add("Customer-Key", customerId);
                // Customer-Key, Timestamp and Authorization together let the service rebuild the
                // same hash from its copy of the API key.
                httpWebRequest.Headers.Add("Timestamp", currentTimeInMillis);
                httpWebRequest.Headers.Add("Authorization", stringHash);
        
                using (Stream stream = httpWebRequest.GetRequestStream()) 
                { 
                    // UTF8Encoding(false) writes no byte-order mark, so the body starts directly
                    // with the JSON text.
                    using (StreamWriter streamWriter = new StreamWriter(stream, new UTF8Encoding(false))) 
                    { 
                        streamWriter.Write(DATA); 
                    } 
                } 
                HttpWebResponse httpResponse = null; 
                try 
                { 
                    // A WebException without a response, such as a connection failure, skips the
                    // filter below and goes straight to the outer catch.
                    httpResponse = (HttpWebResponse)httpWebRequest.GetResponse(); 
                } 
                catch (WebException webException) when (webException.Response != null)
                {
                    // An error status: hand the service's answer on to the outer catch
                    using (StreamReader errorReader = new StreamReader(webException.Response.GetResponseStream()))
                        throw new WebException(webException.Message + " " + errorReader.ReadToEnd(), webException);
                } 
                // An error status was handed on above; any other failure of GetResponse went
                // straight to the outer catch.
                using (Stream stream = httpResponse.GetResponseStream()) 
                { 
                    // When the response stream is null, control falls through to the final return
                    // of null.
                    if(stream != null) 
                    { 
                        using (StreamReader streamReader = new StreamReader(stream)) 
                        { 
                            string result = streamReader.ReadToEnd(); 
                            JavaScriptSerializer js = new JavaScriptSerializer(); 
                            // The body is parsed and serialized again, so non-JSON responses throw
                            // and end up in the outer catch.
                            var objText = js.DeserializeObject(result); 
                            string responseString = js.Serialize(objText); 
                            return responseString; 
                        } 
                    } 
                } 
            } 
            catch (Exception ex) 
            { 
                // A null status tells the callers that melroNix didn't answer, and the message says why
                return new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { "status", null }, { "message", ex.Message } });
            }
            // Reached only when the response stream is null; callers then deserialize null rather
            // than a status-null object.
            return null; 
        } 
    }
}
