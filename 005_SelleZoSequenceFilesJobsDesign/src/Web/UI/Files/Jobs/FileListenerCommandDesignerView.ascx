<%@ Control Language="C#" Inherits="SelleZo.Sequence.Files.Jobs.Design.Web.UI.FileListenerCommandDesignerView" %>
<asp:Panel ID="ConnectionPanel" runat="server">
    Connection
    <asp:TextBox ID="ConnectionNameTextBox" runat="server" />
    <asp:Button ID="ConnectionNameButton" runat="server" Text="..." CausesValidation="false" UseSubmitBehavior="false" />
</asp:Panel>
<asp:Panel ID="SourcePathPanel" runat="server">
    Source path
    <asp:TextBox ID="SourcePathTextBox" runat="server" />
    <asp:CustomValidator ID="SourcePathValidator" runat="server" ControlToValidate="SourcePathTextBox" ValidateEmptyText="true"
        OnServerValidate="OnSourcePathServerValidate" ErrorMessage="The source path is required." Display="Dynamic" />
</asp:Panel>
Search pattern
<asp:TextBox ID="SearchPatternTextBox" runat="server" />
Duplicate detection
<asp:DropDownList ID="DuplicateDetectionMethodDropDownList" runat="server">
    <asp:ListItem Value="0" Text="None" />
    <asp:ListItem Value="1" Text="FileName" />
    <asp:ListItem Value="2" Text="FileNameAndSize" />
    <asp:ListItem Value="3" Text="Checksum" />
</asp:DropDownList>
Acknowledge
<asp:DropDownList ID="AcknowledgeActionDropDownList" runat="server" />
