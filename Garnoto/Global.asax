<%@ Application Inherits="Garnoto.MvcApplication" Language="C#" %>
