<%@ Application Codebehind="Global.asax.cs" Inherits="Brimero.MvcApplication" Language="C#" %>
