<%@ Page Language="C#" AutoEventWireup="true" Inherits="TwoFactorDll.ConfigureOutOfBandSmsEmail" %>
<!DOCTYPE html>
<html>
<head>
  <meta charset="utf-8" />
  <title><%= L_CompanyName_Text %> - Set up a link</title>
  <style>.error { color: #b00020; }</style>
</head>
<body>
  <form id="FrmLogin" runat="server">
    <h2><asp:Label ID="lblTokenTitle" runat="server" /></h2>
    <% if (Session["Message"] != null) outOfBandErrorMessage.Style["display"] = "flex"; %>
    <div id="outOfBandErrorMessage" runat="server" class="error" style="display:none"><%= HttpUtility.HtmlEncode(Session["Message"]) %><% Session["Message"] = null; %></div>
    <p><asp:Label ID="lblSmsToken" runat="server" /></p>
    <div id="emailInputDiv" runat="server">
      <label>Email: <asp:TextBox ID="txtEmail" runat="server" TextMode="Email" /></label>
    </div>
    <div id="phoneInputDiv" runat="server">
      <label>Phone number: <asp:TextBox ID="txtPhoneNumber" runat="server" TextMode="Phone" /></label>
    </div>
    <div id="otpDiv" runat="server" style="display:none">
      <p><asp:Label ID="MessageLabel" runat="server" /></p>
      <p id="pollStatus">Waiting for your answer...</p>
    </div>
    <p>
      <asp:Button ID="btnSendLink" runat="server" Text="Send link" OnClick="btnSendLink_Click" />
      <asp:Button ID="btnBack" runat="server" Text="Back" OnClick="btnBack_Click" />
      <asp:Button ID="btnCancel" runat="server" Text="Cancel" OnClick="btnCancel_Click" />
    </p>
  </form>
  <script>
    // Once the link is sent, asks the page itself every few seconds whether it was answered.
    (function poll() {
      if (document.getElementById('otpDiv').style.display === 'none') return;
      setTimeout(function () {
        fetch(location.pathname + location.search + (location.search ? '&' : '?') + 'status=polling', { credentials: 'same-origin' })
          .then(function (r) { return r.json(); })
          .then(function (d) {
            if (d.status === 'SUCCESS') location.href = '../en-US/default.aspx';
            else if (d.status === 'DENIED') document.getElementById('pollStatus').textContent = 'The request was denied.';
            else poll();
          })
          .catch(poll);
      }, 3000);
    })();
  </script>
</body>
</html>
