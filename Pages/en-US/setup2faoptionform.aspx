<%@ Page Language="C#" AutoEventWireup="true" Inherits="TwoFactorDll.SetupTwoFactorAuthForm" %>
<!DOCTYPE html>
<html>
<head>
  <meta charset="utf-8" />
  <title><%= L_CompanyName_Text %> - Set up a verification method</title>
  <style>
    .method-option { display: flex; align-items: center; gap: 1em; border: 1px solid #ccc; margin: .5em 0; padding: .5em; color: inherit; text-decoration: none; }
    .method-icon, .arrow-icon { width: 32px; height: 32px; }
    .error { color: #b00020; }
  </style>
</head>
<body>
  <form id="form1" runat="server">
    <h2>Set up a verification method</h2>
    <% if (Session["Message"] != null) { %>
    <p class="error"><%= HttpUtility.HtmlEncode(Session["Message"]) %></p>
    <% Session["Message"] = null; } %>
    <div class="options">
      <asp:Literal ID="LiteralOptions" runat="server" />
    </div>
    <asp:HiddenField ID="hfSelectedOption" runat="server" />
    <asp:Button ID="btnSubmit" runat="server" Text="Continue" OnClick="btnSubmit_Click" style="display:none" />
  </form>
  <script>
    function selectMethod(name) {
      document.getElementById('<%= hfSelectedOption.ClientID %>').value = name;
      document.getElementById('<%= btnSubmit.ClientID %>').click();
    }
  </script>
</body>
</html>
