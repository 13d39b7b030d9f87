<%@ Page Language="C#" Inherits="ASP.configuration_Dashboard_Default" %>
<!DOCTYPE html>
<html><head><title>Dashboard settings</title></head>
<body>
<h1>Dashboard settings</h1>
<h2>Advanced settings</h2><%= Html(Advancedsettings) %>
<h2>Pages</h2><%= Html(Pages) %>
<p><a href="Dashboardactions.aspx">Add a page</a></p>
<h2>Reports for dashboard pages</h2><%= Html(Reportpages) %>
</body></html>
