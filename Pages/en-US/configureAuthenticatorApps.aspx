<%@ Page Language="C#" AutoEventWireup="true" Inherits="TwoFactorDll.ConfigureAuthenticatorAppsForm" %>
<!DOCTYPE html>
<html>
<head>
  <meta charset="utf-8" />
  <title><%= L_CompanyName_Text %> - Set up an authenticator app</title>
  <style>.error { color: #b00020; } .app-icon { width: 32px; height: 32px; }</style>
</head>
<body>
  <form id="FormMFA" runat="server">
    <h2><img class="app-icon" src="<%= appIconUrl %>" alt="" /> <%= HttpUtility.HtmlEncode(appDescription) %></h2>
    <div id="authenticatorAppsErrorMessage" runat="server" class="error"><%= HttpUtility.HtmlEncode(Session["Message"]) %><% Session["Message"] = null; %></div>
    <p>Install <%= HttpUtility.HtmlEncode(appDescription) %> from <a href="<%= androidUrl %>">Google Play</a> or the <a href="<%= iosUrl %>">App Store</a>, then scan this QR code with it:</p>
    <div><asp:Literal ID="QRCodeLiteral" runat="server" /></div>
    <p>Or enter this key: <asp:Label ID="secretCodeLabel" runat="server" /></p>
    <p><label>Code from the app: <asp:TextBox ID="txtPasscode" runat="server" MaxLength="6" autocomplete="off" /></label></p>
    <p>
      <asp:Button ID="btnSave" runat="server" Text="Save" OnClick="btnSave_Click" />
      <asp:Button ID="btnBack" runat="server" Text="Back" OnClick="btnBack_Click" />
      <asp:Button ID="btnCancel" runat="server" Text="Cancel" OnClick="btnCancel_Click" />
    </p>
  </form>
</body>
</html>
