using System;
using System.Web;
using System.Web.UI.WebControls;
using System.Xml;
using Microsoft.SharePoint;

namespace EvtaDex.SharePoint.ApplicationPages.Common
{
  /// <summary>
  /// Helpers shared by the column, its control and its editor, in both parts
  /// </summary>
  public static class Utility
  {
    /// <summary>
    /// Reads a list or web id, braced or bare; malformed text throws FormatException
    /// </summary>
    public static Guid ParseGuid(string value)
    {
      return new Guid(value);
    }

    /// <summary>
    /// Gets the context's web for an empty URL, else the web at that URL, or null where there is
    /// none. A malformed URL throws.
    /// </summary>
    public static SPWeb GetWeb(HttpContext context, string siteUrl)
    {
      if (string.IsNullOrEmpty(siteUrl))
        return SPContext.GetContext(context).Web;

      SPWeb web = new SPSite(siteUrl).OpenWeb();
      return web.Exists ? web : null;
    }

    /// <summary>
    /// Gets an attribute's value, null where it is absent
    /// </summary>
    public static string GetNamedStringItem(XmlNode node, string name)
    {
      XmlAttribute attribute = node.Attributes[name];
      return attribute == null ? null : attribute.Value;
    }

    /// <summary>
    /// Sets an attribute on the node, empty for a null value, and returns the node's XML. The
    /// document is the node's own.
    /// </summary>
    public static string SetNamedStringItem(XmlDocument doc, XmlNode node, string name, string value)
    {
      ((XmlElement)node).SetAttribute(name, value ?? string.Empty);
      return node.OuterXml;
    }

    /// <summary>
    /// Fills the drop-down with the list's visible columns (value: internal name, text: title) and
    /// selects selectedField where it is there. The owner list, where the column is added, does not
    /// change the columns offered; a column named by excludedField is left out, none where it is null.
    /// </summary>
    public static void PopulateShowFieldDropDown(DropDownList dropDown, SPList list, Guid ownerListId, string selectedField, string excludedField)
    {
      dropDown.Items.Clear();
      foreach (SPField field in list.Fields)
      {
        if (field.Hidden || field.InternalName == excludedField)
          continue;
        dropDown.Items.Add(new ListItem(field.Title, field.InternalName));
      }

      ListItem selected = dropDown.Items.FindByValue(selectedField ?? string.Empty);
      if (selected != null)
      {
        dropDown.ClearSelection();
        selected.Selected = true;
      }
    }
  }
}
