<%@ Page Language="C#" AutoEventWireup="true" Inherits="TwoFactorDll.MobileAuthentication" %>
<!DOCTYPE html>
<html>
<head>
  <meta charset="utf-8" />
  <title><%= L_CompanyName_Text %> - Scan the QR code</title>
  <style>.error { color: #b00020; }</style>
</head>
<body>
  <form id="FrmLogin" runat="server">
    <h2><asp:Label ID="lblTokenTitle" runat="server" /></h2>
    <% if (Session["Message"] != null) { %>
    <p class="error"><%= HttpUtility.HtmlEncode(Session["Message"]) %></p>
    <% Session["Message"] = null; } %>
    <p><asp:Label ID="ScanQRMessage" runat="server" /></p>
    <div><asp:Literal ID="QRCodeLiteral" runat="server" /></div>
    <p>
      <asp:Button ID="btnBack" runat="server" Text="Back" OnClick="btnBack_Click" />
      <asp:Button ID="btnCancel" runat="server" Text="Cancel" OnClick="btnCancel_Click" />
    </p>
  </form>
  <script>
    // Asks the page itself every few seconds whether the QR code was accepted.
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
