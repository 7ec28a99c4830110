<%@ Page Language="C#" %>
<%-- The example site (the host's part, not SharePoint): the root web's visible lists with their
     items, the links to the item forms and to the column-settings page. --%>
<script runat="server">
  protected SPWeb Web { get { return SPContext.Current.Web; } }

  protected List<SPField> VisibleFields(SPList list)
  {
    return list.Fields.Cast<SPField>().Where(f => !f.Hidden).ToList();
  }

  protected bool Registered(SPField field)
  {
    return Web.FieldTypeDefinitionCollection[field.TypeAsString] != null;
  }
</script>
<!DOCTYPE html>
<html>
<head><title><%: Web.Title %></title></head>
<body>
  <h1><%: Web.Title %></h1>
  <% foreach (SPList list in Web.Lists) { if (list.Hidden) continue; string listId = Server.UrlEncode(list.ID.ToString("B")); %>
  <h2><%: list.Title %></h2>
  <p>
    <a href="Item.aspx?List=<%= listId %>&amp;Mode=New">New item</a>
    <% foreach (SPFieldTypeDefinition type in Web.FieldTypeDefinitionCollection) { if (!type.UserCreatable) continue; %>
    | <a href="Field.aspx?List=<%= listId %>&amp;Type=<%: Server.UrlEncode(type.TypeName) %>">Add a <%: type.TypeDisplayName %> column</a>
    <% } %>
  </p>
  <table border="1">
    <tr>
      <% foreach (SPField field in VisibleFields(list)) { %>
      <th><%: field.Title %>
        <% if (Registered(field)) { %><a href="Field.aspx?List=<%= listId %>&amp;Field=<%: Server.UrlEncode(field.InternalName) %>">edit column</a><% } %>
      </th>
      <% } %>
      <th></th>
    </tr>
    <% foreach (SPListItem item in list.Items) { %>
    <tr>
      <% foreach (SPField field in VisibleFields(list)) { %><td><%: field.GetFieldValueAsText(item[field.InternalName]) %></td><% } %>
      <td>
        <a href="Item.aspx?List=<%= listId %>&amp;ID=<%= item.ID %>&amp;Mode=Edit">edit</a>
        <a href="Item.aspx?List=<%= listId %>&amp;ID=<%= item.ID %>&amp;Mode=Display">view</a>
      </td>
    </tr>
    <% } %>
  </table>
  <% } %>
</body>
</html>
