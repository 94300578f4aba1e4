<%@ Page Language="C#" AutoEventWireup="true" Inherits="TwoFactorDll.ConfigurePhoneEmailForm" %>
<!DOCTYPE html>
<html>
<head>
  <meta charset="utf-8" />
  <title><%= L_CompanyName_Text %> - Set up a one-time code</title>
  <style>
    .otp input { width: 2em; text-align: center; }
    .error { color: #b00020; }
  </style>
</head>
<body>
  <form id="FrmLogin" runat="server">
    <h2><asp:Label ID="lblTokenTitle" runat="server" /></h2>
    <% if (Session["Message"] != null) phoneEmailErrorMessage.Style["display"] = "flex"; %>
    <div id="phoneEmailErrorMessage" runat="server" class="error" style="display:none"><%= HttpUtility.HtmlEncode(Session["Message"]) %><% Session["Message"] = null; %></div>
    <p><asp:Label ID="lblSmsToken" runat="server" /></p>
    <div id="emailInputDiv" runat="server">
      <label>Email: <asp:TextBox ID="txtEmail" runat="server" TextMode="Email" /></label>
    </div>
    <div id="phoneInputDiv" runat="server">
      <label>Phone number: <asp:TextBox ID="txtPhoneNumber" runat="server" TextMode="Phone" /></label>
    </div>
    <div id="otpDiv" runat="server" class="otp" style="display:none">
      <asp:TextBox ID="otpDigit1" runat="server" MaxLength="1" autocomplete="off" />
      <asp:TextBox ID="otpDigit2" runat="server" MaxLength="1" autocomplete="off" />
      <asp:TextBox ID="otpDigit3" runat="server" MaxLength="1" autocomplete="off" />
      <asp:TextBox ID="otpDigit4" runat="server" MaxLength="1" autocomplete="off" />
      <asp:TextBox ID="otpDigit5" runat="server" MaxLength="1" autocomplete="off" />
      <asp:TextBox ID="otpDigit6" runat="server" MaxLength="1" autocomplete="off" />
      <asp:Button ID="btnValidateOtp" runat="server" Text="Submit" OnClick="btnValidateOtp_Click" Visible="false" />
    </div>
    <p>
      <asp:Button ID="btnSendOtp" runat="server" Text="Send OTP" OnClick="btnSendOtp_Click" />
      <asp:Button ID="btnBack" runat="server" Text="Back" OnClick="btnBack_Click" />
      <asp:Button ID="btnCancel" runat="server" Text="Cancel" OnClick="btnCancel_Click" />
    </p>
  </form>
</body>
</html>
