<%@ Page Language="C#" Inherits="Example.DesignerPage" %>
<html>
<body>
    <form id="DesignerForm" runat="server">
        <asp:ScriptManager ID="Scripts" runat="server" />
        <asp:PlaceHolder ID="ViewHolder" runat="server" />
        <asp:Button ID="SaveButton" runat="server" Text="Save" />
        <pre class="result"><asp:Literal ID="Result" runat="server" /></pre>
    </form>
</body>
</html>
