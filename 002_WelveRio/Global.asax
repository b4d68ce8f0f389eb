<%@ Application Codebehind="Global.asax.cs" Inherits="WelveRio.WebApiApplication" Language="C#" %>
