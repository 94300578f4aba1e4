<%-- Stand-in for RD Web Access's en-US/default.aspx, the portal home page. It only says who is
     signed in and how the second factor stands; anyone else is sent to login.aspx. --%>
<%@ Page Language="C#" AutoEventWireup="true" %>
<script runat="server">
    protected string state;

    private void Page_Load(object sender, EventArgs e)
    {
        if (string.IsNullOrEmpty((string)Session["DomainUserName"]))
        {
            Response.Redirect("login.aspx");
        }
        if ((string)Session["SMSTOKEN"] == "SMS_AUTH")
            state = "The second factor was passed.";
        // 2faoptionform sets Session["SmsToken"] to "false" for a user whose second factor is disabled.
        else if ((string)Session["SmsToken"] == "false")
            state = "The second factor is not required.";
        else
            Response.Redirect("login.aspx");
    }
</script>
<!DOCTYPE html>
<html>
<head><meta charset="utf-8" /><title>Work Resources</title></head>
<body>
  <h2>Work Resources</h2>
  <p>Signed in as <%= HttpUtility.HtmlEncode((string)Session["DomainUserName"]) %>.</p>
  <p><%= state %></p>
  <p><a href="logoff.aspx">Sign out</a></p>
</body>
</html>
