<%@ Page Language="C#" %>
<!DOCTYPE html>
<html><head><title>Access denied</title></head>
<body><h1>Access denied</h1><p>Your account lacks the permission that this page needs.</p></body></html>
