/*
 * Serves a web page that runs a second login step with two security questions. On the first GET,
 * Page_Load checks the session credentials, asks the remote service for a KBA challenge through
 * ChallengeUser, and keeps the transaction id and question texts in session state.
 * btnConfirm_Click later posts the typed answers with that transaction id through
 * ValidateSecurityQuestionAnswers. Every service call goes through CallMelroNixAPI, which signs
 * the request and turns any failure into JSON with a null status, so each caller branches on that
 * status. A pass sets a new session GUID, a SessionId cookie and the SMS_AUTH marker, which later
 * loads use to skip to default.aspx; a fail stores a message and reloads the page for a fresh
 * challenge.
 */
using System;
using System.Collections;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Web;
using System.Web.UI;
using System.Collections.Generic;
using System.Configuration;
using System.Web.UI.WebControls;
using System.Web.Script.Serialization;


namespace TwoFactorDll
{
    public class KBA : System.Web.UI.Page
    {
        /// <summary>
        /// Filled by login_required from session state on every load; a null or empty value in
        /// either one ends the request through logoff.
        /// </summary>
        private string username;
        private string password;
        public const string L_CompanyName_Text = "Work Resources";
        public const string L_SubmitLabel_Text = "Submit";
        public const string L_CancelLabel_Text = "Cancel";
        /// <summary>
        /// Set in Page_PreInit: the local help page when the LocalHelp app setting is exactly
        /// "true", otherwise an external help address.
        /// </summary>
        public string sHelpSourceServer;
        public string sLocalHelp;
        public string strWorksSpaceName;
        public Uri baseUrl;
        protected System.Web.UI.HtmlControls.HtmlForm FrmLogin;
        protected System.Web.UI.WebControls.Label lblQuestion1;
        protected System.Web.UI.WebControls.TextBox txtAnswer1;
        protected System.Web.UI.WebControls.Label lblQuestion2;
        protected System.Web.UI.WebControls.TextBox txtAnswer2;
        protected System.Web.UI.WebControls.Button btnBack;
        protected System.Web.UI.WebControls.Button btnCancel;
        protected System.Web.UI.WebControls.Button btnConfirm;



        /// <summary>
        /// Runs on the confirm postback, after Page_Load has returned early for that postback, so
        /// it depends on the txId and question texts that the first GET put in session state.
        /// </summary>
        public void btnConfirm_Click(Object sender, EventArgs e)
        {
            string txId = (string)Session["txId"];
            // Pairs each stored question text with the answer typed under it, in the order shown;
            // the array goes into the validate request as a JSON list of question/answer objects.
            var answerArr = new[] {
                new { question = Session["securityQuestion1"], answer = txtAnswer1.Text },
                new { question = Session["securityQuestion2"], answer = txtAnswer2.Text }
            };

            string authType = (string)Session["authType"];
            string domainUserName = (string)Session["DomainUserName"];
            string[] usernameParts = domainUserName.Split('\\');
            domainUserName = usernameParts[1];

            // The reply always carries a Success flag, true alone or false with a Message, so
            // onValidateResponse can read it without checking for the key.
            var ValidateSecurityQuestionAnswersResp = ValidateSecurityQuestionAnswers(domainUserName, answerArr, txId);
            JavaScriptSerializer js = new JavaScriptSerializer();

            // Check the conditions and proceed accordingly
            Dictionary<string, object> dictOFValidateResp = js.Deserialize<Dictionary<string, object>>(ValidateSecurityQuestionAnswersResp);

            onValidateResponse(dictOFValidateResp);
        }



        /// <summary>
        /// Goes back to the method choice page with a plain redirect, without the same-host check
        /// of SafeRedirect.
        /// </summary>
        protected void btnBack_Click(Object sender, EventArgs e)
        {
            Response.Redirect("2faoptionform.aspx");
        }

        /// <summary>
        /// SafeRedirect calls Response.Redirect with endResponse false, so the response is not
        /// ended at this point.
        /// </summary>
        public void btnCancel_Click(System.Object sender, System.EventArgs e)
        {
            SafeRedirect("../en-US/logoff.aspx");
        }

        /// <summary>
        /// Dispatches on the Success flag built by ValidateSecurityQuestionAnswers, not on the
        /// service's own status field.
        /// </summary>
        private void onValidateResponse(Dictionary<string, object> response){
            if((bool)response["Success"]){
                onValidationSuccess(response);
            }else{
                onValidationFailed(response);
            }
        }

        /// <summary>
        /// Clears the login and second-step keys, then redirects to the logoff page and ends the
        /// response; Response.End stops the page here, so nothing after a call to logoff runs.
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
            Response.End();
        }

        /// <summary>
        /// Stores the error text and redirects to the same URL as a GET; that request is not a
        /// postback, so Page_Load issues a fresh challenge with a new txId and possibly other
        /// questions.
        /// </summary>
        private void onValidationFailed(Dictionary<string, object> response){
            var message = (string)response["Message"];
            Session["Message"] = message;
            Response.Redirect(Request.RawUrl);
        }

        /// <summary>
        /// Marks the second step as passed: the new GUID is kept both in session state and in the
        /// SessionId cookie, and Page_Load redirects away whenever that cookie is present together
        /// with the SMS_AUTH marker.
        /// </summary>
        private void onValidationSuccess(Dictionary<string, object> response){
            var guid = System.Guid.NewGuid().ToString();
            Session["SESSIONGUID"] = guid;

            HttpCookie sessionCookie = new HttpCookie("SessionId");
            DateTime now = DateTime.Now;
            sessionCookie.Value = guid;
            // 480 minutes is eight hours, counted from the server's local time.
            sessionCookie.Expires = now.AddMinutes(480);
            Response.Cookies.Add(sessionCookie);

            Session["SMSTOKEN"] = "SMS_AUTH";    
            SafeRedirect("../en-US/default.aspx");
        }

        private void SafeRedirect(string strRedirectUrl)
        {
            string navigateUrl = null;
            if (!string.IsNullOrEmpty(strRedirectUrl))
            {
                Uri fullUri = new Uri(GetRealRequestUri(), strRedirectUrl);
                if (fullUri.Authority.Equals(Request.Url.Authority) && fullUri.Scheme.Equals(Request.Url.Scheme))
                {
                    navigateUrl = fullUri.AbsoluteUri;
                }
            }
            if (navigateUrl == null)
            {
                navigateUrl = "../en-US/default.aspx";
            }
            Response.Redirect(navigateUrl, false);
        }

        /// <summary>
        /// Rebuilds the request URI from the Host header: "h:8443" sets host h and port 8443, while
        /// plain "h" keeps the port of Request.Url because an empty string fails TryParse. Without
        /// a Host header, Request.Url is returned as it is.
        /// </summary>
        public static Uri GetRealRequestUri(HttpRequest request)
        {
            if (String.IsNullOrEmpty(request.Headers["Host"]))
                return request.Url;

            UriBuilder realRequestUri = new UriBuilder(request.Url);
            string[] hostHeaders = request.Headers["Host"].Split(':');
            realRequestUri.Host = hostHeaders[0];
            string portString = hostHeaders.Length > 1 ? hostHeaders[1] : "";
            int realRequestPort;
            if(Int32.TryParse(portString, out realRequestPort))
                realRequestUri.Port = realRequestPort;
            return realRequestUri.Uri;
        }

        /// <summary>
        /// Reads the request from HttpContext.Current, so it works only while a request is being
        /// handled; outside one it throws ApplicationException.
        /// </summary>
        public static Uri GetRealRequestUri()
        {
            if (HttpContext.Current == null || HttpContext.Current.Request == null)
                throw new ApplicationException("Cannot get current request.");

            return GetRealRequestUri(HttpContext.Current.Request);
        }
        private void Page_PreInit(Object Sender, EventArgs e)
        {
            // Any extra path after the page name, such as kba.aspx/x, gets a 404 and ends the
            // request before the help and base URL fields are set.
            if (Request.PathInfo.Length != 0)
            {
                Response.StatusCode = 404;
                Response.End();
            }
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

        private void login_required()
        {
            username = (string)Session["DomainUserName"];
            password = (string)Session["UserPass"];
            if (username == null || username == "" || password == null || password == "")
            {
                logoff();
            }
        }

        /// <summary>
        /// The session check comes first, so a missing login ends the request before any other
        /// step; a client that has already passed goes to default.aspx; postbacks return at once so
        /// the button handlers keep the txId and questions of the challenge on screen.
        /// </summary>
        private void Page_Load(Object sender, EventArgs e)
        {
            login_required();
            if (Request.Cookies["SessionId"] != null && (string)Session["SMSTOKEN"] == "SMS_AUTH")
            {
                SafeRedirect("../en-US/default.aspx");
            }
            else
            {
                if (this.Page.IsPostBack)
                {
                    return;
                }
                string domainUserName = (string)Session["DomainUserName"];
                string[] usernameParts = domainUserName.Split('\\');
                domainUserName = usernameParts[1];
                // Only a first GET asks for a challenge, and each one starts a new transaction on
                // the service.
                string responseMessage = ChallengeUser(domainUserName, "KBA");
                JavaScriptSerializer js = new JavaScriptSerializer();
                Dictionary<string, object> dictOFResp = js.Deserialize<Dictionary<string, object>>(responseMessage);
                // A successful challenge result always has a txId key, even when its value is
                // null, while the failure objects from ChallengeUser have only Status and Message.
                if (!dictOFResp.ContainsKey("txId"))
                {
                    // The challenge failed: show its message instead of questions.
                    Session["Message"] = dictOFResp["Message"];
                    return;
                }
                Session["txId"] = dictOFResp["txId"];
                Session["authType"] = dictOFResp["authType"];
                // Taken from the lower-case message field of the success result; error results use
                // Message instead.
                Session["smsTokenMessage"] = dictOFResp["message"];

                // securityQuestionsSet comes back from the JSON list as an ArrayList, so the cast
                // holds; it is null only when the method is not KBA.
                ArrayList questionSet = (ArrayList)dictOFResp["securityQuestionsSet"];
                if (questionSet != null && questionSet.Count > 0)
                {
                    // At most two questions are shown; any third or later one is ignored, and with
                    // only one the second label and session key stay unset.
                    if (questionSet.Count > 0)
                    {
                        lblQuestion1.Text = "Question 1: " + questionSet[0].ToString();
                        Session["securityQuestion1"] = questionSet[0].ToString();
                    }
                    if (questionSet.Count > 1)
                    {
                        lblQuestion2.Text = "Question 2: " + questionSet[1].ToString();
                        Session["securityQuestion2"] = questionSet[1].ToString();
                    }
                }
                
            }
        }

        /// <summary>
        /// Asks the service for a challenge of the given method. It returns a JSON string that on
        /// success has txId, authType, status, message and securityQuestionsSet (for KBA) or qrCode
        /// (for MOBILE AUTHENTICATION). On failure it has only Status and Message, so callers check
        /// for txId first.
        /// </summary>
        public string ChallengeUser(string username, string selectedMethod){

            // Builds the challenge in three steps: look up the user's record when the method needs
            // it, pick the record field that identifies the user for that method, then post to
            // /api/auth/challenge and reshape the reply.
            var ser = new JavaScriptSerializer();
            string txName = "Windows MFA Login for " + username;
           
            // True for the ten methods listed in ShouldFetchUserFromMelronix; any other method
            // skips the lookup and keeps the name passed in.
            bool shouldFetchUser = ShouldFetchUserFromMelronix(username,selectedMethod);
            var userData = new Dictionary<string, object>() { { "username", username } };
            if (shouldFetchUser){
                // FetchUserFromMelroNix returns null when status is not SUCCESS; the challenge
                // then fails with a message.
                var melronixUserResp = FetchUserFromMelroNix(username);
                if (melronixUserResp == null) {
                    return ser.Serialize(new { Status = "FAILED", Message = "500: An error occurred while challenging the user." });
                }
                userData = ser.Deserialize<Dictionary<string, object>>(melronixUserResp);
                //for KBA and EMAIL.
                username = (string)userData["username"];
            }
            string customerID = ConfigurationManager.AppSettings["CustomerID"];
            var requestBody = new Dictionary<string, object>() { { "customerKey", customerID }, { "authType", selectedMethod }, { "transactionName", txName } };

            // Chooses the identifying field per method. For KBA the record's email goes in as
            // username, so a record with email "u@x" sends username "u@x". The default branch runs
            // only for methods that skipped the lookup, where userData holds just the name passed
            // in.
            switch (selectedMethod){
                case "SMS":
                case "OUT OF BAND SMS":
                    requestBody["phone"] = userData["phone"];
                    break;
                case "EMAIL":
                case "OUT OF BAND EMAIL":
                    requestBody["email"] = userData["email"];
                    break;
                case "ALTERNATE EMAIL":
                    requestBody["username"] = username;
                    requestBody["alternateEmail"] = userData["alternateEmail"];
                    break;
                case "KBA":
                case "PUSH NOTIFICATIONS":
                case "DISPLAY TOKEN":
                case "SMS AND EMAIL":
                    requestBody["username"] = userData["email"];
                    break;
                case "MOBILE AUTHENTICATION":
                    requestBody["username"] = userData["email"];
                    break;
                default:
                    requestBody["username"] = userData["username"];
                    break;
            }
            var requestData = ser.Serialize(requestBody);
            string baseUrl = ConfigurationManager.AppSettings["BaseUrl"];
            
            string remoteUrl = baseUrl + "/api/auth/challenge";
            
            var response = CallMelroNixAPI(remoteUrl, requestData);

            // Check the conditions and proceed accordingly
             Dictionary<string, object> dictOFResp =  ser.Deserialize<Dictionary<string, object>>(response);
             
            // A null status means CallMelroNixAPI caught an error, which gives the 500 message;
            // any status other than SUCCESS gives the 403 message along with that status.
            if (dictOFResp["status"] == null) {
                return ser.Serialize(new { Status = "FAILED", Message = "500: An error occurred while challenging the user." });
            }
            else{
                if (dictOFResp["status"].ToString() != "SUCCESS") {
                    return ser.Serialize(new { Status = dictOFResp["status"], Message = "403: The strong authentication method you selected is not configured yet. Please configure it." });
                }
                else{
                    // Each entry of questions is an object whose question field holds the text;
                    // only the texts are kept, in the service's order.
                    ArrayList questions = (System.Collections.ArrayList)dictOFResp["questions"];
                    var questionsStr = new List<string>();
                    foreach(Dictionary<string,object> val in questions){
                       questionsStr.Add((string)val["question"]);
                    }
                    // This result uses lower-case keys and always includes txId, which is how
                    // Page_Load tells it apart from the failure objects with Status and Message.
                    var customResult = new { txId = dictOFResp["txId"], authType = dictOFResp["authType"], status = dictOFResp["status"], message = dictOFResp["message"], securityQuestionsSet = selectedMethod == "KBA"? questionsStr : null, qrCode = selectedMethod == "MOBILE AUTHENTICATION" ? dictOFResp["qrCode"] : null };

                    
                    return ser.Serialize(customResult);
                }
            }
            
        }

        /// <summary>
        /// Returns true when selectedMethod exactly matches one of the ten listed names; the string
        /// comparison is case-sensitive.
        /// </summary>
        private bool ShouldFetchUserFromMelronix(string usernameparam, string selectedMethod){
            List<String> methods = new List<String>()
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
            return methods.Contains(selectedMethod); 
        }

        /// <summary>
        /// On SUCCESS it returns the whole reply serialized again, so callers read username, email,
        /// phone and alternateEmail from its top level; any other status, or a null status from a
        /// failed call, gives null.
        /// </summary>
        private string FetchUserFromMelroNix(string username){
            string customerID = ConfigurationManager.AppSettings["CustomerID"];
            string baseUrl = ConfigurationManager.AppSettings["BaseUrl"];
            JavaScriptSerializer ser = new JavaScriptSerializer();
            string requestData = ser.Serialize(new Dictionary<string, object>() { { "customerKey", customerID }, { "username", username } });
            string remoteUrl = baseUrl + "/api/admin/users/get";
            string response = CallMelroNixAPI(remoteUrl, requestData);

            // Check the conditions and proceed accordingly
            Dictionary<string, object> dictOFResp = ser.Deserialize<Dictionary<string, object>>(response);
            if(dictOFResp["status"] == null){
               return null;
            }
            else if(dictOFResp["status"].ToString() == "SUCCESS") {
                return ser.Serialize(dictOFResp);
            }
            return null;
        }    


        /// <summary>
        /// Sends the answers with the txId of the challenge they belong to and reduces the reply to
        /// a Success flag: a failed call gives the 500 message, any status other than SUCCESS the
        /// 400 message.
        /// </summary>
        private string ValidateSecurityQuestionAnswers(string username, object answers, string txId)
        {
            string baseUrl = ConfigurationManager.AppSettings["BaseUrl"];
            string customerID = ConfigurationManager.AppSettings["CustomerID"];
            var ser = new JavaScriptSerializer();
            string remoteUrl = baseUrl + "/api/auth/validate";
            var requestBody = new Dictionary<string, object>() { { "customerKey", customerID }, { "username", username }, { "authType", "KBA" }, { "txId", txId }, { "answers", answers } };
            var requestData = ser.Serialize(requestBody);
            var responseResult = CallMelroNixAPI(remoteUrl, requestData);
            Dictionary<string, object> dictOFResp = ser.Deserialize<Dictionary<string, object>>(responseResult);

            // Check the conditions and proceed accordingly
            if(dictOFResp["status"] == null){
               return ser.Serialize(new { Success = false, Message = "500: An Error Occurred while validating OTP. Please contact your administrator" });
            }else if (dictOFResp["status"].ToString() != "SUCCESS") {
                return ser.Serialize(new { Success = false, Message = "400: Invalid answer entered. Please try again." });
            }else{
                return ser.Serialize(new { Success = true });
            }
        }


        /// <summary>
        /// Posts JSON with a signed header set and returns the response re-serialized as compact
        /// JSON, or a null status with the error message when any step throws.
        /// </summary>
        private string CallMelroNixAPI(string URL, string DATA)
        {
            try
            {
                string customerID = ConfigurationManager.AppSettings["CustomerID"];
                string apiKey = ConfigurationManager.AppSettings["ApiKey"];
                // This sets the protocol for the whole process through ServicePointManager, not
                // only for this request.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                HttpWebRequest myReq = (HttpWebRequest)WebRequest.Create(URL);
                myReq.Method = "POST";
                myReq.ContentType = "application/json";
                // Milliseconds since the Unix epoch in UTC; it is sent in the Timestamp header and
                // is also part of the hashed text.
                var timestamp = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
                // The customer key, the timestamp's decimal digits and the API key are joined with
                // no separator, so customer "c1", timestamp 123 and key "k" hash the text
                // "c1123k".
                string stringToHash = customerID + timestamp + apiKey;
                string hash = "";
                using (SHA512 sha512hash = SHA512.Create())
                {
                    byte[] inputBytes = Encoding.UTF8.GetBytes(stringToHash);
                    byte[] hashBytes = sha512hash.ComputeHash(inputBytes);
                    // BitConverter gives upper-case hex pairs joined by dashes; removing the
                    // dashes leaves 128 hex characters for the 64-byte SHA-512 digest.
                    hash = BitConverter.ToString(hashBytes).Replace("-", string.Empty);
                }
                myReq.Headers.Add("Customer-Key", customerID);
                myReq.Headers.Add("Timestamp", timestamp.ToString());
                myReq.Headers.Add("Authorization", hash);
                using (var requestStream = myReq.GetRequestStream())
                {
                    // Bodies are written as UTF-8, without a byte order mark.
                    using (var sw = new StreamWriter(requestStream, new UTF8Encoding(false)))
                    {
                        sw.Write(DATA);
                    }
                }
                HttpWebResponse httpResponse = null;
                try{
                    // An error status is handed on with the service's answer; any other failure
                    // goes straight to the outer catch.
                    httpResponse = (HttpWebResponse)myReq.GetResponse();
                }catch (WebException webException) when (webException.Response != null){
                    // An error status: hand the service's answer on to the outer catch
                    using (StreamReader errorReader = new StreamReader(webException.Response.GetResponseStream()))
                        throw new WebException(webException.Message + " " + errorReader.ReadToEnd(), webException);
                }
                using (Stream stream = httpResponse.GetResponseStream())
                {
                    if (stream != null)
                    {
                        using (StreamReader reader = new StreamReader(stream))
                        {
                            // Parsing and serializing again returns compact JSON in the
                            // serializer's own format, and a body that is not JSON throws into the
                            // outer catch.
                            string result = reader.ReadToEnd();
                            var ser = new JavaScriptSerializer();
                            // Deserialize the JSON string into an object
                            dynamic deserializedObject = ser.DeserializeObject(result);
                            // Serialize the object back into a JSON string
                            string jsonString = ser.Serialize(deserializedObject);
                            return jsonString;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A null status tells the callers that melroNix didn't answer, and the message says why
                return new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { "status", null }, { "message", ex.Message } });
            }
            // Reached only when the response stream is null.
            return null;
        }


    }
}
