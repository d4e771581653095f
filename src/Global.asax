<%@ Application Codebehind="Global.asax.cs" Inherits="IframeMidetec.MvcApplication" Language="C#" %>
