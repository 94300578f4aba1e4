/*
 * Runs a page that enrolls a signed-in user in an authenticator app. On first load it asks the
 * remote API for a new shared secret and shows it as a QR code and as text; on save it checks the
 * typed passcode against that secret and records the chosen method in the user's profile. Every
 * remote call goes through CallMelroNixAPI, which signs each request with a SHA-512 hash and
 * returns JSON text. configureQR, ValidateOtp and ConfigureUser may first look the user up through
 * FetchUserFromMelroNix to get the email the API keys on. State crosses requests through Session:
 * DomainUserName and UserPass gate access, secret carries the issued secret from load to save, and
 * Message carries errors across redirects.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.Web.Script.Serialization;
using System.Web.UI;

namespace TwoFactorDll
{
    public class ConfigureAuthenticatorAppsForm : Page
    {
        /// <summary>
        /// Filled by login_required from Session to check that both DomainUserName and UserPass are
        /// present; the handlers read Session again rather than these fields.
        /// </summary>
        private string username = null;
        private string password = null;
        public const string L_CompanyName_Text = "Work Resources";
        /// <summary>
        /// Set in Page_PreInit: a relative help page when LocalHelp is "true", otherwise an
        /// external link.
        /// </summary>
        public string sHelpSourceServer;
        public string sLocalHelp;
        public string strWorksSpaceName;
        /// <summary>
        /// Directory of the current page, rebuilt on every request in Page_PreInit from the
        /// Host-adjusted URI.
        /// </summary>
        public Uri baseUrl;
        /// <summary>
        /// Filled in Page_Load for the three authenticator app cases of the switch; for any other
        /// method these stay null.
        /// </summary>
        protected string appDescription;
        protected string appIconUrl;
        protected string androidUrl;
        protected string iosUrl;

        /// <summary>
        /// Handles the passcode submit: takes the secret issued on first load, validates the typed
        /// code against it, then hands the JSON result to onValidateResponse, which either records
        /// the method or reloads the page with a message.
        /// </summary>
        protected void btnSave_Click(object sender, EventArgs e)
        {
            // Retrieve the secret from the session
            string secret;
            if (Session["secret"] != null)
            {
                secret = (string)Session["secret"];
                // The secret is removed once read, so each issued secret serves one attempt; a
                // failed attempt reloads the page, and that non-postback load issues a new secret.
                Session["secret"] = null;
            }
            else
            {
                // With no secret in Session, for example on a repeated submit, validation still
                // goes ahead with null.
                secret = null;
            }

            // Extract username in case the user signs in with domain/username
            // Extract the selectedMethod from the query params
            string selectedMethod = Request.QueryString["method"];
            // Get the user
            string username = (string)Session["DomainUserName"];
            string[] usernameParts = username.Split('\\');
            username = usernameParts[1];
            // Retrieve the typed otp
            string otp = txtPasscode.Text;
            // Validate the passcode
            var validateResponse = ValidateOtp(otp, username, secret, selectedMethod);
            var serializer = new JavaScriptSerializer();
            // ValidateOtp answers with a Success key and, on failure, a Message key, which
            // onValidateResponse reads.
            var deserializedValidateResponse = serializer.Deserialize<Dictionary<string, object>>(validateResponse);

            this.onValidateResponse(deserializedValidateResponse);
        }

        private void onValidateResponse(Dictionary<string, object> response)
        {
            // Success can be cast directly because every answer ValidateOtp builds includes it.
            if ((bool)response["Success"])
            {
                this.onValidationSuccess(response);
            }
            else
            {
                this.onValidationFailed(response);
            }
        }

        private void onValidationFailed(Dictionary<string, object> response)
        {
            // The message is parked in Session because the redirect below discards this response.
            string errorMessage = (string)response["Message"];
            Session["Message"] = errorMessage;
            // Instead of appending the query parameter, use the current page's URL
            string redirectUrl = Request.RawUrl;
            // Redirecting to RawUrl keeps the method query parameter and makes a plain GET, so
            // Page_Load runs its first-load path and requests a fresh secret.
            Response.Redirect(redirectUrl);
        }

        private void onValidationSuccess(Dictionary<string, object> response)
        {
            var serializer = new JavaScriptSerializer();
            // Extract the selected method from the query params
            var selectedMethod = Request.QueryString["method"];
            // Get the username
            string username = (string)Session["DomainUserName"];
            string[] usernameParts = username.Split('\\');
            username = usernameParts[1];
            // Need to call update api to set values in the user profile.
            var userResponse = ConfigureUser(username, selectedMethod, "");

            var deserializedUserResponse = serializer.Deserialize<Dictionary<string, object>>(userResponse);
            // Each answer ConfigureUser builds has a status key; only the text SUCCESS counts as
            // stored.
            if (deserializedUserResponse["status"].ToString() == "SUCCESS")
            {
                // The GUID goes into Session and into the SessionId cookie, which expires 480
                // minutes (8 hours) from now; Page_Load later treats this cookie plus the SMSTOKEN
                // flag as a finished enrollment and skips to the default page.
                string sessionId = Guid.NewGuid().ToString();
                Session["SESSIONGUID"] = sessionId;
                HttpCookie cookie = new HttpCookie("SessionId");
                DateTime now = DateTime.Now;
                cookie.Value = sessionId;
                cookie.Expires = now.AddMinutes(480);
                Response.Cookies.Add(cookie);
                Session["SMSTOKEN"] = "SMS_AUTH";
                // The relative target resolves against this request's URI, so from
                // /app/mfa/page.aspx it becomes /app/en-US/default.aspx.
                SafeRedirect("../en-US/default.aspx");
            }
            else
            {
                // The method was not stored: show why on a fresh page, which issues a new secret
                Session["Message"] = deserializedUserResponse["message"];
                Response.Redirect(Request.RawUrl);
            }
        }

        /// <summary>
        /// Writes the selected method into the user's profile through the remote API and returns
        /// JSON with a status and, on failure, a message. When the method is in
        /// ShouldFetchUserFromMelronix's list, the user record is fetched first and its email field
        /// becomes the username the update is keyed on.
        /// </summary>
        public string ConfigureUser(string username, string selectedMethod, string phone)
        {
            var serializer = new JavaScriptSerializer();
            var BASEURL = ConfigurationManager.AppSettings["BaseUrl"];
            var CUSTOMERID = ConfigurationManager.AppSettings["CustomerID"];

            // Craft url to update user profile
            var melronixUpdateUserUrl = BASEURL + "/api/admin/users/update";
            Dictionary<string, object> user = new Dictionary<string, object>() { { "username", username } };
            if (ShouldFetchUserFromMelronix(username, selectedMethod))
            {

                // Call get user API to fetch the users email id.
                var userResponse = FetchUserFromMelroNix(username);
                if (userResponse == null) // the user lookup failed
                {
                    // A failed lookup stops here, before any update is sent.
                    return serializer.Serialize(new { status = "FAILED", message = "500: An error occurred while challenging the user." });
                }
                user = serializer.Deserialize<Dictionary<string, object>>(userResponse);
                // The record's own username replaces the one passed in.
                username = (string)user["username"];
            }
            Dictionary<string, object> updateBody = new Dictionary<string, object>();
            updateBody["customerKey"] = CUSTOMERID;
            updateBody["username"] = Convert.ToString(user["email"]);
            updateBody["authType"] = selectedMethod;
            updateBody["phone"] = phone;
            // Sent as the string "false", not as a JSON boolean.
            updateBody["enforce2faOnNextLogin"] = "false";
            var melroNixUpdatePostData = serializer.Serialize(updateBody);
            var response = CallMelroNixAPI(melronixUpdateUserUrl, melroNixUpdatePostData);
            var statusDetails = serializer.Deserialize<Dictionary<string, object>>(response);
            // A null status is what CallMelroNixAPI returns when the call itself failed, as
            // opposed to the service refusing the update.
            if (statusDetails["status"] == null)
            {
                return serializer.Serialize(new { status = "FAILED", message = "500: An error occurred while challenging the user." });
            }

            if (statusDetails["status"].ToString() != "SUCCESS")
            {
                // Any other status from the service is passed through with a fixed message.
                return serializer.Serialize(new { status = statusDetails["status"], message = "403: The strong authentication method you selected is not configured yet. Please configure it." });
            }
            return serializer.Serialize(new { status = statusDetails["status"] });
        }

        #region HANDLE SWITCH BACK
        /// <summary>
        /// Goes back to the method selection page without clearing anything in Session.
        /// </summary>
        protected void btnBack_Click(object sender, EventArgs e)
        {
            Response.Redirect("2faoptionform.aspx");
        }

        public void btnCancel_Click(object sender, EventArgs e)
        {
            // Cancel only redirects; unlike logoff it clears no Session keys.
            SafeRedirect("../en-US/logoff.aspx");
        }

        /// <summary>
        /// Clears the login and enrollment keys from Session, redirects to the logoff page, then
        /// stops the page.
        /// </summary>
        private void logoff()
        {
            Session["UserPass"] = null;
            Session["DomainUserName"] = null;
            Session["txId"] = null;
            Session["authType"] = null;
            Session["SESSIONGUID"] = null;
            Session["SMSTOKEN"] = null;
            SafeRedirect("../en-US/logoff.aspx");
            // SafeRedirect does not end the response, so Response.End is what keeps Page_Load from
            // going on after a failed login check.
            Response.End();
        }
        #endregion

        /// <summary>
        /// Sends the browser only to a URL with the same scheme and authority as this request. A
        /// relative path is resolved against the Host-adjusted request URI; an empty path or one
        /// landing on another host falls back to the default page.
        /// </summary>
        private void SafeRedirect(string strRedirectUrl)
        {
            string strSafeUrl = null;
            if (!string.IsNullOrEmpty(strRedirectUrl))
            {
                // An absolute URL in strRedirectUrl replaces the base entirely, and the check
                // below then compares its host.
                Uri urlRedirect = new Uri(GetRealRequestUri(), strRedirectUrl);
                if (urlRedirect.Authority.Equals(Request.Url.Authority) && urlRedirect.Scheme.Equals(Request.Url.Scheme))
                {
                    strSafeUrl = urlRedirect.AbsoluteUri;
                }
            }
            if (strSafeUrl == null)
            {
                strSafeUrl = "../en-US/default.aspx";
            }
            // Passing false leaves the response running, so code after a call still executes.
            Response.Redirect(strSafeUrl, false);
        }

        /// <summary>
        /// Builds the request URI from the Host header so relative targets resolve against the name
        /// the browser used. Example: Host "example.org:8443" gives host example.org and port 8443;
        /// a Host without a port keeps the port of request.Url, and no Host header returns
        /// request.Url unchanged.
        /// </summary>
        public static Uri GetRealRequestUri(HttpRequest request)
        {
            if (string.IsNullOrEmpty(request.Headers["Host"]))
                return request.Url;

            UriBuilder hostAdjustedBuilder = new UriBuilder(request.Url);

            string[] hostParts = request.Headers["Host"].Split(':');

            string newHost = hostParts[0];
            hostAdjustedBuilder.Host = newHost;

            string portString = hostParts.Length > 1 ? hostParts[1] : "";
            int hostPort;
            // A non-numeric port is ignored and the original port kept.
            if (int.TryParse(portString, out hostPort))
                hostAdjustedBuilder.Port = hostPort;

            return hostAdjustedBuilder.Uri;
        }

        public static Uri GetRealRequestUri()
        {
            // Usable only while a request is being handled; outside one it throws.
            if (HttpContext.Current == null || HttpContext.Current.Request == null)
                throw new ApplicationException("Cannot get current request.");

            return GetRealRequestUri(HttpContext.Current.Request);
        }

        /// <summary>
        /// Runs before the page's controls are built: rejects extra path info with 404, then sets
        /// baseUrl and the help link.
        /// </summary>
        private void Page_PreInit(object Sender, EventArgs e)
        {
            // A URL such as page.aspx/extra would otherwise still be served by this page.
            if (Request.PathInfo.Length != 0)
            {
                Response.StatusCode = 404;
                Response.End();
            }
            // Resolving "." against the page's own path drops the file name: /app/en-US/page.aspx
            // becomes /app/en-US/.
            baseUrl = new Uri(new Uri(GetRealRequestUri(), Request.FilePath), ".");
            sLocalHelp = ConfigurationManager.AppSettings["LocalHelp"];
            // Only the exact text "true" selects the local help page.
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
        /// Requires both DomainUserName and UserPass in Session; if either is missing or empty,
        /// logoff redirects and ends the response.
        /// </summary>
        private void login_required()
        {
            this.username = (string)Session["DomainUserName"];
            this.password = (string)Session["UserPass"];
            if (this.username == null || this.username == "" || this.password == null || this.password == "")
            {
                this.logoff();
            }
        }

        /// <summary>
        /// Controls declared by the page markup; txtPasscode holds the typed code, while
        /// QRCodeLiteral and secretCodeLabel show the issued secret.
        /// </summary>
        protected System.Web.UI.HtmlControls.HtmlForm FormMFA;
        protected System.Web.UI.HtmlControls.HtmlGenericControl authenticatorAppsErrorMessage;
        protected System.Web.UI.WebControls.Literal QRCodeLiteral;
        protected System.Web.UI.WebControls.Label secretCodeLabel;
        protected System.Web.UI.WebControls.TextBox txtPasscode;
        protected System.Web.UI.WebControls.Button btnSave;
        protected System.Web.UI.WebControls.Button btnCancel;
        protected System.Web.UI.WebControls.Button btnBack;

        /// <summary>
        /// Checks login first, then either skips a finished enrollment or, on a non-postback load,
        /// requests a new secret and fills the QR image, the text secret and the app details.
        /// </summary>
        private void Page_Load(object sender, EventArgs e)
        {
            login_required();
            // The cookie is only checked for presence, not compared with SESSIONGUID.
            if (Request.Cookies["SessionId"] != null && (string)Session["SMSTOKEN"] == "SMS_AUTH")
            {
                SafeRedirect("../en-US/default.aspx");
            }
            else
            {
                if (this.Page.IsPostBack)
                {
                    // Postbacks are left to the button handlers, so the secret in Session is not
                    // replaced between showing the QR code and checking the passcode.
                    return;
                }
                // Extract username in case the user signs in with domain/username

                // Extract the selectedMethod from the query params
                var username = (string)Session["DomainUserName"];
                string[] usernameParts = username.Split('\\');
                username = usernameParts[1];
                var selectedMethod = Request.QueryString["method"];
                var serializer = new JavaScriptSerializer();
                var response = configureQR(username, selectedMethod);
                var deserializedResponse = serializer.Deserialize<Dictionary<string, object>>(response);
                // configureQR includes qrCodeData only on success; its failure JSON carries status
                // and message instead.
                if (!deserializedResponse.ContainsKey("qrCodeData")) // no secret was issued: show why
                {
                    Session["Message"] = deserializedResponse["message"];
                    return;
                }
                // The secret is kept for btnSave_Click, which removes it after one attempt.
                Session["QR"] = deserializedResponse["qrCodeData"];
                Session["secret"] = deserializedResponse["secret"];
                // qrCodeData goes into a data URI as is, so it has to be base64 PNG data.
                string htmlContent = string.Format("<img class='qr-code' src='data:image/png;base64,{0}' alt='QR Code' />", Session["QR"]);

                // Set the Literal or Image control to display the QR code image
                QRCodeLiteral.Text = htmlContent;
                // The same secret is shown as text for apps where it is typed in rather than
                // scanned.
                secretCodeLabel.Text = (string)Session["secret"];

                // Determine the app instructions, icon, and links based on the selected method

                switch (selectedMethod)
                {
                    // Each case sets the name, icon and store links for one app method; a method
                    // outside these cases leaves them null.
                    case "GOOGLE AUTHENTICATOR":
                        {
                            appDescription = "Google Authenticator";
                            appIconUrl = "images/google-icon.png";
                            androidUrl = "https://play.google.com/store/apps/details?id=com.google.android.apps.authenticator2";
                            iosUrl = "https://apps.apple.com/app/google-authenticator/id388497605";
                            break;
                        }
                    case "MICROSOFT AUTHENTICATOR":
                        {
                            appDescription = "Microsoft Authenticator";
                            appIconUrl = "images/windows-icon.png";
                            androidUrl = "https://play.google.com/store/apps/details?id=com.azure.authenticator";
                            iosUrl = "https://apps.apple.com/app/microsoft-authenticator/id983156458";
                            break;
                        }
                    case "AUTHY AUTHENTICATOR":
                        {
                            appDescription = "Authy Authenticator";
                            appIconUrl = "images/authy-icon.png";
                            androidUrl = "https://play.google.com/store/apps/details?id=com.authy.authy";
                            iosUrl = "https://apps.apple.com/app/authy/id494168017";
                            break;
                        }
                }
            }
        }
        /// <summary>
        /// Asks the remote API for a new authenticator secret for the user's email and, on success,
        /// returns the service's JSON whole, so callers get qrCodeData and secret with it. Failures
        /// come back as JSON with status and message and no qrCodeData.
        /// </summary>
        public string configureQR(string username, string selectedMethod)
        {
            var serializer = new JavaScriptSerializer();
            var BASEURL = ConfigurationManager.AppSettings["BaseUrl"];
            var CUSTOMERID = ConfigurationManager.AppSettings["CustomerID"];
            Dictionary<string, object> user = new Dictionary<string, object>() { { "username", username } };
            // Check if we have to call fetch from melronix here
            if (ShouldFetchUserFromMelronix(username, selectedMethod))
            {
                // Call get user API to fetch the users email id.

                var userResponse = FetchUserFromMelroNix(username);
                if (userResponse == null) // the user lookup failed
                {
                    return serializer.Serialize(new { status = "FAILED", message = "500: An error occurred while challenging the user." });
                }
                user = serializer.Deserialize<Dictionary<string, object>>(userResponse);
                username = (string)user["username"];
            }
            // One secret endpoint serves all three app methods; only the customer key and email
            // are sent.
            var apiUrl = BASEURL + "/api/auth/google-auth-secret";
            Dictionary<string, object> qrBody = new Dictionary<string, object>();
            qrBody["customerKey"] = CUSTOMERID;
            qrBody["username"] = Convert.ToString(user["email"]);
            var apiPostData = serializer.Serialize(qrBody);
            var response = CallMelroNixAPI(apiUrl, apiPostData);
            // Null here comes only from CallMelroNixAPI's final return, when the response had no
            // stream.
            if (response == null)
            {
                return serializer.Serialize(new { status = "FAILED", message = "500: An error occurred while challenging the user." });
            }
            var statusDetails = serializer.Deserialize<Dictionary<string, object>>(response);
            // A null status from a failed call also fails this comparison and takes this branch.
            if ((string)statusDetails["status"] != "SUCCESS")
            {
                return serializer.Serialize(new { status = statusDetails["status"], message = "403: The strong authentication method you selected is not configured yet. Please configure it." });
            }
            return serializer.Serialize(statusDetails);

        }
        /// <summary>
        /// Checks a typed code against the secret issued on load and returns JSON with a boolean
        /// Success and, on failure, a Message, the shape onValidateResponse expects. The 500
        /// message covers a failed lookup or an unanswered call; the 400 message covers a code the
        /// service rejects.
        /// </summary>
        public string ValidateOtp(string otp, string username, string qrSecret, string selectedMethod)
        {
            var serializer = new JavaScriptSerializer();
            var BASEURL = ConfigurationManager.AppSettings["BaseUrl"];
            var CUSTOMERID = ConfigurationManager.AppSettings["CustomerID"];
            var apiUrl = BASEURL + "/api/auth/validate-google-auth-secret";
            Dictionary<string, object> user = new Dictionary<string, object>() { { "username", username } };
            // Check if we have to call fetch from melronix here
            if (ShouldFetchUserFromMelronix(username, selectedMethod))
            {
                // Call get user API to fetch the users email id.
                var userResponse = FetchUserFromMelroNix(username);
                if (userResponse == null) // the user lookup failed
                {
                    return serializer.Serialize(new { Success = false, Message = "500: An Error Occurred while validating OTP. Please contact your administrator" });
                }
                user = serializer.Deserialize<Dictionary<string, object>>(userResponse);
                username = (string)user["username"];
            }
            Dictionary<string, object> body = new Dictionary<string, object>() { { "otpToken", otp } };
            body["customerKey"] = CUSTOMERID;
            // Unlike ConfigureUser, the email is passed as its raw value without conversion to
            // string.
            body["username"] = user["email"];
            body["secret"] = qrSecret;
            body["authenticatorType"] = selectedMethod;
            var apiPostData = serializer.Serialize(body);
            var response = CallMelroNixAPI(apiUrl, apiPostData);
            var statusDetails = serializer.Deserialize<Dictionary<string, object>>(response);
            if (statusDetails["status"] == null)
            {
                return serializer.Serialize(new { Success = false, Message = "500: An Error Occurred while validating OTP. Please contact your administrator" });
            }
            if (statusDetails["status"].ToString() != "SUCCESS")
            {
                return serializer.Serialize(new { Success = false, Message = "400: Invalid otp entered. Please try again." });
            }
            return serializer.Serialize(new { Success = true });
        }

        /// <summary>
        /// True only when selectedMethod exactly matches one of the listed names; the match is
        /// case-sensitive, and null gives false.
        /// </summary>
        private bool ShouldFetchUserFromMelronix(string usernameparam, string selectedMethod)
        {
            List<string> sendOtpMethods = new List<string> { "EMAIL", "ALTERNATE EMAIL", "SMS", "PUSH NOTIFICATIONS", "DISPLAY TOKEN", "KBA", "OUT OF BAND SMS", "OUT OF BAND EMAIL", "SMS AND EMAIL", "MOBILE AUTHENTICATION", "GOOGLE AUTHENTICATOR", "MICROSOFT AUTHENTICATOR", "AUTHY AUTHENTICATOR" };

            return sendOtpMethods.Contains(selectedMethod);
        }

        /// <summary>
        /// Looks up the user's record and returns it re-serialized when the service answers
        /// SUCCESS, or null for any other status or a failed call; callers read username and email
        /// from it.
        /// </summary>
        private string FetchUserFromMelroNix(string username)
        {
            // Call the melroNix API to get the user
            var CUSTOMERID = ConfigurationManager.AppSettings["CustomerID"];
            var BASEURL = ConfigurationManager.AppSettings["BaseUrl"];
            var serializer = new JavaScriptSerializer();
            Dictionary<string, object> getBody = new Dictionary<string, object>();
            getBody["customerKey"] = CUSTOMERID;
            getBody["username"] = username;
            var data = serializer.Serialize(getBody);
            var url = BASEURL + "/api/admin/users/get";

            var response = CallMelroNixAPI(url, data);
            var statusDetails = serializer.Deserialize<Dictionary<string, object>>(response);
            if (statusDetails["status"] == null)
            {
                return null;
            }

            if (statusDetails["status"].ToString() == "SUCCESS")
            {
                return serializer.Serialize(statusDetails);
            }
            return null;
        }

        /// <summary>
        /// Posts DATA as UTF-8 JSON to URL and returns the response body, parsed and re-serialized.
        /// Errors, including an HTTP error status, become JSON with a null status and the error
        /// text as message, so callers tell an unanswered call from a refusal by checking status
        /// for null.
        /// </summary>
        private string CallMelroNixAPI(string URL, string DATA)
        {
            try
            {
                var CUSTOMERID = ConfigurationManager.AppSettings["CustomerID"];
                var APIKEY = ConfigurationManager.AppSettings["ApiKey"];

                // Add SecurityProtocol Tls12 to it can support web sites that use more securityprotocol
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                // ServicePointManager.SecurityProtocol is process-wide, so the Tls12 setting above
                // applies to later connections throughout the application too.
                var request = (HttpWebRequest)WebRequest.Create(URL);
                request.Method = "POST";
                request.ContentType = "application/json";

                // Create authorization headers
                var currentTimeInMillis = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
                var currentTimeInStr = currentTimeInMillis.ToString();
                // The signature is SHA-512 over customer ID, timestamp and API key joined with no
                // separator; the key itself is never sent.
                var stringToHash = CUSTOMERID + currentTimeInStr + APIKEY;
                string hashValue;
                using (var sha512 = SHA512.Create())
                {
                    var inputBytes = Encoding.UTF8.GetBytes(stringToHash);
                    var hashBytes = sha512.ComputeHash(inputBytes);

                    // BitConverter gives uppercase pairs such as "A1-0F"; removing the dashes
                    // leaves 128 hex characters for the 64-byte hash.
                    hashValue = BitConverter.ToString(hashBytes).Replace("-", string.Empty);
                }
                request.Headers.Add("Customer-Key", CUSTOMERID);
                request.Headers.Add("Timestamp", currentTimeInStr);
                request.Headers.Add("Authorization", hashValue);
                // Write the request body
                using (var requestStream = request.GetRequestStream())
                using (var streamWriter = new StreamWriter(requestStream, new UTF8Encoding(false)))
                {
                    // UTF8Encoding(false) writes no byte order mark, so the body starts directly
                    // with the JSON.
                    streamWriter.Write(DATA);
                }

                // Get the response
                HttpWebResponse response = null;
                try
                {
                    // GetResponse throws WebException for error statuses such as 400 or 500; the
                    // catch below adds the service's error body to the message.
                    response = (HttpWebResponse)request.GetResponse();
                }
                catch (WebException webException) when (webException.Response != null)
                {
                    // An error status: hand the service's answer on to the outer catch
                    using (StreamReader errorReader = new StreamReader(webException.Response.GetResponseStream()))
                        throw new WebException(webException.Message + " " + errorReader.ReadToEnd(), webException);
                }


                // Process the response as needed
                using (var responseStream = response.GetResponseStream())
                {
                    if (responseStream != null)
                    {
                        using (var reader = new StreamReader(responseStream))
                        {
                            var responseData = reader.ReadToEnd();
                            var serializer = new JavaScriptSerializer();
                            // Parsing and re-serializing normalizes the text, and a non-JSON body
                            // throws here, which the outer catch turns into a null status.
                            var deserializedResponse = serializer.DeserializeObject(responseData);
                            var serializedResponse = serializer.Serialize(deserializedResponse);
                            return serializedResponse;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Handle any API call errors: a null status tells the callers that melroNix didn't answer, and the message says why
                return new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { "status", null }, { "message", ex.Message } });
            }

            // Reached only when the response stream is null.
            return null;
        }

    }
}
