<%@ Page Language="C#" MasterPageFile="~/PhotoPublisherMaster.master" Inherits="ExternalDriveHandler.Default" %>
<asp:Content ContentPlaceHolderID="mainContent" runat="server">
    <asp:HiddenField ID="swfLang" runat="server" />
</asp:Content>
