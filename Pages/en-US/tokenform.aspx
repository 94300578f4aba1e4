<%@ Page Language="C#" AutoEventWireup="true" Inherits="TwoFactorDll.TokenForm" %>
<!DOCTYPE html>
<html>
<head>
  <meta charset="utf-8" />
  <title><%= L_CompanyName_Text %> - Enter your code</title>
  <style>
    .otp input { width: 2em; text-align: center; }
    .error { color: #b00020; }
  </style>
</head>
<body>
  <form id="FrmLogin" runat="server">
    <h2><asp:Label ID="lblTokenTitle" runat="server" /></h2>
    <% if (Session["Message"] != null) { %>
    <p class="error"><%= HttpUtility.HtmlEncode(Session["Message"]) %></p>
    <% Session["Message"] = null; } %>
    <p><asp:Label ID="lblSmsToken" runat="server" /></p>
    <div class="otp">
      <asp:TextBox ID="otpDigit1" runat="server" MaxLength="1" autocomplete="off" />
      <asp:TextBox ID="otpDigit2" runat="server" MaxLength="1" autocomplete="off" />
      <asp:TextBox ID="otpDigit3" runat="server" MaxLength="1" autocomplete="off" />
      <asp:TextBox ID="otpDigit4" runat="server" MaxLength="1" autocomplete="off" />
      <asp:TextBox ID="otpDigit5" runat="server" MaxLength="1" autocomplete="off" />
      <asp:TextBox ID="otpDigit6" runat="server" MaxLength="1" autocomplete="off" />
    </div>
    <p>
      <asp:Button ID="btnBack" runat="server" Text="Back" OnClick="btnBack_Click" />
      <asp:Button ID="btnCancel" runat="server" Text="Cancel" OnClick="btnCancel_Click" />
      <asp:Button ID="btnConfirm" runat="server" Text="Submit" OnClick="btnConfirm_Click" />
    </p>
  </form>
</body>
</html>
