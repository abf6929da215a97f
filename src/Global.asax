<%@ Application Codebehind="Global.asax.cs" Inherits="velvoVel.WebApiApplication" Language="C#" %>
