<%@ Page Language="C#" AutoEventWireup="true" Inherits="TwoFactorDll.ConfigureMelronixAuthenticator" %>
<!DOCTYPE html>
<html>
<head>
  <meta charset="utf-8" />
  <title><%= L_CompanyName_Text %> - Set up the melroNix Authenticator</title>
  <style>.error { color: #b00020; } .app-icon { width: 32px; height: 32px; }</style>
</head>
<body>
  <form id="FormMFA" runat="server">
    <h2><img class="app-icon" src="<%= appIconUrl %>" alt="" /> melroNix Authenticator</h2>
    <% if (Session["Message"] != null) { %>
    <p class="error"><%= HttpUtility.HtmlEncode(Session["Message"]) %></p>
    <% Session["Message"] = null; } %>
    <p><%= HttpUtility.HtmlEncode(appDescription) %></p>
    <p>Scan this QR code with the melroNix Authenticator app:</p>
    <div><asp:Literal ID="QRCodeLiteral" runat="server" /></div>
    <p id="pollStatus">Waiting for the app...</p>
    <p>
      <asp:Button ID="btnBack" runat="server" Text="Back" OnClick="btnBack_Click" />
      <asp:Button ID="btnCancel" runat="server" Text="Cancel" OnClick="btnCancel_Click" />
    </p>
  </form>
  <script>
    // Asks the page itself (keeping ?method=) every few seconds whether the app was registered.
    (function poll() {
      setTimeout(function () {
        fetch(location.pathname + location.search + (location.search ? '&' : '?') + 'status=polling', { credentials: 'same-origin' })
          .then(function (r) { return r.json(); })
          .then(function (d) { if (d.Success === true) location.href = '../en-US/default.aspx'; else poll(); })
          .catch(poll);
      }, 3000);
    })();
  </script>
</body>
</html>
