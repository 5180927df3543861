<%@ Page Language="C#" AutoEventWireup="true" Inherits="UpSale" %>
<!DOCTYPE html>
<html>
<head><title>Detox Berries</title></head>
<body>
<form id="form1" runat="server">
<asp:HiddenField ID="hSessionID" runat="server" />
<asp:HiddenField ID="hVisitID" runat="server" />
<asp:HiddenField ID="hPageID" runat="server" />
<asp:LinkButton ID="lbtYes40" runat="server" OnClick="lbtYes40_Click">Detox Berries - 64% off</asp:LinkButton>
<asp:LinkButton ID="lbtYesSave" runat="server" OnClick="lbtYesSave_Click">Detox Berries - 3 for 2</asp:LinkButton>
<asp:Button ID="btnNo" runat="server" Text="No, thanks" OnClick="btnNo_Click" />
<asp:Literal ID="ltrPixel" runat="server" />
</form>
</body>
</html>
