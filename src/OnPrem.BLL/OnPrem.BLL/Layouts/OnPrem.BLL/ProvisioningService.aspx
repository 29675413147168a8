<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="ProvisioningService.aspx.cs" Inherits="OnPrem.BLL.Layouts.OnPrem.BLL.ProvisioningService" %>
