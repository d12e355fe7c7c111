<%@ Application Inherits="synchronizer.MvcApplication" Language="C#" %>
