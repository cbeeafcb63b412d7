<%@ Application Inherits="Flower.MvcApplication" Language="C#" %>
