<%@ Page Language="C#" AutoEventWireup="true" Inherits="TwoFactorDll.ConfigureKBA" %>
<!DOCTYPE html>
<html>
<head>
  <meta charset="utf-8" />
  <title><%= L_CompanyName_Text %> - Set up security questions</title>
  <style>.error { color: #b00020; }</style>
</head>
<body>
  <form id="FrmLogin" runat="server">
    <h2>SECURITY QUESTIONS</h2>
    <% if (Session["Message"] != null) kbaErrorMessage.Style["display"] = "flex"; %>
    <div id="kbaErrorMessage" runat="server" class="error" style="display:none"><%= HttpUtility.HtmlEncode(Session["Message"]) %><% Session["Message"] = null; %></div>
    <p>
      <asp:DropDownList ID="ddlQuestion1" runat="server">
        <asp:ListItem Value="" Text="-- Select a question --" />
        <asp:ListItem Value="pet" Text="What was the name of your first pet?" />
        <asp:ListItem Value="city" Text="In which city were you born?" />
        <asp:ListItem Value="school" Text="What was the name of your primary school?" />
      </asp:DropDownList><br />
      <asp:TextBox ID="txtAnswer1" runat="server" autocomplete="off" />
    </p>
    <p>
      <asp:DropDownList ID="ddlQuestion2" runat="server">
        <asp:ListItem Value="" Text="-- Select a question --" />
        <asp:ListItem Value="book" Text="What is your favourite book?" />
        <asp:ListItem Value="street" Text="On which street did you grow up?" />
        <asp:ListItem Value="car" Text="What was the make of your first car?" />
      </asp:DropDownList><br />
      <asp:TextBox ID="txtAnswer2" runat="server" autocomplete="off" />
    </p>
    <p>
      <label>Your own question: <asp:TextBox ID="txtCustomQuestion3" runat="server" /></label><br />
      <asp:TextBox ID="txtAnswer3" runat="server" autocomplete="off" />
    </p>
    <p>
      <asp:Button ID="btnSave" runat="server" Text="Save" OnClick="btnSave_Click" />
      <asp:Button ID="btnBack" runat="server" Text="Back" OnClick="btnBack_Click" />
      <asp:Button ID="btnCancel" runat="server" Text="Cancel" OnClick="btnCancel_Click" />
    </p>
  </form>
</body>
</html>
