/*
 * Serves a web page that runs a second login step by QR code and also answers its own polling
 * requests. A first GET asks the remote service for a MOBILE AUTHENTICATION challenge through
 * ChallengeUser and shows the returned base64 image and message. A GET with status=polling instead
 * calls callPolling, writes a small JSON object with a Success flag and ends the response. A
 * successful poll sets a new session GUID, a SessionId cookie and the SMS_AUTH marker, which later
 * loads use to skip to default.aspx. Each service call is signed and wrapped by CallMelroNixAPI,
 * which turns any failure into JSON with a null status.
 */
using System;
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
    public class MobileAuthentication : System.Web.UI.Page
    {
        /// <summary>
        /// Filled by login_required from session state on every load; a null or empty value in
        /// either one ends the request through logoff.
        /// </summary>
        private string username;
        private string password;

        public const string L_CompanyName_Text = "Work Resources";

        /// <summary>
        /// Set in Page_PreInit: the local help page when the LocalHelp app setting is exactly
        /// "true", otherwise an external help address.
        /// </summary>
        public string sHelpSourceServer;
        public string sLocalHelp;
        public string strWorksSpaceName;
        public Uri baseUrl;
        protected System.Web.UI.HtmlControls.HtmlForm FrmLogin;
        protected System.Web.UI.WebControls.Label lblTokenTitle;
        protected System.Web.UI.WebControls.Label ScanQRMessage;
        protected System.Web.UI.WebControls.Literal QRCodeLiteral;
        protected System.Web.UI.WebControls.Button btnBack;
        protected System.Web.UI.WebControls.Button btnCancel;

        /// <summary>
        /// Goes back to the method choice page with a plain redirect, without the same-host check
        /// of SafeRedirect.
        /// </summary>
        protected void btnBack_Click(Object sender, EventArgs e)
        {
            Response.Redirect("2faoptionform.aspx");
        }

        /// <summary>
        /// SafeRedirect uses endResponse false, so the response is not ended here.
        /// </summary>
        public void btnCancel_Click(System.Object sender, System.EventArgs e)
        {
            SafeRedirect("../en-US/logoff.aspx");
        }
        /// <summary>
        /// Clears the login and second-step keys, redirects to the logoff page and ends the
        /// response, so nothing after a call to logoff runs.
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
        /// Builds an absolute URL from the target and the address the client used, and redirects
        /// there only when the scheme and authority match Request.Url; otherwise, and for an empty
        /// target, it goes to default.aspx.
        /// </summary>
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
        /// Host "h:8443" sets host h and port 8443; plain "h" keeps the port of Request.Url because
        /// an empty string fails TryParse; no Host header returns Request.Url unchanged.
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
        /// Works only while a request is being handled; with no current request it throws
        /// ApplicationException.
        /// </summary>
        public static Uri GetRealRequestUri()
        {
            if (HttpContext.Current == null || HttpContext.Current.Request == null)
                throw new ApplicationException("Cannot get current request.");

            return GetRealRequestUri(HttpContext.Current.Request);
        }


        private void Page_PreInit(Object Sender, EventArgs e)
        {
            // Any extra path after the page name gets a 404 and ends the request before the help
            // and base URL fields are set.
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
        /// Both modes pass the session check first; a client that has already passed is redirected
        /// to default.aspx even on a polling request, and postbacks return without any service
        /// call.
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
                var ser = new JavaScriptSerializer();
                // The polling mode answers with JSON alone: Response.End stops the page, so no
                // page markup is rendered after the object.
                if(Request.QueryString["status"] == "polling"){
                    var pollingResult =  callPolling(domainUserName);
                    Dictionary<string, object> dictOFResp = ser.Deserialize<Dictionary<string, object>>(pollingResult);
                    // callPolling always returns a Success flag, so the cast needs no key check.
                    if((bool)dictOFResp["Success"]){
                        var guid = System.Guid.NewGuid().ToString();
                        Session["SESSIONGUID"] = guid;

                        HttpCookie sessionCookie = new HttpCookie("SessionId");
                        DateTime now = DateTime.Now;
                        sessionCookie.Value = guid;
                        // 480 minutes is eight hours from the server's local time.
                        sessionCookie.Expires = now.AddMinutes(480);
                        Response.Cookies.Add(sessionCookie);

                        // This marker together with the cookie is what Page_Load checks to send a
                        // returning client to default.aspx.
                        Session["SMSTOKEN"] = "SMS_AUTH";
                        Response.ContentType = "application/json";
                        string jsonResponse = ser.Serialize(new { Success = true });
                        Response.Write(jsonResponse);
                        Response.End();
                    }
                    else{
                        Response.ContentType = "application/json";
                        string jsonResponse = ser.Serialize(new { Success = false });
                        Response.Write(jsonResponse);
                        Response.End();
                    }
                    
                }
                else{
                    lblTokenTitle.Text = "MOBILE AUTHENTICATION";
                    // Every non-postback load without the polling flag starts a new challenge, so
                    // reloading the page shows a new QR code.
                    var responseMessage = ChallengeUser(domainUserName, "MOBILE AUTHENTICATION");
                    
                    Dictionary<string, object> dictOFResp = ser.Deserialize<Dictionary<string, object>>(responseMessage);
                    // The QR code is expected as base64 PNG data and is embedded directly into a
                    // data URI. On a failed challenge the key is absent and the message is shown.
                    if (!dictOFResp.ContainsKey("qrCode")) {
                        ScanQRMessage.Text = (string)dictOFResp["Message"];
                        return;
                    }
                    // The image data is kept in session state and read back from there for the img
                    // tag; the value goes into the src attribute as it is.
                    Session["QR"] = dictOFResp["qrCode"];
                    Session["authType"] = dictOFResp["authType"];
                    // On success the lower-case message from the service is shown; failure results
                    // use Message.
                    ScanQRMessage.Text = (string)dictOFResp["message"];
                    string imageHTML = string.Format("<img id='qrCodeImage' src='data:image/png;base64,{0}' alt='QR Code' />", (string)Session["QR"]);
                    QRCodeLiteral.Text = imageHTML;
                }
            }
        }
       
        /// <summary>
        /// Same flow as the question page: an optional record lookup, a per-method choice of
        /// identifying field, then a post to /api/auth/challenge. A success result has lower-case
        /// keys and always includes qrCode, null for other methods, while a failure has only Status
        /// and Message, which is why Page_Load tests for the qrCode key.
        /// </summary>
        public string ChallengeUser(string username, string selectedMethod){

            var ser = new JavaScriptSerializer();
            string txName = "Windows MFA Login for " + username;
           
            // True for the ten methods listed in ShouldFetchUserFromMelronix, MOBILE
            // AUTHENTICATION among them.
            bool shouldFetchUser = ShouldFetchUserFromMelronix(username,selectedMethod);
            var userData = new Dictionary<string, object>() { { "username", username } };
            if (shouldFetchUser){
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

            // For MOBILE AUTHENTICATION the record's email is sent as username, the same as for
            // KBA and the push and token methods; the default branch runs only for methods that
            // skipped the lookup.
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

            // A null status means CallMelroNixAPI caught an error and gives the 500 message; any
            // status other than SUCCESS gives the 403 message with that status.
            if (dictOFResp["status"] == null) {
                return ser.Serialize(new { Status = "FAILED", Message = "500: An error occurred while challenging the user." });
            }
            else{
                if (dictOFResp["status"].ToString() != "SUCCESS") {
                    return ser.Serialize(new { Status = dictOFResp["status"], Message = "403: The strong authentication method you selected is not configured yet. Please configure it." });
                }
                else{
                    var questionsStr = new List<string>();
                    // For KBA the list always holds two entries, the first two question texts,
                    // with null in place of any that the reply lacks.
                    if (selectedMethod == "KBA") {
                        questionsStr.Add(dictOFResp.ContainsKey("questions") && ((List<object>)dictOFResp["questions"]).Count > 0 ?
                                        ((Dictionary<string, object>)((List<object>)dictOFResp["questions"])[0])["question"].ToString() :
                                        null);
                        questionsStr.Add(dictOFResp.ContainsKey("questions") && ((List<object>)dictOFResp["questions"]).Count > 1 ?
                                        ((Dictionary<string, object>)((List<object>)dictOFResp["questions"])[1])["question"].ToString() :
                                        null);
                    }
                    var customResult = new { txId = dictOFResp["txId"], authType = dictOFResp["authType"], status = dictOFResp["status"], message = dictOFResp["message"], securityQuestionsSet = selectedMethod == "KBA"? questionsStr : null, qrCode = selectedMethod == "MOBILE AUTHENTICATION" ? dictOFResp["qrCode"] : null };
                    return ser.Serialize(customResult);
                }
            }
            
        }

        /// <summary>
        /// Exact, case-sensitive match against the ten listed method names.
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
        /// On SUCCESS it returns the whole reply serialized again, so callers read email and the
        /// other fields from its top level; any other status, or a failed call, gives null.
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
        /// Looks the user's record up again to get the email that goes out as userKey; a null email
        /// is sent as an empty string. The poll reply reports through statusCode, not status, and
        /// only SUCCESS gives Success true.
        /// </summary>
        protected string callPolling(string username) {
            string baseUrl = ConfigurationManager.AppSettings["BaseUrl"];
            string customerID = ConfigurationManager.AppSettings["CustomerID"];
            var ser = new JavaScriptSerializer();

            string remoteUrl = baseUrl + "/rest/mobile/poll";
            
            var melronixUserResp = FetchUserFromMelroNix(username);
            
            // A failed lookup answers the poll with Success false.
            if (melronixUserResp == null) {
                return ser.Serialize(new { Success = false, Message = "500: An error occurred while challenging the user." });
            }
            var userData = ser.Deserialize<Dictionary<string, object>>(melronixUserResp);

            string requestData = ser.Serialize(new Dictionary<string, object>() { { "customerKey", customerID }, { "userKey", userData["email"]?.ToString() ?? "" } });
            
            var response = CallMelroNixAPI(remoteUrl, requestData);

            Dictionary<string, object> dictOFResp = ser.Deserialize<Dictionary<string, object>>(response);
            
            // When CallMelroNixAPI fails, its object has a null status and no statusCode, so this
            // branch returns the caught error text as Message.
            if (!dictOFResp.ContainsKey("statusCode") || dictOFResp["statusCode"] == null) {
                return ser.Serialize(new { Success = false, Message = dictOFResp["message"] });
            }
            else{
                if (dictOFResp["statusCode"].ToString() != "SUCCESS") {
                    return ser.Serialize(new { Success = false, Message = dictOFResp["message"] });
                }
                else{
                    return ser.Serialize(new { Success = true});
                }
            }
        }
        

        /// <summary>
        /// Same signed POST helper as the question page: TLS 1.2, SHA-512 of customer key +
        /// millisecond timestamp + API key, and a null status with the error message on any failure.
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
                // Milliseconds since the Unix epoch in UTC, sent in the Timestamp header and also
                // hashed.
                var timestamp = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
                // The parts are joined with no separator: customer "c1", timestamp 123 and key "k"
                // give the text "c1123k".
                string stringToHash = customerID + timestamp + apiKey;
                string hash = "";
                using (SHA512 sha512hash = SHA512.Create())
                {
                    byte[] inputBytes = Encoding.UTF8.GetBytes(stringToHash);
                    byte[] hashBytes = sha512hash.ComputeHash(inputBytes);
                    // Removing the dashes from BitConverter's upper-case pairs leaves 128 hex
                    // characters for the 64-byte digest.
                    hash = BitConverter.ToString(hashBytes).Replace("-", string.Empty);
                }
                myReq.Headers.Add("Customer-Key", customerID);
                myReq.Headers.Add("Timestamp", timestamp.ToString());
                myReq.Headers.Add("Authorization", hash);
                using (var requestStream = myReq.GetRequestStream())
                {
                    using (var sw = new StreamWriter(requestStream, new UTF8Encoding(false)))
                    {
                        sw.Write(DATA);
                    }
                }
                HttpWebResponse httpResponse = null;
                try{
                    // On HTTP errors GetResponse throws; the response body is handed on to the
                    // outer catch.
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
                            // Parsing and serializing again returns compact JSON, and a body that
                            // is not JSON throws into the outer catch.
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
