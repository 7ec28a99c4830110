// Stand-in for the SharePoint host, not SharePoint: the one site's content, read once per process
// from App_Data/content.xml and the registered column types from xml/fldtypes*.xml, both under
// the application's base directory, then kept in memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace Microsoft.SharePoint
{
  internal sealed class WebData
  {
    internal Guid Id;
    internal string Path;
    internal string Title;
    internal readonly List<ListData> Lists = new List<ListData>();
  }

  internal sealed class ListData
  {
    internal Guid Id;
    internal string Title;
    internal bool Hidden;
    internal SPBaseType BaseType;
    internal WebData Web;
    // Each column as its schema XML; each item as its values by internal name, "ID" included.
    internal readonly List<string> Fields = new List<string>();
    internal readonly List<Dictionary<string, object>> Items = new List<Dictionary<string, object>>();
    internal int LastId;
  }

  internal static class Content
  {
    internal static readonly object Sync = new object();
    private static List<WebData> _webs;
    private static List<SPFieldTypeDefinition> _types;

    internal static List<WebData> Webs
    {
      get
      {
        lock (Sync)
        {
          // Content is read once and then held only in this process, so columns and items stored
          // through Update are gone when the process ends, unlike SharePoint, which keeps them in
          // its content database.
          if (_webs == null) _webs = Load();
          return _webs;
        }
      }
    }

    internal static List<SPFieldTypeDefinition> FieldTypes
    {
      get
      {
        lock (Sync)
        {
          if (_types == null) _types = LoadFieldTypes();
          return _types;
        }
      }
    }

    private static List<WebData> Load()
    {
      var doc = new XmlDocument();
      doc.Load(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App_Data", "content.xml"));
      var webs = new List<WebData>();
      foreach (XmlElement w in doc.SelectNodes("/Site/Web"))
      {
        var web = new WebData { Id = new Guid(w.GetAttribute("ID")), Path = w.GetAttribute("Url").Trim('/'), Title = w.GetAttribute("Title") };
        foreach (XmlElement l in w.SelectNodes("List"))
        {
          var list = new ListData
          {
            Id = new Guid(l.GetAttribute("ID")),
            Title = l.GetAttribute("Title"),
            Hidden = l.GetAttribute("Hidden") == "TRUE",
            BaseType = l.HasAttribute("BaseType") ? (SPBaseType)Enum.Parse(typeof(SPBaseType), l.GetAttribute("BaseType")) : SPBaseType.GenericList,
            Web = web
          };
          foreach (XmlElement f in l.SelectNodes("Field"))
          {
            if (!f.HasAttribute("ID")) f.SetAttribute("ID", Guid.NewGuid().ToString("B"));
            list.Fields.Add(f.OuterXml);
          }
          foreach (XmlElement i in l.SelectNodes("Item"))
          {
            var values = new Dictionary<string, object>();
            foreach (XmlAttribute a in i.Attributes) values[a.Name] = a.Value;
            values["ID"] = ++list.LastId;
            list.Items.Add(values);
          }
          web.Lists.Add(list);
        }
        webs.Add(web);
      }
      return webs;
    }

    private static List<SPFieldTypeDefinition> LoadFieldTypes()
    {
      var types = new List<SPFieldTypeDefinition>();
      string dir = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "xml");
      if (!Directory.Exists(dir)) return types;
      foreach (string file in Directory.GetFiles(dir, "fldtypes*.xml"))
      {
        var doc = new XmlDocument();
        doc.Load(file);
        foreach (XmlElement t in doc.SelectNodes("/FieldTypes/FieldType"))
        {
          var values = new Dictionary<string, string>();
          foreach (XmlElement f in t.SelectNodes("Field")) values[f.GetAttribute("Name")] = f.InnerText.Trim();
          types.Add(new SPFieldTypeDefinition(values));
        }
      }
      return types;
    }
  }
}
