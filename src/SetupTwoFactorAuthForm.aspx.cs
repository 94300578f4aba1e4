/*
 * Lets a signed-in user pick a second-factor method and sends them on to the setup page for that
 * method. Page_PreInit rejects extra path info and sets the help link. Page_Load then checks the
 * session credentials and, on the first request only, fetches the customer's enabled methods from
 * a remote service and renders each one as a clickable option. The submit handler maps the posted
 * method name to a configuration page. All redirects go through SafeRedirect, which resolves the
 * target against the request URI built from the Host header. The two request methods sign each
 * call with the same timestamp-and-key SHA-512 header scheme.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.Script.Serialization;


using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Security.Cryptography;
using System.IO;
using System.Configuration;



namespace TwoFactorDll
{
    public partial class SetupTwoFactorAuthForm : System.Web.UI.Page
    {
        private String username;
        /// <summary>
        /// Read from the session only to check that the user is signed in; no other code shown
        /// reads it.
        /// </summary>
        private String password;
        public const String L_CompanyName_Text = "Work Resources";
        /// <summary>
        /// Set in Page_PreInit to a local help page or a remote help address, depending on the
        /// LocalHelp setting.
        /// </summary>
        public String sHelpSourceServer;
        public String sLocalHelp;
        public String strWorksSpaceName;
        /// <summary>
        /// Directory of the current page, resolved in Page_PreInit. The local of the same name in
        /// GetAllowed2FAMethods hides this field there.
        /// </summary>
        public Uri baseUrl;

        /// <summary>
        /// Runs on postback. The rendered options call selectMethod with their upper-cased key, and
        /// the choice arrives here in hfSelectedOption.
        /// </summary>
        public void btnSubmit_Click(object sender, EventArgs e)
        {
            string selected2FAMethod = hfSelectedOption.Value;

            if (!String.IsNullOrEmpty(selected2FAMethod))
            {
                // The options list sends "KBA" for security questions, so it is renamed to match
                // the case label below.
                if (selected2FAMethod == "KBA")
                {
                    selected2FAMethod = "SECURITY QUESTIONS";
                }

                string redirectPage = string.Empty;

                // Determine the redirect page based on the selected 2FA method
                Response.Write("Selected 2FA Method: " + HttpUtility.HtmlEncode(selected2FAMethod));

                // Example: "out_OF_BAND_SMS" is rendered as "OUT OF BAND SMS" and lands on
                // configureOutOfBandSmsEmail.aspx. Keys with no case here, such as "VOICE
                // AUTHENTICATION", fall to default, and no redirect happens.
                switch (selected2FAMethod)
                {
                    case "SMS":
                    case "EMAIL":
                    case "SMS AND EMAIL":
                        redirectPage = "configurePhoneEmail.aspx"; // Redirect for SMS/Email methods
                        break;
                    case "OUT OF BAND EMAIL":
                    case "OUT OF BAND SMS":
                        redirectPage = "configureOutOfBandSmsEmail.aspx"; // Redirect for Out-of-Band methods
                        break;
                    case "MICROSOFT AUTHENTICATOR":
                    case "GOOGLE AUTHENTICATOR":
                    case "AUTHY AUTHENTICATOR":
                        redirectPage = "configureAuthenticatorApps.aspx"; // Redirect for Authenticator apps
                        break;
                    case "SECURITY QUESTIONS":
                        redirectPage = "configureKba.aspx"; // Redirect for KBA (Knowledge-Based Authentication)
                        break;
                    case "SOFT TOKEN":
                    case "PUSH NOTIFICATIONS":
                    case "MOBILE AUTHENTICATION":
                        redirectPage = "configureMelronixAuthenticator.aspx"; // Redirect for MelroNix Authenticator
                        break;
                    default:
                        redirectPage = null; // In case the selection is invalid or not found
                        break;
                }

                // Redirect to the appropriate page if a valid 2FA method is selected
                if (!string.IsNullOrEmpty(redirectPage))
                {
                    // The method name is appended without encoding. Its spaces become %20 when
                    // SafeRedirect builds a Uri and takes AbsoluteUri.
                    SafeRedirect(redirectPage + "?method=" + selected2FAMethod);
                }
            }
            else
            {
                // Display a message if no 2FA selected.
                Session["Message"] = "Please select a 2FA method.";
            }
        }


        /// <summary>
        /// Clears every session key this page relies on before sending the user to the logoff page.
        /// </summary>
        private void logoff()
        {
            Session["UserPass"] = null;
            Session["DomainUserName"] = null;
            Session["txId"] = null;
            Session["authType"] = null;
            Session["SESSIONGUID"] = null;
            SafeRedirect("../en-US/logoff.aspx");
            // Stops the rest of the page lifecycle. SafeRedirect passes false, so the response
            // would otherwise keep running after the redirect.
            Response.End();
        }
        /// <summary>
        /// Resolves a relative or absolute target against the Host-based request URI. It keeps the
        /// target only when its scheme and authority equal those of Request.Url; otherwise it falls
        /// back to the default page.
        /// </summary>
        private void SafeRedirect(String strRedirectUrl)
        {
            String strRedirectUrlSafe = null;

            if (!String.IsNullOrEmpty(strRedirectUrl))
            {
                // Throws ApplicationException when there is no current HTTP context.
                Uri redirect = new Uri(GetRealRequestUri(), strRedirectUrl);
                if (redirect.Authority.Equals(Request.Url.Authority) && redirect.Scheme.Equals(Request.Url.Scheme))
                    strRedirectUrlSafe = redirect.AbsoluteUri;
            }

            if (strRedirectUrlSafe == null)
                strRedirectUrlSafe = "../en-US/default.aspx";

            // false means the response is not ended here, so code after the call and later page
            // events still run.
            Response.Redirect(strRedirectUrlSafe, false); // Redirect to request url
        }

        /// <summary>
        /// Rebuilds the request URI with the host and port taken from the Host header. Example:
        /// "name:8443" sets the host to name and the port to 8443. A header without a colon, or
        /// with a port that doesn't parse, keeps the port from request.Url.
        /// </summary>
        public static System.Uri GetRealRequestUri(System.Web.HttpRequest request)
        {
            if (string.IsNullOrEmpty(request.Headers["Host"]))
                return request.Url;

            UriBuilder uri = new UriBuilder(request.Url);
            string[] hostParts = request.Headers["Host"].Split(':');
            string host = hostParts[0];
            uri.Host = host;
            string portStr = hostParts.Length > 1 ? hostParts[1] : "";
            int port;
            if (Int32.TryParse(portStr, out port))
                uri.Port = port;
            return uri.Uri;
        }

        /// <summary>
        /// Convenience overload for the current request. It needs an active HttpContext.
        /// </summary>
        public static System.Uri GetRealRequestUri()
        {
            if (HttpContext.Current == null || HttpContext.Current.Request == null)
                throw new ApplicationException("Cannot get current request.");

            return GetRealRequestUri(HttpContext.Current.Request);
        }

        private void Page_PreInit(Object Sender, EventArgs e)
        {
            // Any extra path after the .aspx (PathInfo) is answered with 404 and nothing else is
            // processed.
            if (Request.PathInfo.Length != 0)
            {
                Response.StatusCode = 404;
                Response.End();
            }

            // Resolving "." against the page path drops the file name, so /app/Setup.aspx gives
            // /app/.
            baseUrl = new Uri(new Uri(GetRealRequestUri(), Request.FilePath), ".");

            sLocalHelp = ConfigurationManager.AppSettings["LocalHelp"];
            // Only the exact string "true" picks the local help file; a missing setting or any
            // other value uses the remote link.
            if (sLocalHelp != null && sLocalHelp == "true")
            {
                sHelpSourceServer = "./rap-help.htm";//link to the local rap help file
            }
            else
            {
                sHelpSourceServer = "http://go.microsoft.com/fwlink/?LinkId=141038";
            }

        }
        /// <summary>
        /// Logs off when either the user name or the password in the session is null or empty.
        /// </summary>
        private void login_required()
        {
            username = (String)Session["DomainUserName"];
            password = (String)Session["UserPass"];
            if (username == null || username == "" || password == null || password == "")
            {
                logoff();
            }
        }
        private void Page_Load(object sender, EventArgs e)
        {
            login_required();
            // A SessionId cookie sends the user to the default page instead of showing the
            // options.
            if (Request.Cookies["SessionId"] != null)
            {
                SafeRedirect("../en-US/default.aspx");
            }
            else
            {
                // Options are built only on the first GET; postbacks go straight to
                // btnSubmit_Click.
                if (this.Page.IsPostBack)
                    return;

                // Fetch and generate 2FA options dynamically
                GetAllowed2FAMethods();
            }
        }
        // Fetch the allowed 2FA methods and generate the UI

        private void GetAllowed2FAMethods()
        {
            String userName = (String)Session["DomainUserName"];
            String[] usernameParts = userName.Split('\\');
            username = usernameParts[1];

            string customerKey = ConfigurationManager.AppSettings["CustomerID"];
            string baseUrl = ConfigurationManager.AppSettings["BaseUrl"];
            string apiName = ConfigurationManager.AppSettings["ApplicationName"];
            string apiKey = ConfigurationManager.AppSettings["ApiKey"];

            // Initialize JavaScript serializer
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            string apiEndpoint = "/api/admin/customer-options/getall";
            try
            {

                // The customer key is appended to the query string as-is, without URL encoding.
                string requestUrl = baseUrl + apiEndpoint + "?customerKey=" + customerKey;

                // ServicePointManager is process-wide, so this limits every later outgoing request
                // in the application to TLS 1.2.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(requestUrl);
                request.Method = "GET";

                // Calculate time and Authorization.
                var epochStart = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                TimeSpan timeSpan = DateTime.UtcNow - epochStart;
                // Milliseconds since the Unix epoch in UTC. The same decimal string goes into the
                // hash and into the Timestamp header.
                long timestampMillis = Convert.ToInt64(timeSpan.TotalMilliseconds);

                string timestamp = timestampMillis.ToString();
                // The order is fixed: customer key, then timestamp, then API key, concatenated
                // with no separators.
                string stringToHash = customerKey + timestamp + apiKey;

                string hashValue;
                using (SHA512 sha512Hash = SHA512.Create())
                {
                    byte[] sourceBytes = Encoding.UTF8.GetBytes(stringToHash);
                    byte[] hashBytes = sha512Hash.ComputeHash(sourceBytes);
                    // BitConverter gives upper-case hex pairs joined by dashes; removing the
                    // dashes leaves 128 hex characters for the 64-byte digest.
                    hashValue = BitConverter.ToString(hashBytes).Replace("-", string.Empty);
                }

                request.Headers.Add("Customer-Key", customerKey);
                request.Headers.Add("Timestamp", timestamp);
                request.Headers.Add("Authorization", hashValue);

                HttpWebResponse response = null;

                try
                {
                    // Non-success statuses throw WebException. The filter below only catches those
                    // that carry a response body.
                    response = (HttpWebResponse)request.GetResponse();
                }
                catch (WebException webException) when (webException.Response != null)
                {
                    // An error status: hand the service's answer on to the outer catch
                    using (StreamReader errorReader = new StreamReader(webException.Response.GetResponseStream()))
                        throw new WebException(webException.Message + " " + errorReader.ReadToEnd(), webException);
                }

                using (Stream stream = response.GetResponseStream())
                {
                    if (stream != null)
                    {
                        using (StreamReader reader = new StreamReader(stream))
                        {
                            string responseContent = reader.ReadToEnd();
                            string enabledMethodsJson;
                            // DeserializeObject returns a string-keyed dictionary for a JSON
                            // object, so ContainsKey and the indexer work through dynamic.
                            dynamic customerOptions = serializer.DeserializeObject(responseContent);
                            List<string> methods = new List<string>();
                            // The built-in list is used when ENDUSER_DEFAULT_2FA_AUTH_METHOD is
                            // absent or null. Otherwise the list comes from
                            // ENDUSER_2FA_ENABLED_METHODS.
                            if (!customerOptions.ContainsKey("ENDUSER_DEFAULT_2FA_AUTH_METHOD") || customerOptions["ENDUSER_DEFAULT_2FA_AUTH_METHOD"] == null)
                            {
                                // Use the default 2FA methods
                                enabledMethodsJson = "{\"voice_AUTHENTICATION\":true,\"mobile_AUTHENTICATION\":true,\"google_AUTHENTICATOR\":true,\"microsoft_AUTHENTICATOR\":true,\"out_OF_BAND_SMS\":true,\"push_NOTIFICATIONS\":true,\"authy_AUTHENTICATOR\":true,\"seamoon_DISPLAY_TOKEN\":true,\"out_OF_BAND_EMAIL\":true,\"phone_VERIFICATION\":true,\"hardware_TOKEN\":true,\"sms\":true,\"kba\":true,\"soft_TOKEN\":true,\"email\":true,\"sms_AND_EMAIL\":true}";
                            }
                            else
                            {
                                // This value is expected to be JSON text held in a string; it is
                                // parsed a second time below.
                                enabledMethodsJson = customerOptions["ENDUSER_2FA_ENABLED_METHODS"];
                            }
                            char escapeCharacter = '\\';
                            // Removes every backslash so that escaped quotes become plain ones.
                            // For example {\"sms\":true} becomes {"sms":true}, which parses.
                            enabledMethodsJson = enabledMethodsJson.Replace(escapeCharacter.ToString(), string.Empty);
                            dynamic enabledMethods = serializer.DeserializeObject(enabledMethodsJson);
                            string twoFaOptions = "";

                            foreach (KeyValuePair<string, object> kvp in enabledMethods)
                            {
                                // These two keys are never shown, whatever their value.
                                if (kvp.Key == "seamoon_DISPLAY_TOKEN" || kvp.Key == "duo")
                                {
                                    continue;
                                }
                                // "sms_AND_EMAIL" becomes "SMS AND EMAIL". This form is matched by
                                // the switch below and sent to selectMethod.
                                var convertedKey = kvp.Key.Replace("_", " ").ToUpper();
                                // Accepts a JSON boolean or a string such as "true"; a value it
                                // cannot convert throws into the outer catch.
                                var isEnabled = Convert.ToBoolean(kvp.Value);
                                string name = "";
                                // Only enabled methods produce HTML. Each one becomes an anchor
                                // with an icon, a name, a description and an arrow, and all of
                                // them are concatenated into twoFaOptions.
                                if (isEnabled)
                                {
                                    methods.Add(convertedKey);
                                    string description = "";
                                    string iconSrc = "";
                                    // Default icon colouring. The Google and Microsoft cases below
                                    // clear it.
                                    string filterStyle = "filter: brightness(0) saturate(100%) invert(48%) sepia(92%) saturate(1964%) hue-rotate(341deg) brightness(91%) contrast(86%);";

                                    // Assigning different icons and names based on the key
                                    switch (convertedKey)
                                    {

                                        case "EMAIL":
                                            name = "OTP over Email";
                                            iconSrc = "images/email-icon.png";
                                            description = "You receive an email containing a 6-8 digit numeric key which you need to enter";
                                            break;
                                        case "OUT OF BAND EMAIL":
                                            name = "Email link";
                                            iconSrc = "images/link-icon.png";
                                            description = "You receive an email with link which you need to click to ACCEPT | DENY the transaction";
                                            break;
                                        case "GOOGLE AUTHENTICATOR":
                                            name = "Google Authenticator";
                                            iconSrc = "images/google-icon.png";
                                            description = "You need to enter 6 digit passcode generated by Google Authenticator app";
                                            filterStyle = ""; // No filter for this icon
                                            break;
                                        case "KBA":
                                            name = "Security Question";
                                            iconSrc = "images/question-icon.png";
                                            description = "You need to answer some knowledge based security questions which are only known to you to authenticate yourself";
                                            break;
                                        case "AUTHY AUTHENTICATOR":
                                            name = "Authy Authenticator";
                                            iconSrc = "images/authy-icon.png";
                                            description = "You need to enter 6 digit passcode generated by Authy Authenticator app";
                                            break;
                                        case "MICROSOFT AUTHENTICATOR":
                                            name = "Microsoft Authenticator";
                                            iconSrc = "images/windows-icon.png";
                                            description = "You need to enter 6 digit passcode generated by Microsoft Authenticator app";
                                            filterStyle = ""; // No filter for this icon
                                            break;
                                        case "OUT OF BAND SMS":
                                            name = "SMS link";
                                            iconSrc = "images/link-icon.png";
                                            description = "You receive an sms with link, which you need to click to ACCEPT | DENY to complete the transaction";
                                            break;
                                        case "MOBILE AUTHENTICATION":
                                            name = "QR Code Authentication";
                                            iconSrc = "images/melronix-authenticator-icon.png";
                                            description = "You need to scan the barcode from your mobile using the melroNix Authenticator app";
                                            break;
                                        case "PUSH NOTIFICATIONS":
                                            name = "Push Notification";
                                            iconSrc = "images/push-icon.png";
                                            description = "You receive a push notification on the MFA-Authenticator App by melroNix which you need to ACCEPT | DENY";
                                            break;
                                        case "SOFT TOKEN":
                                            name = "Soft Token";
                                            iconSrc = "images/soft-token-icon.png";
                                            description = "You need to enter the 6-8 numeric key from the MFA-Authenticator App by melroNix to complete the MFA challenge";
                                            break;
                                        case "SMS AND EMAIL":
                                            name = "OTP over SMS and Email";
                                            iconSrc = "images/email-sms-icon.png";
                                            description = "You receive an sms and an email containing a numeric key which you need to enter";
                                            break;
                                        case "SMS":
                                            name = "OTP over SMS";
                                            iconSrc = "images/message-icon.png";
                                            description = "You receive an SMS containing a 6-8 numeric key which you need to enter to authenticate yourself";
                                            break;

                                        // Enabled keys without a case here still get an option,
                                        // but with an empty name, icon and description.
                                        default:
                                            iconSrc = "";
                                            description = "";
                                            break;
                                    }

                                    // Add the option with the selected 2FA method in the onclick
                                   twoFaOptions += "<a href='javascript:void(0)' class='method-option' onclick='selectMethod(\"" + convertedKey + "\")'><div class='icon'><img src='" + iconSrc + "' alt='" + name + " icon' class='method-icon' style='" + filterStyle + "' /></div><div class='text-content'><h4>" +
                                name + "</h4><p>" + description + "</p></div><div class='arrow'><img src='images/next-icon.png' alt='arrow icon' class='arrow-icon'/></div></a>";

                                }

                            }

                            // Set the dynamically generated options to the literal control
                            LiteralOptions.Text = twoFaOptions;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The options could not be fetched or read: say so instead of showing an empty list
                Session["Message"] = "500: An error occurred while fetching the 2FA methods. " + ex.Message;
            }


        }

        // Method to fetch user details from melroNix API
        private string FetchUserFromMelroNix(string username)
        {
            // Reads the same customer key and base URL settings that GetAllowed2FAMethods uses.
            string customerKey = ConfigurationManager.AppSettings["CustomerID"];
            string baseUrl = ConfigurationManager.AppSettings["BaseUrl"];

            // Create JSON payload as inline string
            string jsonPayload = "{\"customerKey\":\"" + customerKey + "\",\"username\":\"" + username + "\"}";

            // API endpoint
            string apiEndpoint = baseUrl + "/api/admin/users/get";

            // Call the API and get the response
            string responseContent = CallMelroNixAPI(apiEndpoint, jsonPayload);

            // A failed call still yields JSON, because CallMelroNixAPI returns a body whose status
            // is null.
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            var responseDictionary = serializer.Deserialize<Dictionary<string, object>>(responseContent);

            // Check the standard status response from melroNix
            if (responseDictionary["status"] == null)
            {
                // User does not exist in melroNix
                return null;
            }
            else if (responseDictionary["status"].ToString() == "SUCCESS")
            {
                // User exists in melroNix
                return serializer.Serialize(responseDictionary);
            }

            // Any status other than SUCCESS is treated the same as a missing user.
            return null;
        }


        /// <summary>
        /// POSTs DATA as JSON to URL with the same Customer-Key, Timestamp and Authorization
        /// headers as GetAllowed2FAMethods. It returns the response parsed and serialized again.
        /// </summary>
        private string CallMelroNixAPI(string URL, string DATA)
        {
            try
            {
                string customerKey = ConfigurationManager.AppSettings["CustomerID"];
                string apiKey = ConfigurationManager.AppSettings["ApiKey"];

                // Process-wide setting, as in GetAllowed2FAMethods.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(URL);
                request.Method = "POST";
                request.ContentType = "application/json";

                // Generate time and signature for the client request.
                var epochStart = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                TimeSpan timeSpan = DateTime.UtcNow - epochStart;
                long timestampMillis = Convert.ToInt64(timeSpan.TotalMilliseconds);
                string timestamp = timestampMillis.ToString();
                string stringToHash = customerKey + timestamp + apiKey;

                string hashValue;
                using (SHA512 sha512Hash = SHA512.Create())
                {
                    byte[] sourceBytes = Encoding.UTF8.GetBytes(stringToHash);
                    byte[] hashBytes = sha512Hash.ComputeHash(sourceBytes);
                    hashValue = BitConverter.ToString(hashBytes).Replace("-", string.Empty);
                }

                request.Headers.Add("Customer-Key", customerKey);
                request.Headers.Add("Timestamp", timestamp);
                request.Headers.Add("Authorization", hashValue);

                // Encode the JSON data and include it in the body
                using (Stream stream = request.GetRequestStream())
                {
                    // The body is written as UTF-8, without a byte order mark.
                    using (StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(false)))
                    {
                        // Disposing the writer flushes and closes the request stream, which must
                        // happen before GetResponse sends the request.
                        writer.Write(DATA);
                    }
                }

                HttpWebResponse response = null;

                try
                {
                    // Error statuses that carry a body are re-thrown below with that body in the
                    // message.
                    response = (HttpWebResponse)request.GetResponse();
                }
                catch (WebException webException) when (webException.Response != null)
                {
                    // An error status: hand the service's answer on to the outer catch
                    using (StreamReader errorReader = new StreamReader(webException.Response.GetResponseStream()))
                        throw new WebException(webException.Message + " " + errorReader.ReadToEnd(), webException);
                }

                using (Stream stream = response.GetResponseStream())
                {
                    if (stream != null)
                    {
                        using (StreamReader reader = new StreamReader(stream))
                        {
                            string responseContent = reader.ReadToEnd();
                            JavaScriptSerializer serializer = new JavaScriptSerializer();
                            object result = serializer.DeserializeObject(responseContent);
                            // Parsing and serializing again returns normalized JSON rather than
                            // the raw response text.
                            string resultJson = serializer.Serialize(result);
                            return resultJson;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception while calling the service ends here: a null status tells the
                // caller that melroNix didn't answer, and the message says why.
                return new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { "status", null }, { "message", ex.Message } });
            }
            // Reached only when the response stream is null.
            return null;
        }

    }
}
