/*
 * Registers a signed-in user's mobile authenticator app: it shows a QR code from a remote
 * authentication service, then completes the setup when the page is polled. A normal GET runs
 * getQrCodeForRegistration, keeps the returned QR image and transaction ID in the session, renders
 * the image, and picks a description and icon from the method query value. A GET with
 * status=polling instead runs callPolling with the stored transaction ID and then ConfigureUser,
 * writes a small JSON object and ends the response without rendering the page. A QR request must
 * therefore come before any poll, since Session["txId"] is written only there. Service calls go
 * through CallMelroNixAPI, which signs each POST and reports any failure as a reply with a null
 * status.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Security.Cryptography;
using System.IO;
using System.Net.Security;
using System.Web.Script.Serialization;
using System.Configuration;
using System.Data;
using System.Security.Policy;
using System.Security.Principal;
using System.Web.Security;
using System.Web.UI.WebControls.WebParts;
using System.Web;
using System.Runtime.CompilerServices;

namespace TwoFactorDll
{
    public class ConfigureMelronixAuthenticator : System.Web.UI.Page
    {
        /// <summary>
        /// Filled from the session by login_required; a null or empty value in either one logs the
        /// user off.
        /// </summary>
        private string username;
        private string password;
        public const string L_CompanyName_Text = "Work Resources";
        public string sHelpSourceServer;
        public string sLocalHelp;
        public string strWorksSpaceName;
        public Uri baseUrl;
        /// <summary>
        /// Text and image path for the chosen method, set by the switch at the end of Page_Load;
        /// they stay null for any method other than the three it handles.
        /// </summary>
        protected string appDescription;
        protected string appIconUrl;
        protected string androidUrl;
        protected string iosUrl;
        /// <summary>
        /// Read from the method query string in Page_Load. getQrCodeForRegistration reads this
        /// field rather than a parameter, so Page_Load must set it before that call.
        /// </summary>
        protected string selectedMethod;
        protected HtmlForm FormMFA;
        /// <summary>
        /// Receives the QR code as an HTML img tag whose source is a base64 PNG data URI.
        /// </summary>
        protected Literal QRCodeLiteral;
        protected Button btnCancel;
        protected Button btnBack;


        /// <summary>
        /// SafeRedirect leaves the response open, so the page life cycle continues after this
        /// handler.
        /// </summary>
        public void btnCancel_Click(object sender, EventArgs e)
        {
            SafeRedirect("../en-US/logoff.aspx");
        }


        /// <summary>
        /// The one-argument Redirect ends the response at once.
        /// </summary>
        protected void btnBack_Click(object sender, EventArgs e)
        {
            Response.Redirect("2faoptionform.aspx");
        }

        /// <summary>
        /// Clears the six session keys for credentials, transaction and verified state before
        /// leaving. SafeRedirect does not end the response, so Response.End is what stops the
        /// calling page here.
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
        private void SafeRedirect(string strRedirectUrl)
        {
            string real_redirect_url = null;

            if (!string.IsNullOrEmpty(strRedirectUrl))
            {
                Uri uri = new Uri(GetRealRequestUri(), strRedirectUrl);
                if (uri.Authority.Equals(Request.Url.Authority) &&
                    uri.Scheme.Equals(Request.Url.Scheme))
                {
                    real_redirect_url = uri.AbsoluteUri;
                }
            }

            // Destination URI failed origin checks, redirect to default location

            if (real_redirect_url == null)
            {
                real_redirect_url = "../en-US/default.aspx";
            }

            // False keeps the response running, so callers must return if nothing more should
            // happen.
            Response.Redirect(real_redirect_url, false);
        }
        /// <summary>
        /// Takes host and port from the Host header and keeps the rest of Request.Url. Host
        /// "site:8443" gives port 8443; Host "site" keeps the original port because TryParse fails
        /// on the empty port part.
        /// </summary>
        public static Uri GetRealRequestUri(HttpRequest request)
        {
            if (string.IsNullOrEmpty(request.Headers["Host"])) return request.Url;
            var builder = new UriBuilder(request.Url);
            var hostPieces = request.Headers["Host"].Split(':');
            var host = hostPieces[0];
            builder.Host = host;
            var portstring = hostPieces.Length > 1 ? hostPieces[1] : "";
            int port;
            if (int.TryParse(portstring, out port)) builder.Port = port;
            return builder.Uri;
        }

        /// <summary>
        /// Throws ApplicationException when called outside an HTTP request.
        /// </summary>
        public static Uri GetRealRequestUri()
        {
            if (HttpContext.Current == null || HttpContext.Current.Request == null)
                throw new ApplicationException("Cannot get current request.");
            return GetRealRequestUri(HttpContext.Current.Request);
        }

        /// <summary>
        /// Runs before Page_Load. The base URL is the page's folder, found by resolving "." against
        /// the page's own URI.
        /// </summary>
        private void Page_PreInit(Object Sender, EventArgs e)
        {
            // Do not support parameters
            if (Request.PathInfo.Length != 0)
            {
                // Any extra path after the page name is answered with a 404, and Response.End
                // stops the request.
                Response.StatusCode = 404;  // 404: Not Found

                Response.End();
            }

            // Determine baseUrl

            this.baseUrl = new Uri(new Uri(GetRealRequestUri(), Request.FilePath), ".");

            // loading help source

            sLocalHelp = ConfigurationManager.AppSettings["LocalHelp"];
            // Only the exact lowercase "true" selects the local help page.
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
        /// If either credential is null or empty, logoff ends the response, so Page_Load goes no
        /// further.
        /// </summary>
        private void login_required() {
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

            // A user who has already completed a second factor goes to the default page instead of
            // registering again.
            if (Request.Cookies["SessionId"] != null && (string)Session["SMSTOKEN"] == "SMS_AUTH")
            {
                SafeRedirect("../en-US/default.aspx");
                return;
            }

            // Postbacks stop here, so polling and the QR request run only on plain GET loads.
            if (this.Page.IsPostBack)
            {
                return;
            }
            String userName = (String)Session["DomainUserName"];
            string[] splitString = userName.Split('\\');
            userName = splitString[1]; // The second element contains the user name

            JavaScriptSerializer serializer = new JavaScriptSerializer();

            // Set before getQrCodeForRegistration runs, because that method reads this field.
            selectedMethod = Request.QueryString["method"];


            // A poll always answers with JSON: {Success:true} once the app is registered and the
            // method stored, {Success:false, Message} when storing the method fails, and
            // {Success:false} while registration is unfinished or the status call fails.
            if (Request.QueryString["status"] == "polling")
            {
                // Uses the transaction ID saved by an earlier QR load; without one the session
                // value is null and is sent as null.
                string pollingResultJson = callPolling(userName, (String)Session["txId"]);
                var pollingResponse = serializer.Deserialize<dynamic>(pollingResultJson);

                if (pollingResponse["Success"])
                {
                    String configureResult = ConfigureUser(userName, selectedMethod, "");
                    var configureResponse = serializer.Deserialize<dynamic>(configureResult);

                    // The verified session starts only after both the app registration and the
                    // method update succeeded, and only the exact text SUCCESS counts.
                    if (configureResponse["Success"].ToString() == "SUCCESS")
                    {
                        //create session
                        string sessionGUID = Guid.NewGuid().ToString();
                        // The same fresh GUID goes into the session and, below, into the SessionId
                        // cookie, which Page_Load checks together with the SMS_AUTH flag.
                        Session["SESSIONGUID"] = sessionGUID;

                        //create cookie 
                        System.Web.HttpCookie cookie = new System.Web.HttpCookie("SessionId");
                        DateTime now = DateTime.Now;
                        cookie.Value = sessionGUID;
                        cookie.Expires = now.AddMinutes(480);  // The cookie will expire in 8 hours
                        Response.Cookies.Add(cookie);

                        //set session variable
                        Session["SMSTOKEN"] = "SMS_AUTH";

                        Response.ContentType = "application/json";
                        string responseJson = serializer.Serialize(new { Success = true });
                        Response.Write(responseJson);

                        // End the response to avoid further rendering/redirection
                        Response.End();
                        return;
                    }

                    // The app is registered but the method was not stored: answer the poll, not with the page
                    Response.ContentType = "application/json";
                    // ConfigureUser's Message explains the failure, such as the 403 text for a
                    // status other than SUCCESS.
                    Response.Write(serializer.Serialize(new { Success = false, Message = configureResponse["Message"] }));
                    Response.End();
                    return;
                }
                else
                {
                    // Serialize the response
                    Response.ContentType = "application/json";
                    string responseJson = serializer.Serialize(new { Success = false });
                    Response.Write(responseJson);

                    // End the response to avoid further rendering/redirection
                    Response.End();
                    return;
                }
            }

            //fetch qr code
            String result = getQrCodeForRegistration(userName);
            // getQrCodeForRegistration returns the service reply itself on success and an object
            // with Success and Message otherwise, so whether qrCode is present tells the two
            // apart.
            var qrResponse = serializer.Deserialize<dynamic>(result);
            if (!qrResponse.ContainsKey("qrCode")) // the registration failed: show why
            {
                // The message is kept in the session, and the method stays without a QR image or
                // description.
                Session["Message"] = qrResponse["Message"];
                return;
            }

            // txId is kept for later polls, and QR for building the image tag just below.
            Session["QR"] = qrResponse["qrCode"];
            Session["txId"] = qrResponse["txId"];

            // The stored QR string is placed as-is into a data URI typed image/png;base64.
            string qrCodeHtml = string.Format(
             "<img class='qr-code' src='data:image/png;base64,{0}' alt='QR Code' />",
                (string)Session["QR"]);

            QRCodeLiteral.Text = qrCodeHtml;

            // Matches exact method names only; any other value leaves appDescription and
            // appIconUrl null.
            switch (selectedMethod)
            {
                case "MOBILE AUTHENTICATION":
                    appDescription = "In this method, you need to scan the barcode from your mobile using the melroNix Authenticator app.";
                    appIconUrl = "images/melronix-authenticator-icon.png";
                    break;
                case "PUSH NOTIFICATIONS":
                    appDescription = "In this method, you receive a push notification on the MFA-Authenticator App by melroNix which you need to ACCEPT | DENY.";
                    appIconUrl = "images/push-icon.png";
                    break;
                case "SOFT TOKEN":
                    appDescription = "In this method, you need to enter the 6-8 numeric key from your melroNix Authenticator App.";
                    appIconUrl = "images/soft-token-icon.png";
                    break;
            }
        }
        /// <summary>
        /// Records selectedMethod as the user's authType through the user-update endpoint, with the
        /// given phone and enforce2faOnNextLogin sent as the string "false". Success in the result
        /// is "FAILED" when no status came back; otherwise it is the service's own status text,
        /// with a 403 message for anything but SUCCESS.
        /// </summary>
        public string ConfigureUser(string username, string selectedMethod, string phone)
        {
            // Create a JavaScriptSerializer for both serialization and deserialization
            JavaScriptSerializer serializer = new JavaScriptSerializer();

            // Retrieve the CustomerID and BaseUrl from web.config
            string baseUrl = ConfigurationManager.AppSettings["BaseUrl"];
            string customerId = ConfigurationManager.AppSettings["CustomerID"];

            string API_URL = baseUrl + "/api/admin/users/update";

            string DATA = serializer.Serialize(new Dictionary<string, object>
            {
                { "customerKey", customerId },
                { "username", username },
                { "authType", selectedMethod },
                { "phone", phone },
                { "enforce2faOnNextLogin", "false" }
            });

            String result = CallMelroNixAPI(API_URL, DATA);

            // If melroNix didn't respond

            var details = serializer.Deserialize<dynamic>(result);
            if (details["status"] == null) // if status is null
            {
                return serializer.Serialize(new
                {
                    Success = "FAILED",
                    Message = $"500: An error occurred while challenging the user."
                });
            }
            else if (details["status"].ToString() != "SUCCESS")
            {
                return serializer.Serialize(new
                {
                    Success = details["status"],
                    Message = $"403: The strong authentication method you selected is not configured yet. Please configure it."
                });
            }
            return serializer.Serialize(new
            {
                Success = details["status"]
            });
        }
        /// <summary>
        /// Looks the user up when the method is in the list, then asks the register-mobile endpoint
        /// to start a registration for the user's email. Only the status IN_PROGRESS counts as
        /// started; then the full reply is returned, and Page_Load reads qrCode and txId from it. A
        /// failed lookup or a missing status gives Success "FAILED" with a 500 message, and any
        /// other status gives that status with a 403 message.
        /// </summary>
        public string getQrCodeForRegistration(string username)
        {
            // Create a JavaScriptSerializer for both serialization and deserialization
            JavaScriptSerializer serializer = new JavaScriptSerializer();

            // Retrieve the CustomerID and BaseUrl from web.config
            string customerId = ConfigurationManager.AppSettings["CustomerID"];
            string baseUrl = ConfigurationManager.AppSettings["BaseUrl"];
            bool shouldFetchUser = ShouldFetchUserFromMelronix(username, selectedMethod);

            var user = new Dictionary<string, object>
             {
                 { "username", username }
             };

            // If the method matches, call FetchUserFromMelroNix
            if (shouldFetchUser)
            {
                String fetchedUser = FetchUserFromMelroNix(username);
                if (fetchedUser == null) // the user lookup failed
                {
                    return serializer.Serialize(new
                    {
                        Success = "FAILED",
                        Message = $"500: An error occurred while challenging the user."
                    });
                }
                // JavaScriptSerializer turns a JSON object into a Dictionary<string, object>, so
                // this dynamic result fits the dictionary variable. From here on, user holds every
                // field the lookup returned.
                user = serializer.Deserialize<dynamic>(fetchedUser); // recreating user
                username = (string)user["username"];
            }

            string API_URL = baseUrl + "/api/auth/register-mobile";

            // This endpoint takes the ID under the key customerId, not customerKey as the user
            // endpoints do, and username carries the email.
            string DATA = serializer.Serialize(new Dictionary<string, object>
            {
                { "customerId", customerId },
                { "username", user.ContainsKey("email") ? user["email"] : null } // no email unless the user was fetched
            });
            String result = CallMelroNixAPI(API_URL, DATA);

            // If melroNix didn't respond

            var details = serializer.Deserialize<dynamic>(result);
            if (details["status"] == null) // if status is null
            {
                return serializer.Serialize(new
                {
                    Success = "FAILED",
                    Message = $"500: An error occurred while challenging the user."
                });
            }
            else if (details["status"].ToString() == null || details["status"].ToString() != "IN_PROGRESS")
            {
                return serializer.Serialize(new
                {
                    Success = details["status"],
                    Message = $"403: The strong authentication method you selected is not configured yet. Please configure it."
                });

            }
            // The reply is re-serialized whole, so all fields the service sent reach Page_Load.
            return serializer.Serialize(details);
        }
        /// <summary>
        /// An exact, case-sensitive match against a fixed list decides whether the user lookup
        /// runs; a null or unlisted method gives false. This list includes KBA and SOFT TOKEN.
        /// </summary>
        private bool ShouldFetchUserFromMelronix(string usernameparam, string selectedMethod)
        {
            List<String> availableValues = new List<string>() { "EMAIL", "ALTERNATE EMAIL", "SMS", "PUSH NOTIFICATIONS", "DISPLAY TOKEN", "KBA", "OUT OF BAND SMS", "OUT OF BAND EMAIL", "SMS AND EMAIL", "MOBILE AUTHENTICATION", "SOFT TOKEN" };  
            return availableValues.Contains(selectedMethod);
        }
        /// <summary>
        /// Posts the customer key and username to the user-lookup endpoint and returns the whole
        /// reply re-serialized when its status is exactly SUCCESS, otherwise null. Callers read
        /// username and email from the top level of the reply.
        /// </summary>
        private string FetchUserFromMelroNix(string username)
        {
            // Retrieve the CustomerID and BaseUrl from web.config
            string customerId = ConfigurationManager.AppSettings["CustomerID"];
            string baseUrl = ConfigurationManager.AppSettings["BaseUrl"];

            JavaScriptSerializer serializer = new JavaScriptSerializer();

            string DATA = serializer.Serialize(new Dictionary<string, object>
            {
                { "customerKey", customerId },
                { "username", username }
            });
            string API_URL = baseUrl + "/api/admin/users/get";
            String getUserResult = CallMelroNixAPI(API_URL, DATA);

            var userDetails = serializer.Deserialize<dynamic>(getUserResult);


            if (userDetails["status"] == null) // if status is null
            {
                return null; // return null
            }


            if (userDetails["status"].ToString() == "SUCCESS")
            {
                // If the status is SUCCESS, return the user details        
                // Return the user details as-is using the serializer
                return serializer.Serialize(userDetails);
            }

            return null;
        }

        /// <summary>
        /// Asks the registration-status endpoint whether the transaction has finished. Success is
        /// true only for status SUCCESS; otherwise it is false with the service's message, and for
        /// a failed call that message is the exception text CallMelroNixAPI recorded. The username
        /// sent is the domain-stripped name from Page_Load, not the email.
        /// </summary>
        protected string callPolling(String username, string txId)
        {
            // Retrieve the CustomerID and BaseUrl from web.config
            string baseUrl = ConfigurationManager.AppSettings["BaseUrl"];
            string customerId = ConfigurationManager.AppSettings["CustomerID"];

            // Create a JavaScriptSerializer for both serialization and deserialization
            JavaScriptSerializer serializer = new JavaScriptSerializer();

            string API_URL = baseUrl + "/api/auth/registration-status";

            // Uses the customerId key, as the register-mobile call does, and sends the txId from
            // the session.
            string DATA = serializer.Serialize(new Dictionary<string, object>
            {
                { "customerId", customerId },
                { "username", username },
                { "txId", txId }
            });
            String pollingResult = CallMelroNixAPI(API_URL, DATA);

            var pollingDetails = serializer.Deserialize<dynamic>(pollingResult);

            // A null status means CallMelroNixAPI could not complete the call or read the reply.
            if (pollingDetails["status"] == null) // if status is null
            {
                return serializer.Serialize(new
                {
                    Success = false,
                    Message = pollingDetails["message"]
                });
            }

            if (pollingDetails["status"].ToString() != "SUCCESS")
            {
                return serializer.Serialize(new
                {
                    Success = false,
                    Message = pollingDetails["message"]
                });
            }


            return serializer.Serialize(new
            {
                Success = true
            });
        }
        /// <summary>
        /// Sends DATA as a UTF-8 JSON POST to URL with three authentication headers and returns the
        /// reply body re-serialized as JSON. Any failure, whether a network error, an HTTP error
        /// status or a body that is not JSON, comes back as {"status":null,"message":...}.
        /// </summary>
        private string CallMelroNixAPI(String URL, String DATA)
        {
            try
            {
               
                string customerId = ConfigurationManager.AppSettings["CustomerID"];
                string apiKey = ConfigurationManager.AppSettings["ApiKey"];

                // ServicePointManager is process-wide, so this makes TLS 1.2 the only enabled
                // protocol for every outgoing connection in the application.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                // Create a new HTTP POST request to melroNix
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(URL);
                request.Method = "POST";
                request.ContentType = "application/json";

                // Generate current timestamp and authentication headers
                TimeSpan sinceEpoch = DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                // Whole milliseconds since the Unix epoch in UTC, with the fraction dropped by the
                // cast.
                long milliseconds = (long)sinceEpoch.TotalMilliseconds;
                // The parts are joined with no separator: customer "C1", timestamp 1234 and key
                // "K9" give "C11234K9".
                String stringToHash = customerId + milliseconds.ToString() + apiKey;

                String hashValue;
                using (SHA512 sha512 = SHA512.Create())
                {
                    byte[] inputBytes = Encoding.UTF8.GetBytes(stringToHash);
                    byte[] hashBytes = sha512.ComputeHash(inputBytes);
                    // Dashes removed from BitConverter's output leave 128 uppercase hex characters
                    // for the 64-byte hash.
                    hashValue = BitConverter.ToString(hashBytes).Replace("-", string.Empty);
                }

                // Add headers for melroNix API calls
                request.Headers.Add("Customer-Key", customerId);
                // The Timestamp header carries the exact number that went into the hash.
                request.Headers.Add("Timestamp", milliseconds.ToString());
                request.Headers.Add("Authorization", hashValue);

                // Write POST data to the request stream
                using (Stream stream = request.GetRequestStream())
                using (StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(false)))
                {
                    // UTF8Encoding(false) writes no byte-order mark ahead of the JSON.
                    writer.Write(DATA);
                }

                // Send the request and handle the response
                HttpWebResponse response = null;
                try
                {
                    // GetResponse throws WebException for HTTP error statuses. Errors with no
                    // response at all skip the filter below and go straight to the outer catch.
                    response = (HttpWebResponse)request.GetResponse();
                }
                catch (WebException webException) when (webException.Response != null)
                {
                    // An error status: hand the service's answer on to the outer catch
                    using (StreamReader errorReader = new StreamReader(webException.Response.GetResponseStream()))
                        throw new WebException(webException.Message + " " + errorReader.ReadToEnd(), webException);
                }

                // Open the response stream and read the response
                using (Stream stream = response.GetResponseStream())
                {
                    // DeserializeObject followed by Serialize confirms the body is JSON and
                    // normalizes it; a body that is not JSON throws and becomes a null-status
                    // reply.
                    if (stream != null)
                    {
                        // Using StreamReader to read the response stream
                        using (StreamReader reader = new StreamReader(stream))
                        {
                            string result = reader.ReadToEnd();
                            JavaScriptSerializer serializer = new JavaScriptSerializer();
                            var resultMap = serializer.DeserializeObject(result);
                            String output = serializer.Serialize(resultMap);
                            return output;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Handle any exceptions, such as network errors or issues with melroNix API:
                // a null status tells the callers that melroNix didn't answer, and the message says why
                return new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { "status", null }, { "message", ex.Message } });
            }

            // If the code reaches here, return default error response
            return null;
        }
    }
}
