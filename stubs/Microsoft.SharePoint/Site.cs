// Stand-in for the SharePoint object model, not SharePoint: the site, its webs, lists and items,
// with the members that the two parts and the example site call. See README.md.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using System.Xml;

namespace Microsoft.SharePoint
{
  public enum SPBaseType { GenericList = 0, DocumentLibrary = 1 }

  public enum SPAddFieldOptions { Default = 0 }

  public class SPException : Exception
  {
    public SPException(string message) : base(message) { }
  }

  public static class SPResource
  {
    /// <summary>
    /// Only two names have text, fixed in English, and values is ignored; any other name comes back
    /// unchanged, where SharePoint gives the localized resource string formatted with the values.
    /// </summary>
    public static string GetString(string name, params object[] values)
    {
      switch (name)
      {
        case "LookupFieldNoneOption": return "(None)";
        case "MissingRequiredField": return "You must specify a value for this required field.";
        default: return name;
      }
    }
  }

  /// <summary>Opens the one site: any absolute http(s) URL, whatever its host and port.</summary>
  public class SPSite
  {
    private readonly Uri _uri;

    public SPSite(string requestUrl)
    {
      // Any http or https host and port opens the single site here; SharePoint throws
      // FileNotFoundException for a URL under no site.
      _uri = new Uri(requestUrl, UriKind.Absolute);
      // Mono reads "/path" as a file URI; a web address is http or https.
      if (_uri.Scheme != Uri.UriSchemeHttp && _uri.Scheme != Uri.UriSchemeHttps)
        throw new UriFormatException("Invalid URI: " + requestUrl);
    }

    public SPWeb RootWeb
    {
      get { return new SPWeb(Content.Webs.Find(w => w.Path.Length == 0), this); }
    }

    /// <summary>The web at the URL's path; Exists is false where there is none.</summary>
    public SPWeb OpenWeb()
    {
      string path = Uri.UnescapeDataString(_uri.AbsolutePath).Trim('/');
      return new SPWeb(Content.Webs.Find(w => string.Equals(w.Path, path, StringComparison.OrdinalIgnoreCase)), this);
    }

    public SPWeb OpenWeb(Guid id)
    {
      WebData web = Content.Webs.Find(w => w.Id == id);
      if (web == null) throw new FileNotFoundException("There is no web with the id " + id + ".");
      return new SPWeb(web, this);
    }
  }

  public class SPWeb
  {
    internal readonly WebData Data;
    private bool _closed;

    internal SPWeb(WebData data, SPSite site)
    {
      Data = data;
      Site = site;
    }

    public SPSite Site { get; private set; }
    public bool Exists { get { return Data != null; } }
    public Guid ID { get { return Data.Id; } }
    public string Title { get { return Data.Title; } }
    public SPListCollection Lists { get { return new SPListCollection(this); } }

    public SPFieldTypeDefinitionCollection FieldTypeDefinitionCollection
    {
      get { return new SPFieldTypeDefinitionCollection(); }
    }

    /// <summary>Closes the web; as on the host, its lists can no longer be read.</summary>
    public void Close()
    {
      _closed = true;
    }

    internal void CheckOpen()
    {
      if (_closed) throw new InvalidOperationException("The web " + Data.Title + " has been closed.");
    }
  }

  public class SPListCollection : IEnumerable
  {
    private readonly SPWeb _web;

    internal SPListCollection(SPWeb web)
    {
      _web = web;
    }

    public SPList this[Guid id]
    {
      get
      {
        ListData list = _web.Data.Lists.Find(l => l.Id == id);
        if (list == null) throw new SPException("List does not exist: " + id.ToString("B") + ".");
        return new SPList(list, _web);
      }
    }

    public IEnumerator GetEnumerator()
    {
      return _web.Data.Lists.Select(l => new SPList(l, _web)).GetEnumerator();
    }
  }

  public class SPList
  {
    internal readonly ListData Data;

    internal SPList(ListData data, SPWeb web)
    {
      Data = data;
      ParentWeb = web;
    }

    public SPWeb ParentWeb { get; private set; }
    public Guid ID { get { return Data.Id; } }
    public string Title { get { ParentWeb.CheckOpen(); return Data.Title; } }
    public bool Hidden { get { return Data.Hidden; } }
    public SPBaseType BaseType { get { return Data.BaseType; } }
    public SPFieldCollection Fields { get { ParentWeb.CheckOpen(); return new SPFieldCollection(this); } }

    public SPListItemCollection Items
    {
      get
      {
        lock (Content.Sync)
          return new SPListItemCollection(Data.Items.Select(v => new SPListItem(this, v)).ToList());
      }
    }

    public SPListItem GetItemById(int id)
    {
      SPListItem item = Items.Cast<SPListItem>().FirstOrDefault(i => i.ID == id);
      if (item == null) throw new ArgumentException("Item does not exist: " + id + ".");
      return item;
    }

    /// <summary>A new item, stored by its first Update.</summary>
    public SPListItem AddItem()
    {
      return new SPListItem(this, new Dictionary<string, object> { { "ID", 0 } });
    }

    /// <summary>
    /// The items that the View XML's Where (Eq on the text, IsNull, nested And) admits, in the order
    /// of its OrderBy. ViewFields and Scope change nothing.
    /// </summary>
    public SPListItemCollection GetItems(SPQuery query)
    {
      var view = new XmlDocument();
      view.LoadXml(query.ViewXml);
      SPFieldCollection fields = Fields;
      IEnumerable<SPListItem> items = Items.Cast<SPListItem>();
      // Only And, Eq and IsNull are handled: Matches throws SPException for any other CAML
      // element, such as Or or Neq, and Eq compares display text as strings rather than by the
      // Value's Type.
      var where = view.SelectSingleNode("/View/Query/Where/*") as XmlElement;
      if (where != null) items = items.Where(i => Matches(fields, i, where)).ToList();
      var order = view.SelectSingleNode("/View/Query/OrderBy/FieldRef") as XmlElement;
      if (order != null)
      {
        string name = order.GetAttribute("Name");
        Func<SPListItem, string> text = i => Text(fields, i, name);
        // Sorting compares display text by culture, so a number column orders "10" before "9",
        // where SharePoint orders it numerically.
        items = string.Equals(order.GetAttribute("Ascending"), "FALSE", StringComparison.OrdinalIgnoreCase)
          ? items.OrderByDescending(text, StringComparer.CurrentCulture)
          : items.OrderBy(text, StringComparer.CurrentCulture);
      }
      return new SPListItemCollection(items.ToList());
    }

    private static bool Matches(SPFieldCollection fields, SPListItem item, XmlElement condition)
    {
      string field = condition["FieldRef"] == null ? null : condition["FieldRef"].GetAttribute("Name");
      switch (condition.Name)
      {
        case "And":
          return condition.ChildNodes.OfType<XmlElement>().All(c => Matches(fields, item, c));
        case "Eq":
          return Text(fields, item, field) == condition["Value"].InnerText;
        case "IsNull":
          return string.IsNullOrEmpty(Text(fields, item, field));
        default:
          throw new SPException("Unsupported query element: " + condition.Name + ".");
      }
    }

    private static string Text(SPFieldCollection fields, SPListItem item, string field)
    {
      return fields.GetFieldByInternalName(field).GetFieldValueAsText(item[field]);
    }
  }

  public class SPQuery
  {
    public string ViewXml { get; set; }
  }

  public class SPListItemCollection : IEnumerable
  {
    private readonly List<SPListItem> _items;

    internal SPListItemCollection(List<SPListItem> items)
    {
      _items = items;
    }

    public int Count { get { return _items.Count; } }
    public SPListItem this[int index] { get { return _items[index]; } }

    public IEnumerator GetEnumerator()
    {
      return _items.GetEnumerator();
    }
  }

  /// <summary>A copy of an item's values; Update stores them, and a new item gets its ID then.</summary>
  public class SPListItem
  {
    private readonly Dictionary<string, object> _values;

    internal SPListItem(SPList list, Dictionary<string, object> values)
    {
      ParentList = list;
      _values = new Dictionary<string, object>(values);
    }

    public SPList ParentList { get; private set; }
    public int ID { get { return (int)_values["ID"]; } }

    /// <summary>
    /// A name the item holds no value for gives null here, even one that is no column of the list;
    /// SharePoint throws ArgumentException for a name that is not a column.
    /// </summary>
    public object this[string fieldName]
    {
      get
      {
        object value;
        return _values.TryGetValue(fieldName, out value) ? value : null;
      }
      set { _values[fieldName] = value; }
    }

    public void Update()
    {
      lock (Content.Sync)
      {
        List<Dictionary<string, object>> items = ParentList.Data.Items;
        if (ID == 0)
        {
          _values["ID"] = ++ParentList.Data.LastId;
          items.Add(new Dictionary<string, object>(_values));
        }
        else
          items[items.FindIndex(v => (int)v["ID"] == ID)] = new Dictionary<string, object>(_values);
      }
    }
  }

  public class SPFieldLookupValue
  {
    public SPFieldLookupValue(int lookupId, string lookupValue)
    {
      LookupId = lookupId;
      LookupValue = lookupValue;
    }

    public int LookupId { get; private set; }
    public string LookupValue { get; private set; }
  }

  /// <summary>The value of a lookup column that takes multiple values.</summary>
  public class SPFieldLookupValueCollection : List<SPFieldLookupValue> { }

  /// <summary>
  /// The request's context: the root web, the list named by the request's List value, and item ID
  /// of it, else a new item not yet saved. One per request.
  /// </summary>
  public class SPContext
  {
    private readonly HttpContext _context;
    private SPWeb _web;
    private SPList _list;
    private SPListItem _item;

    private SPContext(HttpContext context)
    {
      _context = context;
    }

    public static SPContext Current
    {
      get { return HttpContext.Current == null ? null : GetContext(HttpContext.Current); }
    }

    public static SPContext GetContext(HttpContext context)
    {
      var current = context.Items[typeof(SPContext)] as SPContext;
      if (current == null) context.Items[typeof(SPContext)] = current = new SPContext(context);
      return current;
    }

    public SPWeb Web
    {
      // This is always the root web, whatever path the request has; SharePoint gives the web that
      // the request URL is in.
      get { return _web ?? (_web = new SPSite(_context.Request.Url.AbsoluteUri).RootWeb); }
    }

    public SPList List
    {
      get
      {
        if (_list == null)
        {
          string id = _context.Request["List"];
          if (!string.IsNullOrEmpty(id)) _list = Web.Lists[new Guid(id)];
        }
        return _list;
      }
    }

    public SPListItem ListItem
    {
      get
      {
        if (_item == null && List != null)
        {
          string id = _context.Request["ID"];
          _item = string.IsNullOrEmpty(id) ? List.AddItem() : List.GetItemById(int.Parse(id));
        }
        return _item;
      }
    }
  }

  /// <summary>A column type registered by a fldtypes*.xml file.</summary>
  public class SPFieldTypeDefinition
  {
    private readonly Dictionary<string, string> _values;

    internal SPFieldTypeDefinition(Dictionary<string, string> values)
    {
      _values = values;
    }

    private string Value(string name)
    {
      string value;
      return _values.TryGetValue(name, out value) ? value : null;
    }

    public string TypeName { get { return Value("TypeName"); } }
    public string TypeDisplayName { get { return Value("TypeDisplayName"); } }
    public bool UserCreatable { get { return Value("UserCreatable") == "TRUE"; } }
    public string FieldTypeClass { get { return Value("FieldTypeClass"); } }
    public string FieldEditorUserControl { get { return Value("FieldEditorUserControl"); } }
  }

  public class SPFieldTypeDefinitionCollection : IEnumerable
  {
    public SPFieldTypeDefinition this[string typeName]
    {
      get { return Content.FieldTypes.Find(t => t.TypeName == typeName); }
    }

    public IEnumerator GetEnumerator()
    {
      return Content.FieldTypes.GetEnumerator();
    }
  }
}
