<%@ Page Language="C#" Inherits="reporttest" %>
<!DOCTYPE html>
<html><head><title><%: ViewModel.Title %></title></head>
<body>
<h1><%: ViewModel.Title %></h1>
<% if (ViewModel.Results == null) { %><p><%: ViewModel.Message %></p><% } else { %><%= LS.NoViewStatePage.Html(ViewModel.Results) %><% } %>
</body></html>
