<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="LoginSuccess.aspx.cs" Inherits="WPMobileProxy.LoginSuccess" %><%= ResponseJson %>
