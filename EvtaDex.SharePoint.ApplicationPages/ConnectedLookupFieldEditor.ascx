<%@ Control Language="C#" Inherits="EvtaDex.SharePoint.ApplicationPages.ConnectedLookupFieldEditor" %>
<%-- Column settings of a connected lookup: the controls that ConnectedLookupFieldEditor.ascx.cs declares. --%>
<script type="text/javascript">
  function UpdateDocLibWarning() {
    var box = document.getElementById('<%= cbxAllowMultiValue.ClientID %>');
    var warning = document.getElementById('<%= SpanDocLibWarning.ClientID %>');
    if (box && warning) warning.style.display = box.checked ? '' : 'none';
  }
</script>
<table class="ms-authoringcontrols">
  <tr>
    <td>Web URL (empty for this web):</td>
    <td>
      <asp:TextBox ID="TextLookupSharePointSite" runat="server" Columns="40" />
      <asp:Button ID="ButtonLookupSharePointSite" runat="server" Text="Get lists" OnClick="ButtonLookupSharePointSite_Clicked" />
      <asp:Label ID="LabelLookupSharePointSite" runat="server" CssClass="ms-error" Visible="false" EnableViewState="false" />
    </td>
  </tr>
  <tr>
    <td>Get information from:</td>
    <td>
      <asp:DropDownList ID="DdlLookupFieldTargetList" runat="server" Visible="false" AutoPostBack="true" OnSelectedIndexChanged="DdlLookupFieldTargetList_Changed" />
      <asp:Label ID="LabelLookupFieldTargetListTitle" runat="server" Visible="false" />
    </td>
  </tr>
  <tr>
    <td>In this column:</td>
    <td>
      <asp:DropDownList ID="DdlLookupFieldTargetField" runat="server" AutoPostBack="true" OnSelectedIndexChanged="DdlLookupFieldTargetField_Changed" />
      <asp:Label ID="LabelLookupFieldTargetField" runat="server" Visible="false" />
    </td>
  </tr>
  <tr>
    <td><asp:Label ID="LabelLookupFieldParentFieldTitle" runat="server" Text="Parent column:" /></td>
    <td>
      <asp:DropDownList ID="DdlLookupFieldParentField" runat="server" OnSelectedIndexChanged="DdlLookupFieldParentField_Changed" />
      <asp:Label ID="LabelLookupFieldParentField" runat="server" Visible="false" />
    </td>
  </tr>
  <tr>
    <td></td>
    <td><asp:CheckBox ID="cbxBroadcastSelection" runat="server" Text="Broadcast selection to child columns" /></td>
  </tr>
  <tr>
    <td></td>
    <td>
      <asp:CheckBox ID="cbxAllowMultiValue" runat="server" Text="Allow multiple values" />
      <span id="SpanDocLibWarning" runat="server">Columns with multiple values cannot be edited from a client program.</span>
    </td>
  </tr>
  <tr>
    <td></td>
    <td>
      <asp:CheckBox ID="cbxUnlimitedLengthInDocLib" runat="server" Text="Allow unlimited length in document libraries" />
      <span id="SpanLengthWarning" runat="server">Columns of unlimited length cannot be edited from a client program.</span>
    </td>
  </tr>
</table>
