<%@ Application Inherits="ASP.global_asax" ClassName="ConsoleApplication" Language="C#" %>
