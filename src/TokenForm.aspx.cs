/*
 * Runs the one-time-code step of a sign-in for a user whose domain name and password are already
 * in session state. On first load, Page_Load reads the method from the query string. For the
 * sending methods it asks the remote authentication service for a challenge through ChallengeUser
 * and keeps the returned transaction id in Session["txId"]. Submitting the six digit boxes posts
 * back to btnConfirm_Click, which takes and clears that id and calls ValidateOtp. On success the
 * session gets a fresh GUID, a matching cookie and a passed flag; on failure the message goes into
 * session and the page reloads. Every service call goes through one signed JSON POST helper that
 * turns any failure into a null status.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using System.Configuration;
using System.Net;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace TwoFactorDll
{
    public class TokenForm : Page
    {
        /// <summary>
        /// Filled by login_required from session on every Page_Load; the password is only tested
        /// for presence here, never sent anywhere by this class.
        /// </summary>
        private string username;
        private string password;

        // Keep UI-related constants for rendering
        public const string L_CompanyName_Text = "Work Resources";
        public const string L_LogonFailureLabel_Text = "The user name or password that you entered is not valid. Try typing it again.";
        public const string L_SendOtpLabel_Text = "Send OTP";
        public const string L_SubmitLabel_Text = "Submit";
        public const string L_CancelLabel_Text = "Cancel";

        /// <summary>
        /// Set in Page_PreInit to a local help page only when the LocalHelp setting is exactly
        /// "true" (case-sensitive), otherwise to the external help link.
        /// </summary>
        public string sHelpSourceServer;
        public string sLocalHelp;
        public string strWorksSpaceName;
        /// <summary>
        /// The folder of the current page, built in Page_PreInit from the Host-header view of the
        /// request.
        /// </summary>
        public Uri baseUrl;

        protected HtmlForm FrmLogin;
        protected Label lblTokenTitle;
        protected Label lblSmsToken;
        protected TextBox otpDigit1;
        protected TextBox otpDigit2;
        protected TextBox otpDigit3;
        protected TextBox otpDigit4;
        protected TextBox otpDigit5;
        protected TextBox otpDigit6;
        protected Button btnBack;
        protected Button btnCancel;
        protected Button btnConfirm;

        /// <summary>
        /// Response.Redirect with one argument ends the response, so nothing after the click runs.
        /// </summary>
        protected void btnBack_Click(object sender, EventArgs e)
        {
            Response.Redirect("2faoptionform.aspx");
        }

        /// <summary>
        /// Runs on postback, after Page_Load has returned early because IsPostBack is true.
        /// </summary>
        protected void btnConfirm_Click(object sender, EventArgs e)
        {

            string txId;
            // The id is read and removed at once, so it is used for one validation only; a reload
            // after failure stores a new one through Page_Load.
            if (Session["txId"] != null)
            {
                txId = (String)Session["txId"];
                Session["txId"] = null;
            }
            else
            {
                txId = null;
            }

            // The method travels in the query string; Request.RawUrl keeps it across the failure
            // reload.
            string method = Request.QueryString["method"];
            string username = (string)Session["DomainUserName"];
            String[] usernameParts = username.Split(new Char[] { '\\' });
            username = usernameParts[1];


            // The code is the six single-digit boxes joined in order; an empty box just shortens
            // the string.
            string otp = otpDigit1.Text + otpDigit2.Text + otpDigit3.Text + otpDigit4.Text + otpDigit5.Text + otpDigit6.Text;

            // ValidateOtp always answers JSON with a bool "Success", so the lookup below always
            // finds that key.
            string response = ValidateOtp(otp, username, method, txId);
            var jss = new JavaScriptSerializer();
            var dict = jss.Deserialize<Dictionary<string, object>>(response);
            onValidateResponse(dict);
        }

        public void btnCancel_Click(object sender, EventArgs e)
        {
            SafeRedirect("../en-US/logoff.aspx");
        }

        /// <summary>
        /// Dispatches on the "Success" flag that ValidateOtp puts in every reply.
        /// </summary>
        private void onValidateResponse(Dictionary<string, object> response)
        {
            if ((bool)response["Success"])
            {
                onValidationSuccess(response);
            }
            else
            {
                onValidationFailed(response);
            }
        }

        /// <summary>
        /// Clears every session key this page reads or writes, then leaves the page.
        /// </summary>
        private void logoff()
        {
            Session["UserPass"] = null;
            Session["DomainUserName"] = null;
            Session["txId"] = null;
            Session["authType"] = null;
            Session["SESSIONGUID"] = null;
            Session["SMSTOKEN"] = null;
            Session["Message"] = null;
            // Response.End after the non-ending redirect stops page processing, so the caller's
            // remaining code, such as the rest of Page_Load, does not run.
            SafeRedirect("../en-US/logoff.aspx");
            Response.End();
        }

        /// <summary>
        /// Both failure replies from ValidateOtp carry "Message", so the cast finds a value.
        /// </summary>
        private void onValidationFailed(Dictionary<string, object> response)
        {
            string Message = (string)response["Message"];
            Session["Message"] = Message;
            // Reloading the same URL as a GET makes Page_Load treat it as a first load, which for
            // the sending methods issues a fresh challenge and txId.
            Response.Redirect(Request.RawUrl);
        }

        /// <summary>
        /// Marks the session as having passed the second factor; Page_Load later checks the
        /// cookie's presence together with the SMSTOKEN flag to skip this page.
        /// </summary>
        private void onValidationSuccess(Dictionary<string, object> response)
        {
            string guid = Guid.NewGuid().ToString();

            Session["SESSIONGUID"] = guid;
            HttpCookie newCookie = new HttpCookie("SessionId");
            DateTime now = DateTime.Now;
            newCookie.Value = guid;
            // The cookie lasts 480 minutes, that is 8 hours from the server's local time.
            newCookie.Expires = now.AddMinutes(480);
            Response.Cookies.Add(newCookie);
            Session["SMSTOKEN"] = "SMS_AUTH";
            SafeRedirect("../en-US/default.aspx");
        }

        /// <summary>
        /// Resolves a relative target against the request URI built from the Host header and
        /// redirects to it only if scheme and authority match Request.Url; otherwise, or for an
        /// empty target, it falls back to the default page.
        /// </summary>
        private void SafeRedirect(string strRedirectUrl)
        {
            String strUrl = null;
            if (!string.IsNullOrEmpty(strRedirectUrl))
            {
                // "../en-US/logoff.aspx" resolved from a page in /x/y/ becomes
                // /x/en-US/logoff.aspx on the same host.
                Uri uriTargetLocation = new Uri(GetRealRequestUri(), strRedirectUrl);
                // A Host header that differs from Request.Url in host or port makes this
                // comparison fail, which sends the user to the fallback page.
                if (uriTargetLocation.Authority.Equals(Request.Url.Authority)
                    && uriTargetLocation.Scheme.Equals(Request.Url.Scheme))
                {
                    strUrl = uriTargetLocation.AbsoluteUri;
                }
            }
            if (strUrl == null)
            {
                strUrl = "../en-US/default.aspx";
            }
            // Passing false leaves the response running, so callers that must stop processing do
            // so themselves, as logoff does with Response.End.
            Response.Redirect(strUrl, false);
        }

        /// <summary>
        /// Rebuilds the request URL with the host and port from the Host header, keeping the scheme
        /// and path.
        /// </summary>
        public static Uri GetRealRequestUri(HttpRequest request)
        {
            // Without a Host header the URL ASP.NET parsed is returned unchanged.
            if (string.IsNullOrEmpty(request.Headers["Host"])) return request.Url;

            UriBuilder builder = new UriBuilder(request.Url);
            // A Host of "name:8443" gives host "name" and port 8443; a Host with no colon keeps
            // the port of request.Url because TryParse fails on the empty string.
            string[] hostHeaderParts = request.Headers["Host"].Split(':');
            string hostHeaderHostName = hostHeaderParts[0];
            builder.Host = hostHeaderHostName;
            string portString = (hostHeaderParts.Length > 1) ? hostHeaderParts[1] : "";
            int portNumber;
            if (int.TryParse(portString, out portNumber)) builder.Port = portNumber;
            return builder.Uri;
        }

        /// <summary>
        /// Convenience overload for the current HTTP context; it throws outside a request.
        /// </summary>
        public static Uri GetRealRequestUri()
        {
            if (HttpContext.Current == null ||
                HttpContext.Current.Request == null) throw new ApplicationException("Cannot get current request.");

            return GetRealRequestUri(HttpContext.Current.Request);
        }

        /// <summary>
        /// Runs before Page_Load, so baseUrl and the help source are ready for rendering.
        /// </summary>
        private void Page_PreInit(Object Sender, EventArgs e)
        {

            // Extra path segments after the .aspx name are answered with 404 before any other
            // work.
            if (Request.PathInfo.Length != 0)
            {
                Response.StatusCode = 404;
                Response.End();
            }

            // Resolving "." against the file path drops the page name: /a/b/TokenForm.aspx becomes
            // /a/b/.
            baseUrl = new Uri(new Uri(GetRealRequestUri(), Request.FilePath), ".");

            sLocalHelp = ConfigurationManager.AppSettings["LocalHelp"];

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
        /// Any missing or empty credential in session ends the request through logoff before the
        /// page does any work.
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
            
            // Must run first; later steps read DomainUserName and split it without checking for
            // null.
            login_required();

            // A user who has already passed this step is sent straight on instead of being
            // challenged again.
            if (Request.Cookies["SessionId"] != null && (string)Session["SMSTOKEN"] == "SMS_AUTH")
            {
                SafeRedirect("../en-US/default.aspx");
            }
            else if (Page.IsPostBack)
            {
                // On postback the challenge from the first load stays in session and the button
                // handler does the rest.
                return;
            }
            else
            {
                // Same DOMAIN\name split as in btnConfirm_Click; only the plain name is sent to
                // the service.
                string username = (string)Session["DomainUserName"];
                String[] usernameParts = username.Split(new Char[] { '\\' });
                username = usernameParts[1];


                if (Request.QueryString["method"] != null)
                {
                    var method = Request.QueryString["method"];

                    // Sending methods ask the service for a challenge now; the authenticator-app
                    // methods only set the prompt text, because those codes come from the app and
                    // need no txId. Any other value leaves the labels as they are.
                    switch (method)
                    {
                        case "SMS":
                        case "EMAIL":
                        case "SOFT TOKEN":
                        case "SMS AND EMAIL":
                            ProcessChallengeResponse(username, method);
                            break;
                        case "MICROSOFT AUTHENTICATOR":                            
                            lblSmsToken.Text = "Please enter the 6 digit code generated on your Microsoft authenticator app.";
                            lblTokenTitle.Text = method;
                            break;
                        case "GOOGLE AUTHENTICATOR":                            
                            lblSmsToken.Text = "Please enter the 6 digit code generated on your Google authenticator app.";
                            lblTokenTitle.Text = method;
                            break;
                        case "AUTHY AUTHENTICATOR":
                            lblSmsToken.Text = "Please enter the 6 digit code generated on your Authy authenticator app.";
                            lblTokenTitle.Text = method;
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Turns the JSON from ChallengeUser into the prompt: the service message goes to the label
        /// and the transaction id into session for btnConfirm_Click.
        /// </summary>
        private void ProcessChallengeResponse(string username, string method)
        {
            var jss = new JavaScriptSerializer();
            string response = ChallengeUser(username, method);
            var dict = jss.Deserialize<Dictionary<string, object>>(response);

            Session["txId"] = dict.ContainsKey("txId") ? dict["txId"] : null; // none when the challenge failed
            // Every reply from ChallengeUser has a lowercase "message" key, including the failure
            // replies.
            lblSmsToken.Text = (string)dict["message"];
            lblTokenTitle.Text = method;
        }

        /// <summary>
        /// Builds and sends a challenge request for the chosen method and returns JSON with status
        /// and message, plus txId, authType, KBA questions and QR code on success.
        /// </summary>
        public string ChallengeUser(string username, string selectedMethod)
        {
            var jss = new JavaScriptSerializer();
            // The transaction name tells the service which sign-in the challenge belongs to, using
            // the plain user name.
            string transactionName = "Windows MFA Login for " + username;
            bool toFetch = ShouldFetchUserFromMelronix(username, selectedMethod);

            Dictionary<string, object> responseMapForCurrentUser = new Dictionary<string, object>()
            {
                {"username",          username }
            };

            // For methods that need a phone, an email or an alternate email, the user's stored
            // record replaces the local one-key map, and its "username" replaces the local name.
            if (toFetch)
            {
                string userResponse = FetchUserFromMelroNix(username);
                if (userResponse == null) // the user lookup failed
                {
                    return jss.Serialize(new { status = "FAILED", message = "500: An error occurred while challenging the user." });
                }
                // FetchUserFromMelroNix returns the whole service reply, so the contact fields are
                // read from its top level.
                responseMapForCurrentUser = jss.Deserialize<Dictionary<string, object>>(userResponse);
                username = (string)responseMapForCurrentUser["username"];
            }

            var customerKey = ConfigurationManager.AppSettings["CustomerID"];

            var dictionary = new Dictionary<string, object>()
            {
                {"customerKey",      customerKey },
                {"authType",      selectedMethod },
                {"transactionName",          transactionName }
            };

            // Chooses the identifier field per method. Every method that fetches the user record
            // has its own case, so the default branch is reached only by methods that did not
            // fetch it, where the map holds just the local name.
            switch (selectedMethod)
            {
                case "SMS":
                case "OUT OF BAND SMS":
                    dictionary.Add("phone", responseMapForCurrentUser["phone"]);
                    break;
                case "EMAIL":
                case "OUT OF BAND EMAIL":
                    dictionary.Add("email", responseMapForCurrentUser["email"]);
                    break;
                case "ALTERNATE EMAIL":
                    dictionary.Add("username", username);
                    dictionary.Add("alternateEmail", responseMapForCurrentUser["alternateEmail"]);
                    break;
                case "KBA":
                case "PUSH NOTIFICATIONS":
                case "DISPLAY TOKEN":
                case "SMS AND EMAIL":
                    dictionary.Add("username", responseMapForCurrentUser["email"]);
                    break;
                case "MOBILE AUTHENTICATION":
                    dictionary.Add("username", responseMapForCurrentUser["email"]);
                    break;
                default:
                    dictionary.Add("username", responseMapForCurrentUser["username"]);
                    break;
            }

            string jsonDataString = jss.Serialize(dictionary);

            var baseUrl = ConfigurationManager.AppSettings["BaseUrl"];
            var url = baseUrl + "/api/auth/challenge";

            // Any transport or parse failure comes back as JSON with a null status, caught by the
            // next check.
            string challengeResponse = CallMelroNixAPI(url, jsonDataString);

            Dictionary<string, object> challengeResponseMap = jss.Deserialize<Dictionary<string, object>>(challengeResponse);
            // A null status means the service gave no usable answer, so a generic 500 message is
            // returned.
            if (challengeResponseMap["status"] == null)
            {
                return jss.Serialize(new { status = "FAILED", message = "500: An error occurred while challenging the user." });
            }

            // Any status other than SUCCESS is passed through with a message saying the method is
            // not configured.
            if (challengeResponseMap["status"].ToString() != "SUCCESS")
            {
                return jss.Serialize(new { status = challengeResponseMap["status"], message = "403: The strong authentication method you selected is not configured yet. Please configure it." });
            }

            var txId = challengeResponseMap["txId"];
            var authType = challengeResponseMap["authType"];
            var status = challengeResponseMap["status"];
            var message = challengeResponseMap["message"];

            // Generate questions array for kba auth type
            var questions = (selectedMethod == "KBA")
            ? new List<string> {
                        challengeResponseMap.ContainsKey("questions") && ((List<object>)challengeResponseMap["questions"]).Count > 0
                            ? ((Dictionary<string, object>)((List<object>)challengeResponseMap["questions"])[0])["question"].ToString()
                            : null,
                        challengeResponseMap.ContainsKey("questions") && ((List<object>)challengeResponseMap["questions"]).Count > 1
                            ? ((Dictionary<string, object>)((List<object>)challengeResponseMap["questions"])[1])["question"].ToString()
                            : null
                      }
            : null;

            // Null members are still serialized, so the caller always finds the same keys.
            var response = new
            {
                txId,
                authType,
                status,
                message,
                questions,
                qrCode = (selectedMethod == "MOBILE AUTHENTICATION") ? challengeResponseMap["qrCode"] : null
            };

            return jss.Serialize(response);
        }

        /// <summary>
        /// True only for the ten methods listed, which need contact data from the user's stored
        /// record; matching is exact and case-sensitive.
        /// </summary>
        private Boolean ShouldFetchUserFromMelronix(string usernameparam, string selectedMethod)
        {
            var list = new List<string> {
                "EMAIL",
                "ALTERNATE EMAIL",
                "SMS",
                "PUSH NOTIFICATIONS",
                "DISPLAY TOKEN",
                "KBA",
                "OUT OF BAND SMS",
                "OUT OF BAND EMAIL",
                "SMS AND EMAIL",
                "MOBILE AUTHENTICATION"
            };

            return list.Contains(selectedMethod);
        }

        /// <summary>
        /// Looks up the user by customer key and name and returns the reply re-serialized on
        /// SUCCESS, or null for any other or missing status.
        /// </summary>
        private string FetchUserFromMelroNix(string username)
        {
            // Get customer ID from config
            var customerKey = ConfigurationManager.AppSettings["CustomerID"];

            // Get base URL from config
            var baseUrl = ConfigurationManager.AppSettings["BaseUrl"];

            //create json string
            String jsonDataString = "{\"customerKey\":\"" + customerKey + "\",\"username\":\"" + username + "\"}";

            //Call to fetch api from melronix
            var url = baseUrl + "/api/admin/users/get";

            // The request body is built by string joining, so the values are inserted as they are,
            // without JSON escaping.
            String responseContent = CallMelroNixAPI(url, jsonDataString);

            //Convert to json string to Hashmap and check if we got success status
            var jss = new JavaScriptSerializer();
            Dictionary<string, object> responseMap = jss.Deserialize<Dictionary<string, object>>(responseContent);
            // A null status is the helper's marker for a failed call.
            if (responseMap["status"] == null)
            {
                return null;
            }

            if (responseMap["status"].ToString() == "SUCCESS")
            {
                return jss.Serialize(responseMap);
            }

            return null;
        }

        /// <summary>
        /// Returns JSON with "Success" and, on failure, "Message". EMAIL and SMS send only the
        /// token and txId; other methods also identify the customer, user and method, and the
        /// authenticator apps add secretRequired.
        /// </summary>
        private string ValidateOtp(string otp, string username, string selectedMethod, string txId)
        {
            //Get base URL from config
            String baseUrl = ConfigurationManager.AppSettings["BaseUrl"];

            //Get customer ID from config
            String customerKey = ConfigurationManager.AppSettings["CustomerID"];

            //create json string
            var jss = new JavaScriptSerializer();
            String url = baseUrl + "/api/auth/validate";

            var dictionary = new Dictionary<string, object>()
            {
                {"token",otp}
            };

            // The authenticator-app flows never store a txId, so for them the key is left out.
            if (txId != null)
                dictionary["txId"] = txId;

            if (selectedMethod != "EMAIL" && selectedMethod != "SMS")
            {
                dictionary["customerKey"] = customerKey;
                dictionary["username"] = username;
                dictionary["authType"] = selectedMethod;
            }

            if (selectedMethod == "GOOGLE AUTHENTICATOR" || selectedMethod == "MICROSOFT AUTHENTICATOR" || selectedMethod == "AUTHY AUTHENTICATOR")
            {
                dictionary["secretRequired"] = true;
            }

            string jsonDataString = jss.Serialize(dictionary);

            //Call to validate api from melronix
            string responseContent = CallMelroNixAPI(url, jsonDataString);

            //Convert to json string to Hashmap and check if we got success status
            Dictionary<string, object> responseMap = jss.Deserialize<Dictionary<string, object>>(responseContent);

            // A null status means the call itself failed, so the reply asks the user to contact an
            // administrator.
            if (responseMap["status"] == null)
            {
                return jss.Serialize(new { Success = false, Message = "500: An Error Occurred while validating OTP. Please contact your administrator" });
            }

            // Any non-SUCCESS status is treated as a wrong code.
            if (responseMap["status"].ToString() != "SUCCESS")
            {
                return jss.Serialize(new { Success = false, Message = "400: Invalid otp entered. Please try again." });
            }

            return jss.Serialize(new { Success = true });
        }

        /// <summary>
        /// POSTs a JSON body with signed headers and returns the reply as JSON text. Every
        /// exception becomes a JSON object with a null status and the exception message.
        /// </summary>
        private String CallMelroNixAPI(string URL, string DATA)
        {
            try
            {
                var customerKey = ConfigurationManager.AppSettings["CustomerID"];
                var apiKey = ConfigurationManager.AppSettings["ApiKey"];

                // This static setting applies to every later ServicePointManager-based request in
                // the process, not only this one.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                // Initiate HttpWebRequest   
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(URL);
                request.Method = "POST";
                request.ContentType = "application/json";

                // Calculate timestamp
                long timestampInMillis = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
                // The timestamp is milliseconds since the Unix epoch in UTC, sent as decimal text
                // and also mixed into the hash.
                String timestampInMillisString = timestampInMillis.ToString();

                // Calculate hashing of customer id, timestamp and secret key
                String stringToHash = customerKey + timestampInMillisString + apiKey;

                // The hash is SHA-512 over customer key, timestamp and API key joined in that
                // order, as UTF-8.
                String hash;
                using (SHA512 shaM = SHA512.Create())
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(stringToHash);
                    byte[] hashBytes = shaM.ComputeHash(bytes);
                    // BitConverter gives pairs like "0A-1F"; removing the dashes leaves 128
                    // uppercase hex characters.
                    hash = BitConverter.ToString(hashBytes).Replace("-", string.Empty);
                }

                // Add headers to HttpWebRequest   
                request.Headers.Add("Customer-Key", customerKey);
                // The service can recompute the hash from Customer-Key and Timestamp to check the
                // Authorization header.
                request.Headers.Add("Timestamp", timestampInMillisString);
                request.Headers.Add("Authorization", hash);

                // Set the HTTP POST method content string here
                using (Stream requestStream = request.GetRequestStream())
                {
                    // UTF8Encoding(false) writes no byte-order mark, so the body starts directly
                    // with the JSON.
                    using (StreamWriter streamWriter = new StreamWriter(requestStream, new UTF8Encoding(false)))
                    {
                        streamWriter.Write(DATA);
                    }
                }

                // Get HTTP Web response
                HttpWebResponse response = null;
                // An HTTP error status throws a WebException; when it carries a response, its body
                // is appended to the message that the outer catch returns.
                try
                {
                    response = (HttpWebResponse)request.GetResponse();
                }
                catch (WebException webException) when (webException.Response != null)
                {
                    // An error status: hand the service's answer on to the outer catch
                    using (StreamReader errorReader = new StreamReader(webException.Response.GetResponseStream()))
                        throw new WebException(webException.Message + " " + errorReader.ReadToEnd(), webException);
                }

                // Getting response message from stream
                using (Stream stream = response.GetResponseStream())
                {
                    // A null stream skips to the final return null.
                    if (stream != null)
                    {
                        using (StreamReader streamReader = new StreamReader(stream))
                        {
                            // Store response as string in var
                            string responseContent = streamReader.ReadToEnd();

                            var jss = new JavaScriptSerializer();
                            // Parsing and re-serializing normalizes the body; a reply that is not
                            // JSON throws here and becomes a null-status result in the catch.
                            var dict = jss.DeserializeObject(responseContent);
                            var json = jss.Serialize(dict);

                            return json;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A null status tells the callers that melroNix didn't answer, and the message says why
                return new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { "status", null }, { "message", ex.Message } });
            }

            // Reached only when the response stream was null.
            return null;
        }
    }
}
