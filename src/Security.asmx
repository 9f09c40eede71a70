<%@ WebService Language="C#" CodeBehind="Security.asmx.cs" Class="WPMobileProxy.Security" %>
