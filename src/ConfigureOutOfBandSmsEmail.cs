/*
 * Runs an ASP.NET page that enrolls a signed-in user in out-of-band SMS or email sign-in through a
 * remote authentication REST service. Page_PreInit and Page_Load first check the session
 * credentials. Page_Load then either renders the form for the method named in the query string or,
 * when status=polling, writes a JSON verdict and ends the response. The send button validates the
 * input, keeps phone, email and method in session, and starts a challenge whose txId is saved for
 * the polls. Once a poll finds the challenge approved, ConfigureUser stores the method on the
 * service, and a SessionId cookie plus Session["SMSTOKEN"] mark the session as done. Every service
 * call goes through CallMelroNixAPI, which signs the request and turns any failure into JSON with
 * a null status.
 */
namespace TwoFactorDll
{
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
    using System.Web.UI.WebControls;

    /// <summary>
    /// State shared between requests lives in session under the keys DomainUserName, UserPass,
    /// txId, authType, phone, email, SMSTOKEN, SESSIONGUID and Message; the button handler writes
    /// phone, email, authType and txId that a later polling request reads back.
    /// </summary>
    public class ConfigureOutOfBandSmsEmail : System.Web.UI.Page
    {
        /// <summary>
        /// Set by login_required from session, only to test that both credentials are present.
        /// </summary>
        private string username;
        private string password;

        public const string L_CompanyName_Text = "Work Resources";
        public const string L_LogonFailureLabel_Text = "The user name or password that you entered is not valid. Try typing it again.";

        /// <summary>
        /// Chosen in Page_PreInit: a local help page or a remote link, depending on the LocalHelp
        /// setting.
        /// </summary>
        public string sHelpSourceServer;
        public string sLocalHelp;
        public string strWorksSpaceName;

        /// <summary>
        /// The URL of the directory holding this page, computed in Page_PreInit.
        /// </summary>
        public Uri baseUrl;


        protected System.Web.UI.HtmlControls.HtmlForm FrmLogin;
        /// <summary>
        /// Made visible with display flex each time an error text is put into Session["Message"].
        /// </summary>
        protected System.Web.UI.HtmlControls.HtmlGenericControl outOfBandErrorMessage;
        protected System.Web.UI.WebControls.Label lblTokenTitle;
        protected System.Web.UI.WebControls.Label lblSmsToken;
        protected System.Web.UI.HtmlControls.HtmlGenericControl emailInputDiv;
        protected System.Web.UI.WebControls.TextBox txtEmail;
        protected System.Web.UI.HtmlControls.HtmlGenericControl phoneInputDiv;
        protected System.Web.UI.WebControls.TextBox txtPhoneNumber;
        /// <summary>
        /// Hidden until a challenge has been sent; ProcessChallengeResponse shows it and hides both
        /// input blocks.
        /// </summary>
        protected System.Web.UI.HtmlControls.HtmlGenericControl otpDiv;
        protected System.Web.UI.WebControls.Label MessageLabel;
        protected System.Web.UI.WebControls.Button btnBack;
        protected System.Web.UI.WebControls.Button btnCancel;
        protected System.Web.UI.WebControls.Button btnSendLink;

        protected void btnBack_Click(object sender, EventArgs e) {
            // Uses Response.Redirect directly, so the response ends here without the same-origin
            // check SafeRedirect applies.
            Response.Redirect("2faoptionform.aspx");
        }

        /// <summary>
        /// Validates the input for the method in the query string, records it in session and sends
        /// the challenge; nothing happens when the query string has no method.
        /// </summary>
        protected void btnSendLink_Click(object sender, EventArgs e) {
            var serializer = new JavaScriptSerializer();
            string currSessionuserid = (string)Session["DomainUserName"];
            string[] usernameParts = currSessionuserid.Split('\\');
            currSessionuserid = usernameParts[1];
            // Validate method
            if (Request.QueryString["method"] != null) {
                string method = Request.QueryString["method"];
                if (method == "OUT OF BAND SMS") {
                    // A phone box that is blank or holds only "+91" after trimming counts as no
                    // phone number.
                    if (string.IsNullOrEmpty(txtPhoneNumber.Text.Trim()) || txtPhoneNumber.Text.Trim() == "+91") {
                        Session["Message"] = "Please make sure to enter your phone number.";
                        outOfBandErrorMessage.Style["display"] = "flex";
                        return;
                    }
                } else {
                    if (string.IsNullOrEmpty(txtEmail.Text.Trim())) {
                        Session["Message"] = "Please make sure to enter your email.";
                        outOfBandErrorMessage.Style["display"] = "flex";
                        return;
                    }
                }
                // Phone and email are both stored whatever the method; the approved poll later
                // reads authType and phone from here for ConfigureUser.
                string phone = txtPhoneNumber.Text;
                Session["phone"] = phone;
                string email = txtEmail.Text;
                Session["email"] = email;
                Session["authType"] = method;
                ProcessChallengeResponse(currSessionuserid, method, phone, email);
            }
        }

        /// <summary>
        /// Asks the service for the state of challenge txId and reduces the answer to a JSON object
        /// with responded, approved and timeout flags (plus message) that Page_Load's polling
        /// branch interprets.
        /// </summary>
        protected string CheckAuthStatus(string txId) {
            string baseUrl = ConfigurationManager.AppSettings["BaseUrl"];
            string customerKey = ConfigurationManager.AppSettings["CustomerID"];
            var serializer = new JavaScriptSerializer();
            string authStatusEndpoint = baseUrl + "/api/auth/auth-status";
            string jsonString = serializer.Serialize(new Dictionary<string, object> {
                { "txId", txId }
            });
            // All three flags start false, which the polling branch reads as still waiting.
            var api_result = new Dictionary<string, object> {
                { "responded", false },
                { "approved", false },
                { "timeout", false }
            };
            string authStatusResponseJsonString = CallMelroNixAPI(authStatusEndpoint, jsonString);
            var authStatusResponseJson = serializer.Deserialize<Dictionary<string, object>>(authStatusResponseJsonString);
            // A missing or null status, which CallMelroNixAPI returns when the call failed, is
            // reported as answered but not approved, so the poll replies DENIED rather than
            // waiting forever.
            if (!authStatusResponseJson.ContainsKey("status") || authStatusResponseJson["status"] == null) {
                api_result["responded"] = true;
                api_result["approved"] = false;
                return serializer.Serialize(api_result);
            } else {
                // Any status other than the three below leaves every flag false, so the caller
                // keeps polling.
                switch (authStatusResponseJson["status"].ToString()) {
                    case "SUCCESS":
                    api_result["responded"] = true;
                    api_result["approved"] = true;
                    api_result["message"] = authStatusResponseJson["message"];
                    break;
                    case "DENIED":
                    api_result["responded"] = true;
                    api_result["message"] = authStatusResponseJson["message"];
                    break;
                    case "FAILED":
                    // FAILED also counts as a response without approval, so Page_Load answers
                    // DENIED for it just as for DENIED.
                    api_result["responded"] = true;
                    api_result["timeout"] = true;
                    api_result["message"] = authStatusResponseJson["message"];
                    break;
                }
                return serializer.Serialize(api_result);
            }
        }

        public void btnCancel_Click(Object sender, EventArgs e) {
            // Sends the user to the logoff page through the same-origin check.
            SafeRedirect("../en-US/logoff.aspx");
        }

        /// <summary>
        /// Clears every MFA session key and sends the user to logoff; because SafeRedirect does not
        /// end the response, Response.End is what stops the rest of Page_Load after login_required
        /// calls this.
        /// </summary>
        void logoff() {
            // Clear MFA Session variables
            Session["UserPass"] = null;
            Session["DomainUserName"] = null;
            Session["txId"] = null;
            Session["authType"] = null;
            Session["SESSIONGUID"] = null;
            Session["SMSTOKEN"] = null;
            Session["Message"] = null;

            // Redirect to logoff
            SafeRedirect("../en-US/logoff.aspx");

            // End the response
            Response.End();
        }


        /// <summary>
        /// Records the chosen method and phone for the user on the service once the challenge was
        /// approved, and returns JSON whose status is SUCCESS only when the service agreed.
        /// </summary>
        public string ConfigureUser(string username, string selectedMethod, string phone) {
            var serializer = new JavaScriptSerializer();
            string baseUrl = ConfigurationManager.AppSettings["BaseUrl"];
            string customerKey = ConfigurationManager.AppSettings["CustomerID"];
            string configureUserEndpoint = baseUrl + "/api/admin/users/update";
            string jsonString = serializer.Serialize(new Dictionary<string, object> {
                { "customerKey", customerKey },
                { "username", username },
                { "authType", selectedMethod },
                { "phone", phone },
                { "enforce2faOnNextLogin", "false" }
            });
            string configureUserResponseString = CallMelroNixAPI(configureUserEndpoint, jsonString);

            var configureUserResponse = serializer.Deserialize<Dictionary<string, object>>(configureUserResponseString);
            // A null status means the call itself failed, so a generic 500 message replaces the
            // service's.
            if (configureUserResponse["status"] == null) {
                return serializer.Serialize(new { status = "FAILED", message = "500: An error occurred while challenging the user." });
            } else if (configureUserResponse["status"].ToString() != "SUCCESS") {
                return serializer.Serialize(new { status = configureUserResponse["status"], message = "403: The strong authentication method you selected is not configured yet. Please configure it." });
            }

            // On success only the status is returned; Page_Load's failure branch is the only
            // reader of message.
            return serializer.Serialize(new { status = configureUserResponse["status"] });
        }


        private void SafeRedirect(string strRedirectUrl) {
            string targetUrl = null;
            if (!string.IsNullOrEmpty(strRedirectUrl)) {
                var relative = new Uri(GetRealRequestUri(), strRedirectUrl);
                // A target on another host, port or scheme, such as an absolute http URL from an
                // https page, is dropped here.
                if (relative.Authority.Equals(Request.Url.Authority) &&
                    relative.Scheme.Equals(Request.Url.Scheme)) {
                    targetUrl = relative.AbsoluteUri;
                }
            }
            if (targetUrl == null) {
                // Empty or rejected targets fall back to the default page, still given in relative
                // form.
                targetUrl = "../en-US/default.aspx";
            }
            // Passing false keeps the response running; callers that must stop, like logoff, call
            // Response.End themselves.
            Response.Redirect(targetUrl, false); 
        }


        /// <summary>
        /// Rebuilds the request URL using the host and port from the Host header. With Host
        /// "example:8443" the host becomes "example" and the port 8443; with just "example" the
        /// URL's own port stays.
        /// </summary>
        public static Uri GetRealRequestUri(HttpRequest request) {
            // Without a Host header the URL ASP.NET built is used unchanged.
            if (string.IsNullOrEmpty(request.Headers["Host"]))
                return request.Url;

            var builder = new UriBuilder(request.Url);

            var host = request.Headers["Host"].Split(':');
            var requestHost = host[0];
            builder.Host = requestHost;

            var requestPort = host.Length > 1 ? host[1] : "";
            int intPort;
            // A missing or non-numeric port leaves the port from request.Url in place.
            if (int.TryParse(requestPort, out intPort))
                builder.Port = intPort;

            return builder.Uri;
        }

        /// <summary>
        /// Uses the current HttpContext and throws ApplicationException when no request is
        /// available, such as outside a request.
        /// </summary>
        public static Uri GetRealRequestUri() {
            var context = HttpContext.Current;
            if ((context == null) || (context.Request == null))
                throw new ApplicationException("Cannot get current request.");
            return GetRealRequestUri(HttpContext.Current.Request);
        }

        /// <summary>
        /// Runs before Page_Load: rejects extra path info with a 404, then works out baseUrl and
        /// the help link.
        /// </summary>
        private void Page_PreInit(Object Sender, EventArgs e) {
            // A URL like page.aspx/extra has non-empty PathInfo and is answered with 404;
            // Response.End stops the page.
            if (Request.PathInfo.Length != 0) {
                Response.StatusCode = 404;
                Response.End();
            }
            baseUrl = new Uri(new Uri(GetRealRequestUri(), Request.FilePath), ".");

            sLocalHelp = ConfigurationManager.AppSettings["LocalHelp"];

            // Only the exact lower-case string "true" selects the local help page.
            if (null != sLocalHelp && sLocalHelp == "true") {
                sHelpSourceServer = @"./rap-help.htm";
            } else {
                sHelpSourceServer = "http://go.microsoft.com/fwlink/?LinkId=141038";
            }
        }

        /// <summary>
        /// Logs the user off unless both DomainUserName and UserPass are present and non-empty in
        /// session.
        /// </summary>
        void login_required() {
            username = (string)Session["DomainUserName"];
            password = (string)Session["UserPass"];

            if (username == null || username == "" || password == null || password == "") {
                logoff();
            }
        }

        /// <summary>
        /// Checks login, skips work for users already verified, answers polling requests with JSON,
        /// and otherwise sets up the form for the method in the query string.
        /// </summary>
        void Page_Load(Object sender, EventArgs e) {
            // Make sure user has logged in.
            login_required();

            // The cookie and SMSTOKEN are both set by an approved poll, so a session that has
            // already finished this step is sent to the default page.
            if (Request.Cookies["SessionId"] != null && (string)Session["SMSTOKEN"] == "SMS_AUTH") {
                SafeRedirect("../en-US/default.aspx");
            } else {
                // Page init stuff.
                if (this.Page.IsPostBack) {
                    // Postbacks are handled by the button events; the labels and hidden blocks set
                    // below on the first load are not rebuilt.
                    return;
                }

                string method = Request.QueryString["method"];
                string currSessionuserid = (string)Session["DomainUserName"];
                string[] usernameParts = currSessionuserid.Split('\\');
                currSessionuserid = usernameParts[1];
                var serializer = new JavaScriptSerializer();

                // Handle polling separately
                if (Request.QueryString["status"] == "polling") {
                    string currSessiontxId = (string)Session["txId"];
                    string apiResponse = CheckAuthStatus(currSessiontxId);
                    var apiResponseJson = serializer.Deserialize<Dictionary<string, object>>(apiResponse);
                    // The casts rely on CheckAuthStatus always setting approved and responded as
                    // booleans.
                    if ((bool)apiResponseJson["approved"] == true) {
                        // Configure the user for MFA After sending challenge
                        string configureUserResponse = ConfigureUser(currSessionuserid, (string)Session["authType"], (string)Session["phone"]);
                        var responseJson = serializer.Deserialize<Dictionary<string, object>>(configureUserResponse);
                        if (responseJson["status"].ToString() == "SUCCESS") {
                            // A fresh GUID goes both into session and into the SessionId cookie,
                            // which expires 480 minutes (8 hours) after the server's local time.
                            string guid = Guid.NewGuid().ToString();
                            Session["SESSIONGUID"] = guid;
                            HttpCookie sessionCookie = new HttpCookie("SessionId");
                            DateTime now = DateTime.Now;
                            sessionCookie.Value = guid;
                            sessionCookie.Expires = now.AddMinutes(480);
                            // Set cookie
                            Response.Cookies.Add(sessionCookie);
                            // With this flag and the cookie set, later loads of the page take the
                            // redirect at the top of Page_Load.
                            Session["SMSTOKEN"] = "SMS_AUTH";
                            Response.ContentType = "application/json";
                            string status = serializer.Serialize(new { status = "SUCCESS" });
                            Response.Write(status);
                            Response.End();
                            return;
                        }
                        // Approved, but the method was not stored: answer the poll, not with the page
                        Response.ContentType = "application/json";
                        // Passes on ConfigureUser's failure, for example status FAILED with its
                        // 500 message.
                        Response.Write(serializer.Serialize(new { status = responseJson["status"], message = responseJson["message"] }));
                        Response.End();
                        return;
                    } else {
                        // Covers DENIED, FAILED and a failed status call, all of which
                        // CheckAuthStatus marks as responded but not approved.
                        if ((bool)apiResponseJson["approved"] == false && (bool)apiResponseJson["responded"] == true) {
                            Response.ContentType = "application/json";
                            string status = serializer.Serialize(new { status = "DENIED" });
                            Response.Write(status);
                            Response.End();
                            return;
                        } else {
                            Response.ContentType = "application/json";
                            // status false means no answer yet, so polling continues.
                            string status = serializer.Serialize(new { status = false });
                            Response.Write(status);
                            Response.End();
                            return;
                        }
                    }
                }


                // Validate method
                if (Request.QueryString["method"] != null) {
                    // Only the two out-of-band methods change the labels, and each hides the input
                    // block for the other; any other method leaves the form as designed.
                    switch (method) {
                        case "OUT OF BAND SMS":
                        lblSmsToken.Text = "In this method, you receive an sms with link, which you need to click to ACCEPT | DENY to complete the transaction";
                        lblTokenTitle.Text = method;
                        emailInputDiv.Style["display"] = "none";
                        break;
                        case "OUT OF BAND EMAIL":
                        lblSmsToken.Text = "In this method, you receive an email with link which you need to click to ACCEPT | DENY the transaction";
                        lblTokenTitle.Text = method;
                        phoneInputDiv.Style["display"] = "none";
                        break;
                    }
                }   
            }
        }

        /// <summary>
        /// Sends the challenge and either shows the error from ChallengeUser or switches the page
        /// into waiting mode with the txId kept in session for polling.
        /// </summary>
        private void ProcessChallengeResponse(string username, string method, string phone, string email) {
            var serializer = new JavaScriptSerializer();
            string apiResponse = ChallengeUser(username, method, phone, email);
            var apiResponseJson = serializer.Deserialize<Dictionary<string, object>>(apiResponse);
            if (!apiResponseJson.ContainsKey("txId")) { // the challenge failed: show why
                Session["Message"] = apiResponseJson["message"];
                outOfBandErrorMessage.Style["display"] = "flex";
                return;
            }
            // The next polling request reads this txId to ask for the challenge state.
            Session["txId"] = apiResponseJson["txId"];
            lblSmsToken.Text = (string)apiResponseJson["message"];
            // The method comes from the query string, so it is HTML-encoded before being shown.
            lblTokenTitle.Text = HttpUtility.HtmlEncode(method);
            btnSendLink.Visible = false;
            phoneInputDiv.Style["display"] = "none";
            emailInputDiv.Style["display"] = "none";
            otpDiv.Style["display"] = "flex";
        }

        /// <summary>
        /// Starts a challenge on the service and returns JSON with txId, authType, status, message,
        /// kbaQuestions and qrCode on success, or just status and message on failure;
        /// ProcessChallengeResponse tells these apart by whether txId is present.
        /// </summary>
        public string ChallengeUser(string username, string selectedMethod, string phone, string email) {
            var serializer = new JavaScriptSerializer();
            // The transaction name shown by the service embeds the user name, e.g. "Windows MFA
            // Login for user1".
            string transactionName = "Windows MFA Login for " + username;
            bool shouldFetchUserFromMelronix = ShouldFetchUserFromMelronix(username, selectedMethod);
            var user = new Dictionary<string, object> {
                {"username", username }
            };
            // For listed methods the user record is fetched first; a failed lookup ends the
            // challenge with the generic 500 message.
            if (shouldFetchUserFromMelronix) {
                string fetchUserResponse = FetchUserFromMelroNix(username);
                if (fetchUserResponse == null) { // the user lookup failed
                    return serializer.Serialize(new { status = "FAILED", message = "500: An error occurred while challenging the user." });
                }
                user = serializer.Deserialize<Dictionary<string, object>>(fetchUserResponse);
                // From here on the service's own spelling of the user name is used.
                username = (string)user["username"];
            }

            string customerKey = ConfigurationManager.AppSettings["CustomerID"];

            var obj = new Dictionary<string, object> {
                { "customerKey", customerKey },
                { "authType", selectedMethod },
                { "transactionName", transactionName }
            };
        
        // The method decides which contact field joins the payload; "OUT OF BAND SMS" with phone
        // "+15550100" sends customerKey, authType, transactionName and phone.
        switch (selectedMethod) {
            case "SMS":
            case "OUT OF BAND SMS":
                obj["phone"] = phone;
                break;
            case "EMAIL":
            case "OUT OF BAND EMAIL":
                obj["email"] = email;
                break;
            case "ALTERNATE EMAIL":
                obj["username"] = username;
                obj["alternateEmail"] = user["alternateEmail"];
                break;
            case "KBA":
            case "PUSH NOTIFICATIONS":
            case "DISPLAY TOKEN":
            case "SMS AND EMAIL":
                obj["username"] = email;
                break;
            case "MOBILE AUTHENTICATION":
                obj["username"] = email;
                break;
            default:
            // For methods not fetched above, user holds only the name passed in.
            obj["username"] = user["username"];
            break;
        }
        string payload = serializer.Serialize(obj);
        string baseUrl = ConfigurationManager.AppSettings["BaseUrl"];
        string endpoint = baseUrl + "/api/auth/challenge";
        
        string apiResponse = CallMelroNixAPI(endpoint, payload);
        var apiResponseJson = serializer.Deserialize<Dictionary<string, object>>(apiResponse);
        // Same mapping as ConfigureUser: null status means the call failed, any other non-SUCCESS
        // status means the method is not set up.
        if (apiResponseJson["status"] == null) {
            return serializer.Serialize(new { status = "FAILED", message = "500: An error occurred while challenging the user." });
        } else if (apiResponseJson["status"].ToString() != "SUCCESS") {
            return serializer.Serialize(new { status = apiResponseJson["status"], message = "403: The strong authentication method you selected is not configured yet. Please configure it." });
        }
        object txId = apiResponseJson["txId"];
        object authType = apiResponseJson["authType"];
        object status = apiResponseJson["status"];
        object message = apiResponseJson["message"];
        List<string> kbaQuestions;
        // For KBA the list always has two slots, filled with the question text of the first two
        // entries of questions, and null where an entry is missing.
        if (selectedMethod != "KBA") {
            kbaQuestions = null;
        } else {
            kbaQuestions = new List<string>();
            kbaQuestions.Add(apiResponseJson.ContainsKey("questions") && ((List<object>)apiResponseJson["questions"]).Count > 0 ? ((Dictionary<string, object>)((List<object>)apiResponseJson["questions"])[0])["question"].ToString() : null);
            kbaQuestions.Add(apiResponseJson.ContainsKey("questions") && ((List<object>)apiResponseJson["questions"]).Count > 1 ? ((Dictionary<string, object>)((List<object>)apiResponseJson["questions"])[1])["question"].ToString() : null);
        }
        var resObj = new {
            txId = txId,
            authType = authType,
            status = status,
            message = message,
            kbaQuestions = kbaQuestions,
            qrCode = selectedMethod == "MOBILE AUTHENTICATION" ? apiResponseJson["qrCode"] : null
        };
        return serializer.Serialize(resObj);

    }
    /// <summary>
    /// Returns whether a challenge with this method needs the user record from the service first;
    /// usernameparam plays no part. Both out-of-band methods are listed, so challenges from this
    /// page's send button fetch the user.
    /// </summary>
    private bool ShouldFetchUserFromMelronix(string usernameparam, string selectedMethod) {
        var authTypes = new List<string> {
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
        return authTypes.Contains(selectedMethod);
    }

    /// <summary>
    /// Looks the user up on the service and returns the whole answer as JSON when its status is
    /// SUCCESS, else null.
    /// </summary>
    private string FetchUserFromMelroNix(string username) {
        string customerKey = ConfigurationManager.AppSettings["CustomerID"];
        string baseUrl = ConfigurationManager.AppSettings["BaseUrl"];
        var serializer = new JavaScriptSerializer();
        string jsonString = serializer.Serialize(new Dictionary<string, object> {
            { "customerKey", customerKey },
            { "username", username }
        });
        string endpoint = baseUrl + "/api/admin/users/get";
        string fetchUserResponse = CallMelroNixAPI(endpoint, jsonString);
        var fetchUserResponseJson = serializer.Deserialize<Dictionary<string, object>>(fetchUserResponse);

        // The null-conditional covers the null status CallMelroNixAPI returns when the call
        // failed.
        if (fetchUserResponseJson["status"]?.ToString() == "SUCCESS") {
            // ChallengeUser reads username and alternateEmail from this re-serialized answer.
            return serializer.Serialize(fetchUserResponseJson);
        }

        return null;
    }

    /// <summary>
    /// POSTs DATA as JSON to URL with a signed header set and returns the response body
    /// re-serialized as JSON; any exception is turned into a JSON object with a null status and the
    /// exception message.
    /// </summary>
    private string CallMelroNixAPI(string URL, string DATA) {    
        try {
            var customerKey = ConfigurationManager.AppSettings["CustomerID"];
            var apiKey = ConfigurationManager.AppSettings["ApiKey"];

            // ServicePointManager is static, so this choice of TLS 1.2 applies to every later
            // request in the process.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; // For TLS 1.2

            HttpWebRequest request = (HttpWebRequest) HttpWebRequest.Create(URL);
            request.Method = "POST";
            request.ContentType = "application/json";

            // Calculate timestamp and hash
            var epochTime = DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // Milliseconds since the Unix epoch in UTC, so one second after the epoch gives
            // "1000".
            var currentTimestampInMillis = (long)epochTime.TotalMilliseconds;
            string timestamp = currentTimestampInMillis.ToString();
            // The signature ties the key pair to this timestamp; the API key itself is not sent,
            // only the hash.
            string stringToHash = customerKey + timestamp + apiKey;
            string authHeader;

            using (SHA512 sha = SHA512.Create())
            {
                byte[] inputBytes = Encoding.UTF8.GetBytes(stringToHash);
                byte[] hashBytes = sha.ComputeHash(inputBytes);
                // BitConverter writes upper-case hex pairs with dashes, so bytes AB CD become
                // "AB-CD" and then "ABCD"; the 64-byte SHA-512 hash gives 128 characters.
                authHeader = BitConverter.ToString(hashBytes).Replace("-", string.Empty);
            }
            
            // Add headers
            request.Headers.Add("Customer-Key", customerKey);
            request.Headers.Add("Timestamp", timestamp);
            request.Headers.Add("Authorization", authHeader);

            // Write JSON data to the request stream
            using (Stream stream = request.GetRequestStream()) {
                // UTF8Encoding(false) writes no byte order mark, so the body starts directly with
                // the JSON.
                using (var streamOut = new System.IO.StreamWriter(stream, new UTF8Encoding(false))) {
                    streamOut.Write(DATA);
                }
            }
            
            HttpWebResponse response = null;
            try {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException webException) when (webException.Response != null)
            {
                // An error status: hand the service's answer on to the outer catch
                using (StreamReader errorReader = new StreamReader(webException.Response.GetResponseStream()))
                    throw new WebException(webException.Message + " " + errorReader.ReadToEnd(), webException);
            }
            
            // Read and return response
            using (Stream streamIn = response.GetResponseStream()) {
                if (streamIn != null) {
                    using (StreamReader streamReader = new StreamReader(streamIn)) {
                        String str = streamReader.ReadToEnd();
                        var serializer = new JavaScriptSerializer();
                        // Parsing and re-serializing normalizes the body, and a body that is not
                        // valid JSON throws into the catch below.
                        object obj = serializer.DeserializeObject(str);
                        string responseString = serializer.Serialize(obj);

                        return responseString;
                    }
                }
            }
        } catch (Exception ex) {
            // A null status tells the callers that melroNix didn't answer, and the message says why
            return new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { "status", null }, { "message", ex.Message } });
        }
        // Reached only when the response has no stream.
        return null;
    }



}
}
