<%@ Application Inherits="LicenseService.Global" Language="C#" %>
