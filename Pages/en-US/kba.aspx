<%@ Page Language="C#" AutoEventWireup="true" Inherits="TwoFactorDll.KBA" %>
<!DOCTYPE html>
<html>
<head>
  <meta charset="utf-8" />
  <title><%= L_CompanyName_Text %> - Security questions</title>
  <style>.error { color: #b00020; }</style>
</head>
<body>
  <form id="FrmLogin" runat="server">
    <h2>SECURITY QUESTIONS</h2>
    <% if (Session["Message"] != null) { %>
    <p class="error"><%= HttpUtility.HtmlEncode(Session["Message"]) %></p>
    <% Session["Message"] = null; } %>
    <p><asp:Label ID="lblQuestion1" runat="server" /><br />
      <asp:TextBox ID="txtAnswer1" runat="server" autocomplete="off" /></p>
    <p><asp:Label ID="lblQuestion2" runat="server" /><br />
      <asp:TextBox ID="txtAnswer2" runat="server" autocomplete="off" /></p>
    <p>
      <asp:Button ID="btnBack" runat="server" Text="Back" OnClick="btnBack_Click" />
      <asp:Button ID="btnCancel" runat="server" Text="Cancel" OnClick="btnCancel_Click" />
      <asp:Button ID="btnConfirm" runat="server" Text="Submit" OnClick="btnConfirm_Click" />
    </p>
  </form>
</body>
</html>
