<%@ Page Language="C#" %>
<%-- The example site (the host's part, not SharePoint): the column-settings page. It loads the
     column type's editor and, on OK, makes a new column (List, Type) or saves an existing one
     (List, Field). --%>
<script runat="server">
  private SPList _list;
  private SPFieldTypeDefinition _type;
  private IFieldEditor _editor;

  protected override void OnInit(EventArgs e)
  {
    base.OnInit(e);
    _list = SPContext.Current.List;
    SPField field = ExistingField();
    _type = SPContext.Current.Web.FieldTypeDefinitionCollection[field == null ? Request.QueryString["Type"] : field.TypeAsString];
    Control editor = LoadControl("~" + _type.FieldEditorUserControl);
    editor.ID = "Editor";
    EditorHolder.Controls.Add(editor);
    _editor = (IFieldEditor)editor;
    NewColumn.Visible = field == null;
  }

  protected void Page_Load(object sender, EventArgs e)
  {
    _editor.InitializeWithField(ExistingField());
  }

  private SPField ExistingField()
  {
    string name = Request.QueryString["Field"];
    return string.IsNullOrEmpty(name) ? null : _list.Fields.GetFieldByInternalName(name);
  }

  protected void Ok_Click(object sender, EventArgs e)
  {
    SPField field = ExistingField();
    if (field == null)
    {
      field = (SPField)Activator.CreateInstance(Type.GetType(_type.FieldTypeClass, true), _list.Fields, _type.TypeName, ColumnName.Text);
      field.Required = ColumnRequired.Checked;
      _editor.OnSaveChange(field, true);
      _list.Fields.Add(field);
    }
    else
    {
      _editor.OnSaveChange(field, false);
      field.Update();
    }
    Response.Redirect("Default.aspx");
  }
</script>
<!DOCTYPE html>
<html>
<head><title>Column settings</title></head>
<body>
  <form id="ColumnForm" runat="server">
    <h1><%: _list.Title %>: <%: _type.TypeDisplayName %> column</h1>
    <asp:PlaceHolder ID="NewColumn" runat="server">
      <p>Column name: <asp:TextBox ID="ColumnName" runat="server" />
        <asp:CheckBox ID="ColumnRequired" runat="server" Text="Require that this column contains information" /></p>
    </asp:PlaceHolder>
    <asp:PlaceHolder ID="EditorHolder" runat="server" />
    <p><asp:Button ID="Ok" runat="server" Text="OK" OnClick="Ok_Click" /> <a href="Default.aspx">Cancel</a></p>
  </form>
</body>
</html>
