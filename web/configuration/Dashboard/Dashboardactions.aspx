<%@ Page Language="C#" Inherits="ASP.configuration_Dashboard_Dashboardactions" %>
<!DOCTYPE html>
<html><head><title>Dashboard pages</title></head>
<body>
<h1>Dashboard pages</h1>
<form runat="server">
Name <asp:TextBox id="pagename" runat="server" /> Image <asp:TextBox id="pageimage" runat="server" />
<input type="submit" value="Add page" />
</form>
<% if (Request.HttpMethod == "POST" && string.IsNullOrWhiteSpace(Request.Form["pagename"])) { %><p>A page needs a name: nothing was added.</p><% } %>
<%= Html(Results) %>
<p><a href="Default.aspx">Dashboard settings</a></p>
</body></html>
