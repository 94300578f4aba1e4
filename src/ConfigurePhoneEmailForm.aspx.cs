/*
 * Lets a signed-in domain user register a phone number, an email address or both as a second
 * factor, and signs them in once a one-time code is confirmed. Page_Load sets up the form for the
 * "method" query string value. btnSendOtp_Click checks the inputs, saves them in session and asks
 * the remote service for a challenge. btnValidateOtp_Click sends back the six typed digits with
 * that challenge's txId. On success, ConfigureUser writes the contact details to the user record,
 * and a new GUID goes into both session and a "SessionId" cookie. Methods pass results to each
 * other as JSON strings, and session keys carry state across postbacks.
 */
using System;
using System.Configuration;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Security.Cryptography.X509Certificates;
using System.Collections.Generic;
using System.Security.Claims;
using System.Web;

namespace TwoFactorDll
{
    public partial class ConfigurePhoneEmailForm : System.Web.UI.Page
    {
        /// <summary>
        /// Filled from session by login_required and used only for its sign-in check.
        /// </summary>
        private string username;
        private string password;
        public const string L_CompanyName_Text = "Work Resources";
        public const string L_LogonFailureLabel_Text = "The user name or password that you entered is not valid. Try typing it again.";

        public const string L_SendOtpLabel_Text = "Send OTP";
        public const string L_SubmitLabel_Text = "Submit";
        public const string L_CancelLabel_Text = "Cancel";

        /// <summary>
        /// Set in Page_PreInit on every request that is not ended early.
        /// </summary>
        public string sHelpSourceServer;
        public string sLocalHelp;
        public string strWorksSpaceName;
        public Uri baseUrl;

        protected void btnBack_Click(object sender, EventArgs e)
        {
            // Response.Redirect with one argument ends the request, so nothing after it runs.
            Response.Redirect("2faoptionform.aspx");
        }

        protected void btnSendOtp_Click(object sender, EventArgs e)
        {
           
            string username = (string)Session["DomainUserName"];
            string[] nameparts = username.Split('\\');
            username = nameparts[1];

        

            // Without a method in the query string the click does nothing.
            if (Request.QueryString["method"] != null)
            {
                string method = Request.QueryString["method"];

                if (method == "SMS")
                {
                    // For SMS the phone box counts as empty when it is blank or holds only the
                    // "+91" prefix.
                    if (string.IsNullOrEmpty(txtPhoneNumber.Text.Trim()) || txtPhoneNumber.Text.Trim()=="+91")
                    {
                        // Stores the message in session, shows the error panel and stops before
                        // any remote call.
                        Session["Message"] = "Please make sure to enter your phone number.";
                        phoneEmailErrorMessage.Style["display"] = "flex";
                        return;                        
                    }
                }
                else if (method == "EMAIL")
                {
                    if (string.IsNullOrEmpty(txtEmail.Text.Trim()) )
                    {
                        Session["Message"] = "Please make sure to enter your email.";
                        phoneEmailErrorMessage.Style["display"] = "flex";
                        return;
                    }
                }
                else
                {
                    // Any other method, "SMS AND EMAIL" included, needs both a phone number and an
                    // email.
                    if (string.IsNullOrEmpty(txtPhoneNumber.Text.Trim()) || txtPhoneNumber.Text.Trim() == "+91" || string.IsNullOrEmpty(txtEmail.Text.Trim()))
                    {
                        Session["Message"] = "Please make sure to enter your email and phone number.";
                        phoneEmailErrorMessage.Style["display"] = "flex";
                        return;
                    }
                }

                // The raw, untrimmed values go into session because onValidationSuccess reads them
                // on a later postback to save them to the user record.
                string phone = txtPhoneNumber.Text;
                Session["phone"] = phone;
                string email = txtEmail.Text;
                Session["email"] = email;
                ProcessChallengeResponse(username, method, phone, email);
            }
        }

        protected void btnValidateOtp_Click(object sender, EventArgs e)
        {
            // The txId is read and then cleared, so each challenge backs only one validation
            // attempt; a second submit sends no txId.
            string txId = Session["txId"] != null ? (string)Session["txId"] : null;
            if (Session["txId"] != null)
                Session["txId"] = null;
            string selectedMethod = Request.QueryString["method"];
            
            string username = (string)Session["DomainUserName"];
            string[] usernameParts = username.Split('\\');
            username = usernameParts[1];

            
            // Joins the six boxes in order; empty boxes simply make the code shorter, for example
            // "12" + "" + "4" gives "124".
            string otp = otpDigit1.Text + otpDigit2.Text + otpDigit3.Text +otpDigit4.Text+otpDigit5.Text+otpDigit6.Text;
            string ans = ValidateOtp(otp, username, selectedMethod, txId);

            JavaScriptSerializer serializer = new JavaScriptSerializer();
            // ValidateOtp's JSON has a boolean Success and, on failure, a Message.
            Dictionary<string, object> response = serializer.Deserialize<Dictionary<string, object>>(ans);

            onValidateResponse(response);
        }

        public void btnCancel_Click(object sender, EventArgs e)
        {
            // Goes to the logoff page without clearing session here, unlike logoff().
            SafeRedirect("../en-US/logoff.aspx");
        }

        // Handle the otp validate response and implement logic to logoff or authenticate the user.
        private void onValidateResponse(Dictionary<string, object> response)
        {
            // The cast to bool relies on ValidateOtp serializing Success as a boolean.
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
        /// Clears every session key this page sets. SafeRedirect passes false to Response.Redirect,
        /// so Response.End is what stops the page from running on.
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
            SafeRedirect("../en-US/logoff.aspx");
            Response.End();
        }

        // Show the error and reload the page if OTP validation has failed
        private void onValidationFailed(Dictionary<string, object> response)
        {
            // Message comes from ValidateOtp's or ConfigureUser's failure JSON, which both set it.
            String message = (String)response["Message"];
            Session["Message"] =  message;
            phoneEmailErrorMessage.Style["display"] = "flex";
            // Reloads the same raw URL so the method query string is kept; this redirect ends the
            // request.
            Response.Redirect(Request.RawUrl);
        }

        // Authenticate the user if OTP validation was succesful
        private void onValidationSuccess(Dictionary<string, object> response)
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            string method = Request.QueryString["method"];
            string username = (string)Session["DomainUserName"];
            string[] nameparts = username.Split('\\');
            username = nameparts[1];

            // Saved by btnSendOtp_Click on the postback that sent the code.
            string phone = (string)Session["phone"];
            string email = (string)Session["email"];

            string ans = ConfigureUser(username, method, phone, email);

            Dictionary<string, object> configureddata = serializer.Deserialize<Dictionary<string, object>>(ans);
            // ConfigureUser puts the service's status string in Success, or "FAILED" when there
            // was no answer, so only "SUCCESS" counts as stored.
            if (configureddata["Success"].ToString() != "SUCCESS") // the method was not stored
            {
                onValidationFailed(configureddata);
                return;
            }
           
            // A fresh GUID is written to both session and the SessionId cookie for this sign-in.
            string id = Guid.NewGuid().ToString();
            
            Session["SESSIONGUID"] = id;
            HttpCookie myCookie = new HttpCookie("SessionId");

            DateTime now = DateTime.Now;

            myCookie.Value = id;
            // 480 minutes is eight hours from the server's local time.
            myCookie.Expires = now.AddMinutes(480);
            Response.Cookies.Add(myCookie);

            // Together with the SessionId cookie, this marker makes Page_Load send the user
            // straight on to default.aspx.
            Session["SMSTOKEN"] = "SMS_AUTH";

            SafeRedirect("../en-US/default.aspx");
        }

        /// <summary>
        /// Posts customerKey, username, authType, phone, email and enforce2faOnNextLogin (the
        /// string "false") to the update endpoint. It returns Success "FAILED" when the service
        /// gave no answer, the service's status plus a 403 message for any status other than
        /// SUCCESS, or only Success = "SUCCESS".
        /// </summary>
        public string ConfigureUser(string username, string selectedMethod, string phone, string email)
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();


            string BaseUrl = ConfigurationManager.AppSettings["BaseUrl"];
            string CustomerID = ConfigurationManager.AppSettings["CustomerID"];

            string url = BaseUrl + "/api/admin/users/update";
            var updateData = new Dictionary<string, object>
            {
                { "customerKey", CustomerID },
                { "username", username },
                { "authType", selectedMethod },
                { "phone", phone },
                { "email", email },
                { "enforce2faOnNextLogin", "false" }
            };
            string idp_request = serializer.Serialize(updateData);
            string iResponse = CallMelroNixAPI(url, idp_request);

            Dictionary<string, object> jResponse = serializer.Deserialize<Dictionary<string, object>>(iResponse);


            // A null status is what CallMelroNixAPI returns when the call itself failed.
            if (jResponse["status"] == null)
                return serializer.Serialize(new { Success = "FAILED", Message = "500: An error occurred while challenging the user." });
            else if (jResponse["status"].ToString() != "SUCCESS")
                return serializer.Serialize(new { Success = jResponse["status"], Message = "403: The strong authentication method you selected is not configured yet. Please configure it." });

            return serializer.Serialize(new { Success = jResponse["status"] });
        }

        private void SafeRedirect(string strRedirectUrl)
        {
            String urlToRedirect = null;
            // only care about non-empty string
            if (!String.IsNullOrEmpty(strRedirectUrl))
            {
                Uri toRedirect = new Uri(GetRealRequestUri(), strRedirectUrl);
                if (toRedirect.Authority.Equals(Request.Url.Authority) &&
                    toRedirect.Scheme.Equals(Request.Url.Scheme))
                {
                    urlToRedirect = toRedirect.AbsoluteUri;
                }
            }
            if (urlToRedirect == null)
            {
                urlToRedirect = "../en-US/default.aspx";
            }

            // Passing false lets the request continue, so callers that must stop, like logoff, end
            // the response themselves.
            Response.Redirect(urlToRedirect, false);

        }
        /// <summary>
        /// Rebuilds the request URL using the host and port from the Host header and keeps the
        /// scheme and path from request.Url. "portal:8443" gives host portal and port 8443.
        /// "portal" alone leaves the port unchanged, because TryParse fails on an empty string.
        /// </summary>
        public static Uri GetRealRequestUri(HttpRequest request)
        {
            if (string.IsNullOrEmpty(request.Headers["Host"])) return request.Url;

            var builder = new UriBuilder(request.Url);
            string[] hostParts = request.Headers["Host"].Split(new char[] { ':' });
            string host = hostParts[0];
            builder.Host = host;
            string portstring = hostParts.Length > 1 ? hostParts[1] : "";
            int port = 0;
            if (Int32.TryParse(portstring, out port)) builder.Port = port;
            return builder.Uri;
        }
        /// <summary>
        /// Overload for code without a request at hand; it throws when no current HTTP context or
        /// request exists.
        /// </summary>
        public static Uri GetRealRequestUri()
        {
            if (System.Web.HttpContext.Current == null ||
                System.Web.HttpContext.Current.Request == null) throw new ApplicationException("Cannot get current request.");
            return GetRealRequestUri(System.Web.HttpContext.Current.Request);
        }
        void Page_PreInit(Object Sender, EventArgs e)
        {

            // Make sure the PathInfo is not used directly
            if (Request.PathInfo.Length != 0)
            {
                Response.StatusCode = 404;
                Response.End(); //directly return
                return;
            }
            baseUrl = new Uri(new Uri(GetRealRequestUri(), Request.FilePath), ".");
            sLocalHelp = ConfigurationManager.AppSettings["LocalHelp"];
            // Only the exact setting "true" selects the local help page; a missing or different
            // value selects the external help address.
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
        /// Both the user name and the password must be in session and non-empty, otherwise logoff
        /// ends the request.
        /// </summary>
        private void login_required()
        {
            username = (string)Session["DomainUserName"];
            password = (string)Session["UserPass"];

            if (!(username != null && username != "" && password != null && password != ""))
            {
                logoff();
            }
        }

        protected void Page_Load(object sender, EventArgs e)
        {
            login_required();
            // An already completed sign-in skips the form; the else branch keeps the rest from
            // running, since SafeRedirect does not end the request.
            if (Request.Cookies["SessionId"] != null && (string)Session["SMSTOKEN"] == "SMS_AUTH")
            {
                SafeRedirect("../en-US/default.aspx");
            }
            else
            {
                // On postbacks the labels and panel styles come from view state, and the button
                // handlers do the work.
                if (this.Page.IsPostBack)
                {
                    return;
                }

            string username = (string)Session["DomainUserName"];
            string[] nameparts = username.Split('\\');
            username = nameparts[1];
            if (Request.QueryString["method"] != null)
                {
                    string method = Request.QueryString["method"];
                    // An unknown method leaves the default labels, and "SMS AND EMAIL" keeps both
                    // input panels visible.
                    switch (method)
                    {
                        case "SMS":
                            lblSmsToken.Text ="In this method, you receive an SMS containing a 6-8 numeric key which you need to enter to authenticate yourself";
                            lblTokenTitle.Text = method;
                            emailInputDiv.Style["display"] = "none";
                            break;
                        case "EMAIL":
                            lblSmsToken.Text = "In this method, you receive an EMAIL containing a 6-8 numeric key which you need to enter to authenticate yourself";
                            lblTokenTitle.Text = method;
                            phoneInputDiv.Style["display"] = "none";
                            break;
                        case "SMS AND EMAIL":
                            lblSmsToken.Text = "In this method, you receive an SMS and EMAIL containing a 6-8 numeric key which you need to enter to authenticate yourself";
                            lblTokenTitle.Text = method;
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Runs the challenge and switches the form to the code entry stage. A reply without txId
        /// is a failure, since ChallengeUser's failure JSON carries only Success and Message.
        /// </summary>
        private void ProcessChallengeResponse(string username, string method, string phone, string email)
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();

            string ans = ChallengeUser(username, method, phone, email);
            Dictionary<string, object> response = serializer.Deserialize<Dictionary<string, object>>(ans);
            if (!response.ContainsKey("txId")) // the challenge failed: show why
            {
                Session["Message"] = response["Message"];
                phoneEmailErrorMessage.Style["display"] = "flex";
                return;
            }

            Session["txId"] = response["txId"];
            // The service's lowercase "message" field replaces the method description.
            lblSmsToken.Text = (string)response["message"];
            lblTokenTitle.Text = HttpUtility.HtmlEncode(method);

            // Hides Send OTP and the input panels and shows Validate OTP and the digit boxes, so
            // the next click goes to btnValidateOtp_Click.
            btnSendOtp.Visible = false;
            btnValidateOtp.Visible = true;
            phoneInputDiv.Style["display"] = "none";
            emailInputDiv.Style["display"] = "none";
            otpDiv.Style["display"] = "flex";
        }


        /// <summary>
        /// Builds a challenge request for the method and posts it to the challenge endpoint. When
        /// the method is in ShouldFetchUserFromMelronix's list, it first looks up the user record.
        /// The result is either the failure JSON (Success, Message) or a trimmed success reply with
        /// txId, authType, status, message, securityQuestions and qrCode.
        /// </summary>
        public string ChallengeUser(string username, string selectedMethod, string phone, string email)
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();

            string transactionName = "Windows MFA Login for " + username ;

            // For methods outside the list, the user dictionary holds only the given username.
            bool fetchUser = ShouldFetchUserFromMelronix(username, selectedMethod);

            Dictionary<string, object> user = new Dictionary<string, object>
            {
                { "username", username },
            };

           

            if (fetchUser)
            {
                string userdata = FetchUserFromMelroNix(username);
                if (userdata == null) // the user lookup failed
                    return serializer.Serialize(new { Success = "FAILED", Message = "500: An error occurred while challenging the user." });
                user = serializer.Deserialize<Dictionary<string, object>>(userdata);
                // Later fields, such as alternateEmail and the default username, come from the
                // record the service returned.
                username = (string)user["username"];
            }


            string CustomerID = ConfigurationManager.AppSettings["CustomerID"];

            var challengeData = new Dictionary<string, dynamic>
            {
                { "customerKey", CustomerID },
                {"authType", selectedMethod },
                {"transactionName", transactionName }
            };

            // Add specific keys based on the selectedMethod
            switch (selectedMethod)
            {
                // Each method adds its own key: SMS kinds send phone, and EMAIL kinds send email.
                // ALTERNATE EMAIL sends the username and the record's alternateEmail. The KBA,
                // push, display token, "SMS AND EMAIL" and mobile cases put the email value in
                // username, and any other method uses the record's username.
                case "SMS":
                case "OUT OF BAND SMS":
                    challengeData["phone"] = phone;
                    break;
                case "EMAIL":
                case "OUT OF BAND EMAIL":
                    challengeData["email"] = email;
                    break;
                case "ALTERNATE EMAIL":
                    challengeData["username"] = username;
                    challengeData["alternateEmail"] = user["alternateEmail"];
                    break;
                case "KBA":
                case "PUSH NOTIFICATIONS":
                case "DISPLAY TOKEN":
                case "SMS AND EMAIL":
                    challengeData["username"] = email;
                    break;
                case "MOBILE AUTHENTICATION":
                    challengeData["username"] = email;
                    break;
                default:
                    challengeData["username"] = user["username"];
                    break;
            }

            // Serialize the challenge data
            string idp_request = serializer.Serialize(challengeData);
            string BaseUrl = ConfigurationManager.AppSettings["BaseUrl"];

            string url = BaseUrl + "/api/auth/challenge";
            string iResponse = CallMelroNixAPI(url, idp_request);

            Dictionary<string, object> jResponse = serializer.Deserialize<Dictionary<string, object>>(iResponse);

            if (jResponse["status"] == null)
                return serializer.Serialize(new { Success = "FAILED", Message = "500: An error occurred while challenging the user." });
            else if (jResponse["status"].ToString() != "SUCCESS")
                return serializer.Serialize(new { Success = jResponse["status"], Message = "403: The strong authentication method you selected is not configured yet. Please configure it." });

            // Only these fields of a successful reply are passed on, and txId is what
            // ProcessChallengeResponse checks for.
            object txId = jResponse["txId"];
            object authType = jResponse["authType"];
            object status = jResponse["status"];
            object message = jResponse["message"];
            object qrCode = (selectedMethod == "MOBILE AUTHENTICATION") ? jResponse["qrCode"] : null;  //will be null for other methods not required.
            // For KBA this is a two-entry list holding the first and second question texts, with
            // null where a question is missing; a reply with one question gives [q1, null]. For
            // other methods it is null.
            List<string> securityQuestions = (selectedMethod == "KBA") ? new List<string> { jResponse.ContainsKey("questions") && ((List<object>)jResponse["questions"]).Count > 0 ? ((Dictionary<string, object>)((List<object>)jResponse["questions"])[0])["question"].ToString() : null, jResponse.ContainsKey("questions") && ((List<object>)jResponse["questions"]).Count > 1 ? ((Dictionary<string, object>)((List<object>)jResponse["questions"])[1])["question"].ToString() : null } : null;
            return serializer.Serialize(new { txId, authType, status, message, securityQuestions, qrCode });
        }

        /// <summary>
        /// Lists the methods whose challenge needs the user record fetched first; any other method,
        /// or null, returns false.
        /// </summary>
        private bool ShouldFetchUserFromMelronix(string usernameparam, string selectedMethod)
        {
            //Fetches the user who needs OTP MFA from below methods
            List<string> MethodsList = new List<string>
        {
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
            return MethodsList.Contains(selectedMethod);
        }

        /// <summary>
        /// Posts customerKey and username to the get endpoint. It returns the record re-serialized
        /// only when the status is "SUCCESS" and null otherwise, which ChallengeUser treats as a
        /// failed lookup.
        /// </summary>
        private string FetchUserFromMelroNix(string username)
        {

            string CustomerID = ConfigurationManager.AppSettings["CustomerID"];
            string BaseUrl = ConfigurationManager.AppSettings["BaseUrl"];

            string DATA = new JavaScriptSerializer().Serialize(new Dictionary<string, object>
            {
                { "customerKey", CustomerID },
                { "username", username }
            });
            string URL = BaseUrl + "/api/admin/users/get";
            string user = CallMelroNixAPI(URL, DATA);

            JavaScriptSerializer serializer = new JavaScriptSerializer();
            Dictionary<string, object> response = serializer.Deserialize<Dictionary<string, object>>(user);

            if (response["status"] == null)
                return null;
            else if (response["status"].ToString() == "SUCCESS")
                return serializer.Serialize(response);

            return null;
        }

        /// <summary>
        /// Builds the validate payload and reduces the service's answer to a boolean Success with a
        /// message. For example, SMS with txId "abc" and code "123456" sends
        /// {"token":"123456","txId":"abc"}.
        /// </summary>
        private string ValidateOtp(string otp, string username, string selectedMethod, string txId)
        {

            string BaseUrl = ConfigurationManager.AppSettings["BaseUrl"];
            string CustomerID = ConfigurationManager.AppSettings["CustomerID"];
            JavaScriptSerializer serializer = new JavaScriptSerializer();

            string url = BaseUrl + "/api/auth/validate";
            var json = new Dictionary<string, object> { { "token", otp } };
            if (txId != null)
                json["txId"] = txId;

            // Methods other than EMAIL and SMS also identify the customer, the user and the
            // method.
            if (selectedMethod != "EMAIL" && selectedMethod != "SMS")
            {
                json["customerKey"] = CustomerID;
                json["username"] = username;
                json["authType"] = selectedMethod;
            }

            // The three authenticator app methods also send secretRequired = true.
            if (selectedMethod == "GOOGLE AUTHENTICATOR" || selectedMethod == "MICROSOFT AUTHENTICATOR" || selectedMethod == "AUTHY AUTHENTICATOR")
            {
                json["secretRequired"] = true;
            }

            string idp_request = serializer.Serialize(json);

            string iResponse = CallMelroNixAPI(url, idp_request);
            Dictionary<string, object> jResponse = serializer.Deserialize<Dictionary<string, object>>(iResponse);

            // A null status means the call failed (500 message), while any other non-SUCCESS
            // status is reported as a wrong code (400 message).
            if (jResponse["status"] == null)
            {
                return serializer.Serialize(new { Success = false, Message = "500: An Error Occurred while validating OTP. Please contact your administrator" });
            }
            else if (jResponse["status"].ToString() != "SUCCESS")
            {
                return serializer.Serialize(new { Success = false, Message = "400: Invalid otp entered. Please try again." });
            }
            return serializer.Serialize(new { Success = true });
        }
        /// <summary>
        /// Posts DATA as JSON to URL and returns the reply re-serialized as a JSON string. Any
        /// exception, error statuses included, becomes {"status":null,"message":...}, which every
        /// caller checks.
        /// </summary>
        private string CallMelroNixAPI(string URL, string DATA)
        {
            try
            {
                string CustomerID = ConfigurationManager.AppSettings["CustomerID"];
                string ApiKey = ConfigurationManager.AppSettings["ApiKey"];
                // This sets TLS 1.2 process-wide for ServicePointManager, not only for this
                // request.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;


                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(URL);
                request.Method = "POST";
                request.ContentType = "application/json";

                // Milliseconds since the Unix epoch in UTC, sent as the Timestamp header and mixed
                // into the hash.
                long milliseconds = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
                string timestamp = milliseconds.ToString();

                // The Authorization value is the SHA-512 of CustomerID + timestamp + ApiKey
                // written as uppercase hex, so 64 bytes become 128 characters.
                string stringToHash = CustomerID + timestamp + ApiKey;
                string hashVal = "";

                using (SHA512 sha512Hash = SHA512.Create())
                {
                    byte[] sourceBytes = Encoding.UTF8.GetBytes(stringToHash);
                    byte[] hashBytes = sha512Hash.ComputeHash(sourceBytes);
                    hashVal = BitConverter.ToString(hashBytes).Replace("-", String.Empty);
                }

                request.Headers.Add("Customer-Key", CustomerID);
                request.Headers.Add("Timestamp", timestamp);
                request.Headers.Add("Authorization", hashVal);

                // UTF8Encoding(false) writes no byte order mark, so the body starts directly with
                // the JSON.
                using (var stream = request.GetRequestStream())
                using (var writer = new StreamWriter(stream, new UTF8Encoding(false)))
                {
                    writer.Write(DATA);
                }

                HttpWebResponse response = null;
                // When an error status comes with a body, its text is added to the exception
                // message, and the outer catch returns it as "message".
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
                using (Stream respStream = response.GetResponseStream())
                {
                    if (respStream != null)
                    {
                        using (StreamReader reader = new StreamReader(respStream))
                        {
                            string resultContent = reader.ReadToEnd();
                            var serializer = new JavaScriptSerializer();
                            var deserializedObject = serializer.DeserializeObject(resultContent);

                            // Serialize the deserialized object back to ensure key ordering
                            return serializer.Serialize(deserializedObject);
                        }
                    }
                    else
                        return null;
                }
            }
            catch (Exception ex)
            {
                // A null status tells the callers that melroNix didn't answer, and the message says why
                return new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { "status", null }, { "message", ex.Message } });
            }
        }
    }
}
