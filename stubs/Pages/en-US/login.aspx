<%-- Stand-in for RD Web Access's en-US/login.aspx, the page that signs the user in against
     Active Directory before the second factor. The directory check is not rebuilt: any non-empty
     DOMAIN\user and password are accepted and handed on in the session, as RD Web Access does. --%>
<%@ Page Language="C#" AutoEventWireup="true" %>
<script runat="server">
    protected string message = "";

    private void Page_Load(object sender, EventArgs e)
    {
        if (Request.HttpMethod != "POST") return;
        string user = (Request.Form["DomainUserName"] ?? "").Trim();
        string pass = Request.Form["UserPass"] ?? "";
        if (user == "" || pass == "" || user.IndexOf('\\') < 1)
        {
            message = "Enter your user name as DOMAIN\\user, and your password.";
            return;
        }
        Session["DomainUserName"] = user;
        Session["UserPass"] = pass;
        Response.Redirect("2faoptionform.aspx", false);
    }
</script>
<!DOCTYPE html>
<html>
<head><meta charset="utf-8" /><title>Work Resources - Sign in</title></head>
<body>
  <h2>Work Resources</h2>
  <p style="color:#b00020"><%= HttpUtility.HtmlEncode(message) %></p>
  <form method="post" action="login.aspx">
    <p><label>Domain\user name: <input type="text" name="DomainUserName" /></label></p>
    <p><label>Password: <input type="password" name="UserPass" /></label></p>
    <p><input type="submit" value="Sign in" /></p>
  </form>
</body>
</html>
