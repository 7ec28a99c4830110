<%@ Page Language="C#" %>
<%-- The example site (the host's part, not SharePoint): the new, edit and view forms of an item
     (List, ID, Mode). Each registered column shows its FieldRenderingControl, other columns a
     text box; Save validates the page, then each control writes into the item and the item is
     updated. --%>
<script runat="server">
  private readonly List<BaseFieldControl> _controls = new List<BaseFieldControl>();
  private readonly Dictionary<string, TextBox> _texts = new Dictionary<string, TextBox>();

  protected override void OnInit(EventArgs e)
  {
    base.OnInit(e);
    var mode = (SPControlMode)Enum.Parse(typeof(SPControlMode), Request.QueryString["Mode"] ?? "New");
    SPListItem item = SPContext.Current.ListItem;
    foreach (SPField field in SPContext.Current.List.Fields)
    {
      if (field.Hidden) continue;
      Fields.Controls.Add(new LiteralControl("<tr><td>" + HttpUtility.HtmlEncode(field.Title) + "</td><td>"));
      BaseFieldControl control = field.FieldRenderingControl;
      if (control != null)
      {
        control.ID = "Field_" + field.InternalName;
        control.ControlMode = mode;
        _controls.Add(control);
        Fields.Controls.Add(control);
      }
      else
      {
        var box = new TextBox { ID = "Text_" + field.InternalName, ReadOnly = mode == SPControlMode.Display };
        box.Text = field.GetFieldValueAsText(item[field.InternalName]);
        _texts.Add(field.InternalName, box);
        Fields.Controls.Add(box);
      }
      Fields.Controls.Add(new LiteralControl("</td></tr>"));
    }
    Save.Visible = mode != SPControlMode.Display;
  }

  protected void Save_Click(object sender, EventArgs e)
  {
    Page.Validate();
    if (!Page.IsValid) return;
    SPListItem item = SPContext.Current.ListItem;
    foreach (BaseFieldControl control in _controls) control.UpdateFieldValueInItem();
    foreach (KeyValuePair<string, TextBox> text in _texts) item[text.Key] = text.Value.Text;
    item.Update();
    Response.Redirect("Default.aspx");
  }
</script>
<!DOCTYPE html>
<html>
<head><title><%: SPContext.Current.List.Title %></title></head>
<body>
  <form id="ItemForm" runat="server">
    <h1><%: SPContext.Current.List.Title %></h1>
    <table><asp:PlaceHolder ID="Fields" runat="server" /></table>
    <p><asp:Button ID="Save" runat="server" Text="Save" OnClick="Save_Click" /> <a href="Default.aspx">Back</a></p>
  </form>
</body>
</html>
