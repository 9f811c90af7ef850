<%@ Application Inherits="Microsoft.WindowsAzurePack.Samples.PortalApplication" Language="C#" %>
