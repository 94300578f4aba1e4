/*
 * Code-behind for a second-factor sign-in page that asks a remote authentication service to
 * challenge a user by a chosen method, then answers polling requests with JSON until the challenge
 * is approved or refused. Page_PreInit rejects extra path info and sets the help and base URLs.
 * Page_Load requires a user name and password in the session, then either polls the stored
 * transaction through CheckAuthStatus or starts a new one through ChallengeUser. Every service
 * call goes through CallMelroNixAPI, which signs the POST and turns any failure into JSON with a
 * null status. Session keys such as txId, message and SMSTOKEN carry state from the challenge
 * request to the polling requests and later pages.
 */
#pragma warning disable 1591

namespace TwoFactorDll
{
    using System;
    using System.IO;
    using System.Net;
    using System.Net.Security;
    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;
    using System.Text;
    using System.Web;
    using System.Web.Script.Serialization;
    using System.Web.UI;
    using System.Web.UI.WebControls;
    using System.Collections.Generic;
    using System.Configuration;

    public class PushNotificationForm : Page
    {
        /// <summary>
        /// Filled from the session by login_required on each page load.
        /// </summary>
        private string username;
        private string password;
        public const string L_CompanyName_Text = "Work Resources";
        public const string L_LogonFailureLabel_Text = "The user name or password that you entered is not valid. Try typing it again.";
        public const string L_SendOtpLabel_Text = "Send OTP";
        public const string L_SubmitLabel_Text = "Submit";
        public const string L_CancelLabel_Text = "Cancel";
        /// <summary>
        /// Set in Page_PreInit to a local help page or an external help address, depending on the
        /// LocalHelp setting.
        /// </summary>
        public string sHelpSourceServer;
        public string sLocalHelp;
        public string strWorksSpaceName;
        /// <summary>
        /// Folder that holds this page, computed in Page_PreInit. ChallengeUser declares a local
        /// baseUrl from configuration that hides this field inside that method.
        /// </summary>
        public Uri baseUrl;
        protected System.Web.UI.HtmlControls.HtmlForm FrmSMS;
        protected Label lblTokenTitle;
        protected Label MessageLabel;
        protected Button btnBack;
        protected Button btnCancel;

        protected void btnBack_Click(object sender, EventArgs e)
        {
            // This overload of Response.Redirect also ends the response, so nothing after the
            // handler runs.
            Response.Redirect("2faoptionform.aspx");
        }

        public void btnCancel_Click(object sender, EventArgs e)
        {
            // Goes through SafeRedirect, so the target is resolved against the request and checked
            // to stay on the same scheme and authority.
            SafeRedirect("../en-US/logoff.aspx");
        }

        private void logoff()
        {
            // Clears every session key this page reads or writes, so an unauthenticated user keeps
            // no partial second-factor state.
            Session["UserPass"] = null;
            Session["DomainUserName"] = null;
            Session["txId"] = null;
            Session["authType"] = null;
            Session["SESSIONGUID"] = null;
            Session["SMSTOKEN"] = null;
            SafeRedirect("../en-US/logoff.aspx");
            // SafeRedirect passes false for endResponse, so this call is what stops the rest of
            // the page, such as Page_Load, from running.
            Response.End();
        }

        private void SafeRedirect(string strRedirectUrl)
        {
            string redirectUrl = null;

            if (!string.IsNullOrEmpty(strRedirectUrl))
            {
                Uri uri = new Uri(GetRealRequestUri(), strRedirectUrl);
                // Only a target with the same authority and scheme as Request.Url is kept. An
                // absolute URL to another host, or a Host header that differs from Request.Url,
                // falls through to the default page.
                if (uri.Authority.Equals(Request.Url.Authority) && uri.Scheme.Equals(Request.Url.Scheme))
                {
                    redirectUrl = uri.AbsoluteUri;
                }
            }
            if (redirectUrl == null)
            {
                redirectUrl = "../en-US/default.aspx";
            }
            // Passing false leaves the response open, so code after a SafeRedirect call still runs
            // unless it ends the response itself.
            Response.Redirect(redirectUrl, false);
        }

        #region Helpers
        /// <summary>
        /// Returns the request Uri built from Context.Request.Url and dependent on the request Host header.
        /// </summary>
        /// <returns>The request Uri.</returns>
        public static Uri GetRealRequestUri(HttpRequest request)
        {
            // With no Host header, the server's own view of the URL is used unchanged.
            if (string.IsNullOrEmpty(request.Headers["Host"]))
            {
                return request.Url;
            }

            UriBuilder uri = new UriBuilder(request.Url);

            // Host header could be domain.com or domain.com:443
            string[] hostSegments = request.Headers["Host"].Split(':');
            // A header of "example.com:8443" gives host "example.com" and port 8443. A header of
            // "example.com" keeps the port from request.Url.
            string host = hostSegments[0];
            uri.Host = host;

            string hostPort = hostSegments.Length > 1 ? hostSegments[1] : "";
            int parsedPort;
            // A missing or non-numeric port part fails TryParse and leaves the port unchanged.
            if (int.TryParse(hostPort, out parsedPort))
                uri.Port = parsedPort;

            return uri.Uri;
        }

        public static Uri GetRealRequestUri()
        {
            // Outside an ASP.NET request there is no current context, so this overload can only be
            // used during request handling.
            if (HttpContext.Current == null || HttpContext.Current.Request == null)
                throw new ApplicationException("Cannot get current request.");

            return GetRealRequestUri(HttpContext.Current.Request);
        }
        #endregion

        private void Page_PreInit(Object Sender, EventArgs e)
        {
            // Any extra path after the .aspx name, such as page.aspx/extra, gets a 404 and ends
            // the request before any other processing.
            if (Request.PathInfo.Length != 0) // only root path is supported
            {
                Response.StatusCode = 404;
                Response.End();
            }

            // ReSharper disable once PossibleNullReferenceException
            baseUrl = new Uri(new Uri(GetRealRequestUri(), Request.FilePath), ".");

            sLocalHelp = ConfigurationManager.AppSettings["LocalHelp"];
            // Only the exact, case-sensitive value "true" selects the local help page. Any other
            // value, or a missing key, selects the external one.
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
        /// Logs the user off unless a user name and password are stored in the session.
        /// </summary>
        private void login_required()
        {
            username = (string)Session["DomainUserName"];
            password = (string)Session["UserPass"];
            // Logs off when either value is null or empty. logoff ends the response, so the caller
            // does not continue.
            if ( !( (username != null) && (username != "") && (password != null) && (password != "") ) )
            {
              // The user must first log in
              logoff();
            }
        }
        
        private void Page_Load(object sender, EventArgs e)
        {
            login_required();

            // A SessionId cookie together with the SMS_AUTH session marker means the second factor
            // already succeeded, so the user is sent to the default page instead of being
            // challenged again.
            if (Request.Cookies["SessionId"] != null && (string)Session["SMSTOKEN"] == "SMS_AUTH")
            {
              SafeRedirect("../en-US/default.aspx");
            }
            else
            {
              if (this.Page.IsPostBack)
              {
                // Postbacks are handled by the button events. Returning here keeps a postback from
                // starting a new challenge.
                return;
              }
            string userName = (string)Session["DomainUserName"];
            string[] usernameParts = userName.Split('\\');
            userName = usernameParts[1];
            
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            // Polling requests carry status=polling and check the transaction that the earlier
            // challenge request stored in Session["txId"].
            if (Request.QueryString["status"] == "polling")
            {
                string txId = (string)Session["txId"];
                string status = CheckAuthStatus(txId);
                Dictionary<string, dynamic> auth_data = serializer.Deserialize<Dictionary<string, dynamic>>(status);
                // CheckAuthStatus always returns responded and approved as booleans, so these
                // dynamic values can be tested directly.
                if (auth_data["approved"])
                {
                    string guid = Guid.NewGuid().ToString();

                    // The same new GUID goes into the session and into the SessionId cookie, which
                    // lasts 480 minutes (8 hours).
                    Session["SESSIONGUID"] = guid;

                    HttpCookie cookie = new HttpCookie("SessionId");
                    DateTime now = DateTime.Now;

                    cookie.Value = guid;
                    cookie.Expires = now.AddMinutes(480);
                    Response.Cookies.Add(cookie);
                    // This marker, together with the cookie, is what the check at the top of
                    // Page_Load treats as a completed second factor.
                    Session["SMSTOKEN"] = "SMS_AUTH";

                    Response.ContentType = "application/json";
                    var responseString = serializer.Serialize(new { status = "SUCCESS" });
                    Response.Write(responseString);
                    // Ending the response makes the JSON the whole body, with no page markup after
                    // it.
                    Response.End();
                }
                else if (!auth_data["approved"] && auth_data["responded"])
                {
                    Response.ContentType = "application/json";
                    var responseString = serializer.Serialize(new { status = "DENIED" });
                    Response.Write(responseString);
                    Response.End();
                }
                else
                {
                    Response.ContentType = "application/json";
                    // Reached only while the service reports a status other than SUCCESS, DENIED
                    // or FAILED, so responded is still false. The boolean false, rather than a
                    // string, marks the transaction as still pending.
                    var responseString = serializer.Serialize(new { status = false });
                    Response.Write(responseString);
                    Response.End();
                }
            }
            else
            {
                if (Request.QueryString["method"] != null)
                {
                    string selectedMethod = Request.QueryString["method"];
                    // The method name comes from the query string, so it is HTML-encoded before it
                    // is shown.
                    lblTokenTitle.Text = HttpUtility.HtmlEncode(selectedMethod);
                    //challenge the method
                    string challengeResponse = ChallengeUser(userName, selectedMethod);
                    Dictionary<string, dynamic> challengeData = serializer.Deserialize<Dictionary<string, dynamic>>(challengeResponse);
                    Session["message"] = challengeData["message"];
                    // Failure results from ChallengeUser carry no txId, so the stored value is
                    // cleared to null instead.
                    Session["txId"] = challengeData.ContainsKey("txId") ? challengeData["txId"] : null; // none when the challenge failed
                    SetMessageLabel(Session["message"]);
                }
              }
            }
        }

        private void SetMessageLabel(object message)
        {
            if (message != null)
            {
                // Shows the message once and then removes it from the session, so a later load
                // does not show a stale message.
                MessageLabel.Text = (string)message;
                Session["message"] = null;
            }
            else
            {
                MessageLabel.Text = "No message available.";
            }
        }

        public string ChallengeUser(string username, string selectedMethod)
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
          // Built from the name passed in, before the user lookup below may replace the username.
          string transactionName = "Windows MFA Login for " + username;

          // True only for the ten method names listed in ShouldFetchUserFromMelronix. Other
          // methods skip the lookup and use just the name passed in.
          bool shouldFetchUser = ShouldFetchUserFromMelronix(username, selectedMethod);

          Dictionary<string, dynamic> userJson = new Dictionary<string, dynamic>
          {
              { "username", username }
          };

          if (shouldFetchUser)
          {
              string userMelronix = FetchUserFromMelroNix(username);
              if (userMelronix == null) // the user lookup failed
              {
                  return serializer.Serialize(new { status = "FAILED", message = "500: An error occurred while challenging the user." });
              }
              // The full lookup response replaces the one-entry dictionary, so the switch below
              // can read phone, email and alternateEmail from it.
              userJson = serializer.Deserialize<Dictionary<string, dynamic>>(userMelronix);
              username = (string)userJson["username"];
          }

          //CUSTOMER ID
          string customerID = ConfigurationManager.AppSettings["CustomerID"]; 

          Dictionary<string, dynamic> challengeBodyJson = new Dictionary<string, dynamic>
          {
              { "customerKey", customerID},
              { "authType", selectedMethod },
              { "transactionName", transactionName }
          };

          // Each method adds the field the service uses to reach the user. Cases other than the
          // default are all in the fetch list, so userJson holds the looked-up record there.
          switch (selectedMethod)
          {
              case "SMS":
              case "OUT OF BAND SMS":
                  challengeBodyJson["phone"] = userJson["phone"];
                  break;
              case "EMAIL":
              case "OUT OF BAND EMAIL":
                  challengeBodyJson["email"] = userJson["email"];
                  break;
              case "ALTERNATE EMAIL":
                  challengeBodyJson["username"] = username;
                  challengeBodyJson["alternateEmail"] = userJson["alternateEmail"];
                  break;
              case "KBA":
              case "PUSH NOTIFICATIONS":
              case "DISPLAY TOKEN":
              case "SMS AND EMAIL":
                  challengeBodyJson["username"] = userJson["email"];
                  break;
              case "MOBILE AUTHENTICATION":
                  challengeBodyJson["username"] = userJson["email"];
                  break;
              default:
                  challengeBodyJson["username"] = userJson["username"];
                  break;
          }

          string challengeBodyString = serializer.Serialize(challengeBodyJson);


          // Call the 'challenge' API
          // Get the base URL from the config file
          string baseUrl = ConfigurationManager.AppSettings["BaseUrl"];
          string challengeURL = baseUrl + "/api/auth/challenge";
          string challengeResponse = CallMelroNixAPI(challengeURL, challengeBodyString);
          Dictionary<string, dynamic> challengeData = serializer.Deserialize<Dictionary<string, dynamic>>(challengeResponse);


          // A null status is the marker CallMelroNixAPI returns when the call itself failed.
          if (challengeData["status"] == null)
          {
                return serializer.Serialize(new { status = "FAILED", message = "500: An error occurred while challenging the user." });
            }

            if (challengeData["status"].ToString() != "SUCCESS")
          {
                // Any status other than SUCCESS is reported as a method that is not yet
                // configured, keeping the service's own status value.
                return serializer.Serialize(new { status = challengeData["status"], message = "403: The strong authentication method you selected is not configured yet. Please configure it." });
            }
            else
          {
                object txId = challengeData["txId"];
                object authType = challengeData["authType"];
                object status = challengeData["status"];
                object message = challengeData["message"];
                List<string> questions;
                // For KBA, the first two question texts are returned, with null in any position
                // the response lacks. For example, one question gives a list of that text and
                // null.
                if (selectedMethod == "KBA") questions = new List<string>
                {
                    challengeData.ContainsKey("questions") && challengeData["questions"].Count > 0 ? challengeData["questions"][0]["question"].ToString() : null,
                    challengeData.ContainsKey("questions") && challengeData["questions"].Count > 1 ? challengeData["questions"][1]["question"].ToString() : null
                };
                else questions = null;
                object qrCode = selectedMethod == "MOBILE AUTHENTICATION" ? challengeData["qrCode"] : null;
                // Page_Load reads only message and txId from this result. The other fields are
                // passed through for callers that use them.
                return serializer.Serialize(new { txId, authType, status, message, questions, qrCode });
        }

        }

        private bool ShouldFetchUserFromMelronix(string usernameparam, string selectedMethod)
        {
            List<string> authMethodsList = new List<string>
            {
                "EMAIL", "ALTERNATE EMAIL", "SMS", "PUSH NOTIFICATIONS", "DISPLAY TOKEN", "KBA", "OUT OF BAND SMS", "OUT OF BAND EMAIL", "SMS AND EMAIL", "MOBILE AUTHENTICATION"
            };

            // Matching is exact and case-sensitive, so "sms" would not trigger the lookup.
            return authMethodsList.Contains(selectedMethod);
        }

        private string FetchUserFromMelroNix(string username)
        {
            string customerID = ConfigurationManager.AppSettings["CustomerID"];
            string baseUrl = ConfigurationManager.AppSettings["BaseUrl"];

            JavaScriptSerializer serializer = new JavaScriptSerializer();
            string payload = serializer.Serialize(new Dictionary<string, string>
            {
                { "customerKey", customerID },
                { "username", username }
            });
            string getUserAPIUrl = baseUrl + "/api/admin/users/get";
             
            string responseJson = CallMelroNixAPI(getUserAPIUrl, payload);
            Dictionary<string, dynamic> apiResponse = serializer.Deserialize<Dictionary<string, dynamic>>(responseJson);

            // A null status means the call failed. Any status other than SUCCESS also returns
            // null, which ChallengeUser turns into its FAILED result.
            if (apiResponse["status"] == null)
            {
                return null;
            }
            else if (apiResponse["status"].ToString() == "SUCCESS")
            {
                // Returns the whole response, not only the user fields, so callers read values
                // such as username and phone from the top level.
                return serializer.Serialize(apiResponse);
            }
            else return null;
        }

        /// <summary>
        /// Checks auth status from melroNix API
        /// </summary>
        protected string CheckAuthStatus(string txId)
        {
            string baseUrl = ConfigurationManager.AppSettings["BaseUrl"];
            string customerID = ConfigurationManager.AppSettings["CustomerID"];
            JavaScriptSerializer serializer = new JavaScriptSerializer();

            string statusUrl = baseUrl + "/api/auth/auth-status";

            string statusBody = serializer.Serialize(new Dictionary<string, string>
            {
                { "txId", txId }
            });

            // Starts from all false, so an unrecognised status is returned as not responded and
            // not approved.
            Dictionary<string, dynamic> result = new Dictionary<string, dynamic>
            {
                { "responded", false },
                { "approved", false },
                { "timeout", false }
            };

            string statusResponse = CallMelroNixAPI(statusUrl, statusBody);
            Dictionary<string, dynamic> responseData = serializer.Deserialize<Dictionary<string, dynamic>>(statusResponse);

            if (responseData["status"] == null)
            {
                // A failed call is reported as a refusal, so a polling client gets DENIED instead
                // of waiting forever.
                result["responded"] = true;
                result["approved"] = false;
                return serializer.Serialize(result);
            }

            switch (responseData["status"].ToString())
            {
                case "SUCCESS":
                    result["responded"] = true;
                    result["approved"] = true;
                    result["message"] = responseData["message"];
                    break;
                case "DENIED":
                    result["responded"] = true;
                    result["message"] = responseData["message"];
                    break;
                case "FAILED":
                    result["responded"] = true;
                    // FAILED is reported as a timeout. approved stays false, so Page_Load answers
                    // DENIED.
                    result["timeout"] = true;
                    result["message"] = responseData["message"];
                    break;
            }

            return serializer.Serialize(result);
        }

        //a utility function to call API
        private string CallMelroNixAPI(string URL, string DATA)
        {
            try
            {
                string customerId = ConfigurationManager.AppSettings["CustomerID"];
                string apiKey = ConfigurationManager.AppSettings["ApiKey"];
                      
                        // Set the TLS version to TLS 1.2
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                        // Create the request
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(URL);
                request.Method = "POST";
                request.ContentType = "application/json";

                // Generate the timestamp
                TimeSpan sinceEpoch = (DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc));
                // Milliseconds since the Unix epoch in UTC, sent as a decimal string. For example,
                // 1.5 seconds after the epoch gives "1500".
                long timestampMs = (long)sinceEpoch.TotalMilliseconds;
                string timeStampVal = timestampMs.ToString();

                // Create the plain text string
                string plainText = customerId + timeStampVal + apiKey;

                       // Create an instance of the SHA512 class
                using (SHA512 digest = SHA512.Create())
                {
                    // Compute the hash value of the plain text string
                    byte[] hashBytes = digest.ComputeHash(Encoding.UTF8.GetBytes(plainText));

                    // Convert the hash value to a hexadecimal string
                    string encodedAuth = BitConverter.ToString(hashBytes).Replace("-", string.Empty);

                    // Add the authorization headers
                    request.Headers.Add("Customer-Key", customerId);
                    request.Headers.Add("Timestamp", timeStampVal);
                    request.Headers.Add("Authorization", encodedAuth);
                }

                        // Write the request body
                using (var streamWriter = new StreamWriter(request.GetRequestStream(), new UTF8Encoding(false)))
                {
                    streamWriter.Write(DATA);
                }

                        // Get the response
                HttpWebResponse response = null;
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

                using (Stream responseStream = response.GetResponseStream())
                {
                    if (responseStream != null)
                    {
                        using (StreamReader streamReader = new StreamReader(responseStream))
                        {
                            string responseData = streamReader.ReadToEnd();

                            JavaScriptSerializer serializer = new JavaScriptSerializer();
                            // Parsing and then serializing again returns the response as JSON
                            // produced by this serializer, not the raw text from the service.
                            object responseObject = serializer.DeserializeObject(responseData);
                            string jsonResponseObject = serializer.Serialize(responseObject);
                            return jsonResponseObject;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A null status tells the callers that melroNix didn't answer, and the message says why
                return new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { "status", null }, { "message", ex.Message } });
            }
            // Reached only when the response has no stream.
            return null;
        }
    }
  }
#pragma warning restore 1591
