<%@ Page Language="C#" AutoEventWireup="false" Inherits="midPay.main" %>
<html>
	<head><title>midPay</title></head>
	<body>
		<form id="Form1" method="post" runat="server">
			<h3><asp:Label id="versionLabel" runat="server" /></h3>
			<table>
				<tr><td>Database</td><td><asp:Label id="dbLabel" runat="server" /></td><td><asp:Label id="dbMessage" runat="server" /></td></tr>
				<tr><td>Web</td><td><asp:Label id="webLabel" runat="server" /></td><td><asp:Label id="webMessage" runat="server" /></td></tr>
				<tr><td>Mail</td><td><asp:Label id="mailLabel" runat="server" /></td><td><asp:Label id="mailMessage" runat="server" /></td></tr>
			</table>
		</form>
	</body>
</html>
