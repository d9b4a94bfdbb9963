<%@ Application Codebehind="Global.asax.cs" Inherits="WVDStarter.MvcApplication" Language="C#" %>
