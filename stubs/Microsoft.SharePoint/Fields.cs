// Stand-in for the SharePoint object model, not SharePoint: columns kept as schema XML, each read
// from a collection giving a new instance of the column's class. See README.md.
using System;
using System.Collections;
using System.Globalization;
using System.Linq;
using System.Xml;
using Microsoft.SharePoint.WebControls;

namespace Microsoft.SharePoint
{
  /// <summary>A column; its properties are attributes of its schema XML.</summary>
  public class SPField
  {
    private XmlElement _node;

    /// <summary>The column of that internal name in the collection.</summary>
    public SPField(SPFieldCollection fields, string fieldName)
    {
      Fields = fields;
      _node = Parse(fields.SchemaOf(fieldName));
    }

    /// <summary>A new column, not yet added.</summary>
    public SPField(SPFieldCollection fields, string typeName, string displayName)
    {
      Fields = fields;
      _node = Parse("<Field/>");
      _node.SetAttribute("Type", typeName);
      _node.SetAttribute("DisplayName", displayName);
    }

    internal SPFieldCollection Fields { get; private set; }

    public SPList ParentList { get { return Fields.List; } }
    public string InternalName { get { return GetProperty("Name"); } }
    public string TypeAsString { get { return GetProperty("Type"); } }

    public string Title { get { return GetProperty("DisplayName"); } }

    public bool Required
    {
      get { return GetBool("Required"); }
      set { SetBool("Required", value); }
    }

    public bool Hidden { get { return GetBool("Hidden"); } }

    /// <summary>Set on a column that has an ID, the schema is stored at once.</summary>
    public string SchemaXml
    {
      get { return _node.OuterXml; }
      set
      {
        _node = Parse(value);
        if (GetProperty("ID") != null) Update();
      }
    }

    public string GetProperty(string propertyName)
    {
      return _node.HasAttribute(propertyName) ? _node.GetAttribute(propertyName) : null;
    }

    internal void SetProperty(string propertyName, string value)
    {
      _node.SetAttribute(propertyName, value);
    }

    internal bool GetBool(string propertyName)
    {
      return GetProperty(propertyName) == "TRUE";
    }

    internal void SetBool(string propertyName, bool value)
    {
      _node.SetAttribute(propertyName, value ? "TRUE" : "FALSE");
    }

    public void Update()
    {
      Fields.Store(this);
    }

    public virtual void OnAdded(SPAddFieldOptions op) { }

    public virtual BaseFieldControl FieldRenderingControl { get { return null; } }

    public virtual object GetFieldValue(string value)
    {
      return value;
    }

    public virtual string GetFieldValueAsText(object value)
    {
      return value == null ? string.Empty : Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    internal static XmlElement Parse(string schemaXml)
    {
      var doc = new XmlDocument();
      doc.LoadXml(schemaXml);
      return doc.DocumentElement;
    }
  }

  /// <summary>A lookup column; an item keeps it as the chosen item's id, 0 or empty for none.</summary>
  public class SPFieldLookup : SPField
  {
    public SPFieldLookup(SPFieldCollection fields, string fieldName) : base(fields, fieldName) { }

    public SPFieldLookup(SPFieldCollection fields, string typeName, string displayName)
      : base(fields, typeName, displayName) { }

    public string LookupList
    {
      get { return GetProperty("List"); }
      set { SetProperty("List", value); }
    }

    public Guid LookupWebId
    {
      get { return string.IsNullOrEmpty(GetProperty("WebId")) ? Guid.Empty : new Guid(GetProperty("WebId")); }
      set { SetProperty("WebId", value.ToString("B")); }
    }

    public string LookupField
    {
      get { return GetProperty("ShowField"); }
      set { SetProperty("ShowField", value); }
    }

    public bool AllowMultipleValues
    {
      get { return GetBool("Mult"); }
      set { SetBool("Mult", value); }
    }

    public bool UnlimitedLengthInDocumentLibrary
    {
      get { return GetBool("UnlimitedLengthInDocumentLibrary"); }
      set { SetBool("UnlimitedLengthInDocumentLibrary", value); }
    }

    public bool CountRelated
    {
      get { return GetBool("CountRelated"); }
      set { SetBool("CountRelated", value); }
    }

    /// <summary>The chosen item, in a collection where the column takes multiple values; null for none.</summary>
    public override object GetFieldValue(string value)
    {
      // Only a bare item id is read here. A value in SharePoint's stored form "id;#text" parses to
      // 0 and gives null, whereas SharePoint's lookup column splits that form into id and text.
      int id = LookupId(value);
      if (id <= 0) return null;
      var lookupValue = new SPFieldLookupValue(id, GetFieldValueAsText(id));
      return AllowMultipleValues ? new SPFieldLookupValueCollection { lookupValue } : (object)lookupValue;
    }

    /// <summary>The shown column's text of the chosen item.</summary>
    public override string GetFieldValueAsText(object value)
    {
      int id = LookupId(value);
      if (id <= 0) return string.Empty;
      // The text is found by opening the target web and list and reading the shown column of the
      // chosen item, on every call; SharePoint takes it from the text part of the stored lookup
      // value instead.
      SPWeb web = LookupWebId == Guid.Empty ? ParentList.ParentWeb : ParentList.ParentWeb.Site.OpenWeb(LookupWebId);
      SPList list = web.Lists[new Guid(LookupList)];
      SPListItem item = list.Items.Cast<SPListItem>().FirstOrDefault(i => i.ID == id);
      return item == null ? string.Empty : list.Fields.GetFieldByInternalName(LookupField).GetFieldValueAsText(item[LookupField]);
    }

    private static int LookupId(object value)
    {
      var lookupValue = value as SPFieldLookupValue;
      if (lookupValue != null) return lookupValue.LookupId;
      int id;
      int.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), out id);
      return id;
    }
  }

  public class SPFieldCollection : IEnumerable
  {
    internal SPFieldCollection(SPList list)
    {
      List = list;
    }

    public SPList List { get; private set; }

    internal string SchemaOf(string internalName)
    {
      string schema = Find("Name", internalName);
      if (schema == null) throw new ArgumentException("Column does not exist: " + internalName + ".");
      return schema;
    }

    public SPField GetFieldByInternalName(string internalName)
    {
      return Create(SchemaOf(internalName));
    }

    /// <summary>The column of that internal name, else of that title.</summary>
    public SPField GetField(string name)
    {
      string schema = Find("Name", name) ?? Find("DisplayName", name);
      if (schema == null) throw new ArgumentException("Column does not exist: " + name + ".");
      return Create(schema);
    }

    /// <summary>Gives the column an ID and an internal name, stores it and calls OnAdded on a new instance.</summary>
    public string Add(SPField field)
    {
      string name;
      lock (Content.Sync)
      {
        // The internal name is the title with every character but letters and digits dropped, so
        // "Related item" gives "Relateditem", or "Relateditem1" where that is taken; SharePoint
        // instead encodes such characters, a space as _x0020_.
        string title = new string((field.Title ?? string.Empty).Where(char.IsLetterOrDigit).ToArray());
        name = title.Length == 0 ? "Field" : title;
        for (int n = 1; Find("Name", name) != null; n++) name = title + n;
        field.SetProperty("ID", Guid.NewGuid().ToString("B"));
        field.SetProperty("Name", name);
        List.Data.Fields.Add(field.SchemaXml);
      }
      GetFieldByInternalName(name).OnAdded(SPAddFieldOptions.Default);
      return name;
    }

    internal void Store(SPField field)
    {
      lock (Content.Sync)
      {
        int index = List.Data.Fields.FindIndex(s => SPField.Parse(s).GetAttribute("ID") == field.GetProperty("ID"));
        if (index < 0) throw new SPException("The column has not been added to the list.");
        List.Data.Fields[index] = field.SchemaXml;
      }
    }

    public IEnumerator GetEnumerator()
    {
      return Schemas().Select(Create).GetEnumerator();
    }

    private string[] Schemas()
    {
      lock (Content.Sync) return List.Data.Fields.ToArray();
    }

    /// <summary>The schema whose attribute has that value, null where none.</summary>
    private string Find(string attribute, string value)
    {
      return Schemas().FirstOrDefault(s => SPField.Parse(s).GetAttribute(attribute) == value);
    }

    private SPField Create(string schema)
    {
      XmlElement node = SPField.Parse(schema);
      string name = node.GetAttribute("Name");
      string type = node.GetAttribute("Type");
      SPFieldTypeDefinition definition = Content.FieldTypes.Find(t => t.TypeName == type);
      if (definition != null)
        return (SPField)Activator.CreateInstance(Type.GetType(definition.FieldTypeClass, true), this, name);
      return type == "Lookup" ? new SPFieldLookup(this, name) : new SPField(this, name);
    }
  }
}
