<%@ Application Inherits="midPay.Global" %>
