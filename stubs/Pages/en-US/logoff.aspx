<%-- Stand-in for RD Web Access's en-US/logoff.aspx: ends the session and the SessionId cookie. --%>
<%@ Page Language="C#" AutoEventWireup="true" %>
<script runat="server">
    private void Page_Load(object sender, EventArgs e)
    {
        Session.Abandon();
        HttpCookie cookie = new HttpCookie("SessionId", "");
        cookie.Expires = DateTime.Now.AddDays(-1);
        Response.Cookies.Add(cookie);
    }
</script>
<!DOCTYPE html>
<html>
<head><meta charset="utf-8" /><title>Work Resources - Signed out</title></head>
<body>
  <h2>Work Resources</h2>
  <p>You are signed out.</p>
  <p><a href="login.aspx">Sign in again</a></p>
</body>
</html>
