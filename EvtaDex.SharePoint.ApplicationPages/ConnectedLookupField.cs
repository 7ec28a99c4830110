using System;
using System.Threading;
using System.Xml;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using EvtaDex.SharePoint.ApplicationPages.Common;
using Microsoft.SharePoint.WebControls;


namespace EvtaDex.SharePoint.ApplicationPages
{
	/// <summary>
	/// SPField class 
	/// </summary>
	public class ConnectedLookupField : SPFieldLookup
  {
    private SPFieldCollection _fields;
    private string _fieldName;
    private string _displayName;
    private string _typeName;
    private string _parentField;
    private string _schemaXml;
    private bool _canBeParent;
    private string _siteUrl;

    /// <summary>
    /// Constructor to use when a new field added 
    /// </summary>
		public ConnectedLookupField (SPFieldCollection fields, string fieldName)
			: base(fields, fieldName)
		{
			// Store local data
      _fields = fields;
      _fieldName = fieldName;
		}

    /// <summary>
    /// Constructor to use when an existing field is added 
    /// </summary>
		public ConnectedLookupField (SPFieldCollection fields, string typeName, string displayName)
			: base(fields, typeName, displayName)
		{
			// Store local data
			_fields = fields;
			_typeName = typeName;
			_displayName = displayName;
		}

    /// <summary>
    /// Gets XML value of the current field
    /// </summary>
		internal XmlNode Node
		{
			get
			{
				XmlDocument doc = new XmlDocument();

        // The cached schema is also updated by SetFieldAttributeValue, so reads see values set
        // before the column exists. Once it has an ID, its stored schema is read anew, so base
        // properties set since are not overwritten with an older copy.
        if (_schemaXml == null || this.GetProperty("ID") != null) _schemaXml = this.SchemaXml;

				try
				{
          //SchemaXmlWithResourceTokens can have characters that cause error while parsing
          doc.LoadXml(_schemaXml);
				}
				catch (Exception)
				{
          // A second parse failure is raised to the caller.
          doc.LoadXml(SPStringUtility.RemoveControlChars(_schemaXml));
				}

				// Get custom element to store lookup information
				// A fresh document is built on each call. Edits to the returned node reach the
				// column only through SetFieldAttributeValue.
				return doc.DocumentElement;
			}
		}
    
    /// <summary>
    /// Gets or sets custom ParentField for this field
    /// </summary>
    public string ParentField
    {
      // Act with the control ConnectedLookupFieldEditor.ascx.cs
      // which itself implements the IFieldEditor interface
      // ConnectedLookupFieldEditor.OnSaveChange method call this Property setter

      get
      {
        _parentField = GetFieldAttributeValue("ParentField");
        return _parentField;
      }
      set
      {
        _parentField = value;
        // Store the new value
        SetFieldAttributeValue("ParentField", _parentField);
      }
    }

    /// <summary>
    /// Gets or sets flag to indicate if lookup field value should be broadcasted to child lookup fields
    /// </summary>
    public bool CanBeParent
    {
      get
      {
        // A missing attribute is read as false. Text other than "True" or "False" throws
        // FormatException.
        _canBeParent = Convert.ToBoolean(GetFieldAttributeValue("CanBeParent"));
        return _canBeParent;
      }
      set
      {
        _canBeParent = value;
        // Store the new value
        SetFieldAttributeValue("CanBeParent", _canBeParent.ToString());
      }
    }

    /// <summary>
    /// Gets or sets lookup field web
    /// </summary>
    public string SiteUrl
    {
      get
      {
        _siteUrl = GetFieldAttributeValue("SiteUrl");
        return _siteUrl;
      }
      set
      {
        _siteUrl = value;
        // Store the new value
        SetFieldAttributeValue("SiteUrl", _siteUrl);
      }
    }

    /// <summary>
    /// Stores the custom properties kept on the thread into the newly added field
    /// </summary>
    public override void OnAdded(SPAddFieldOptions op)
    {
      // The column has an ID only after base.OnAdded, so the values kept on the thread can now be
      // written into its schema.
      base.OnAdded(op);

      SetFieldAttributeValue("ParentField", GetPropertyFromThread("ParentField"));
      SetFieldAttributeValue("CanBeParent", GetPropertyFromThread("CanBeParent"));
      SetFieldAttributeValue("SiteUrl", GetPropertyFromThread("SiteUrl"));

      // Frees the slots so the next column created on this thread does not pick up these values.
      CleanThreadLocalStorage();
    }

    /// <summary>
    /// Gets field control that will render this field
    /// Override explicit implementation
    /// </summary>
    public override BaseFieldControl FieldRenderingControl
    {
      get
      {
        BaseFieldControl fieldControl = new ConnectedLookupFieldControl();
        fieldControl.FieldName = this.InternalName;
        return fieldControl;
      }
    }

    /// <summary>
    /// Sets a specified attribute's value
    /// </summary>
    internal void SetFieldAttributeValue(string attrName, string attrValue)
    {
      // The cache is updated first; the attribute is set on one parse of the schema, in its own
      // document.
      XmlNode node = this.Node;
      _schemaXml = Utility.SetNamedStringItem(node.OwnerDocument, node, attrName, attrValue);
      // A column without an ID cannot store its schema yet, so the value waits on the thread until
      // OnAdded. A failure to store the schema reaches the caller.
      // If field doesn't have an ID, store it on thread
      // Else store it on field
      if (this.GetProperty("ID") == null)
        SetPropertyOnThread(attrName, attrValue);
      else
        this.SchemaXml = _schemaXml;
    }

    /// <summary>
    /// Retrieves a named value from schema xml attribute
    /// </summary>
    internal string GetFieldAttributeValue(string attrName)
    {
      return Utility.GetNamedStringItem(this.Node, attrName);
    }

    #region Thread stuff
    private string GetPropertyFromThread(string propName)
    {
      // Named slots are keyed only by attribute name and shared by every field on this thread. An
      // unset slot returns null.
      LocalDataStoreSlot slotData = Thread.GetNamedDataSlot(propName);
      return (string)Thread.GetData(slotData);
    }

    private void SetPropertyOnThread(string propName, string value)
    {
      LocalDataStoreSlot slotData = Thread.GetNamedDataSlot(propName);
      Thread.SetData(slotData, value);
    }

    private void CleanThreadLocalStorage()
    {
      Thread.FreeNamedDataSlot("ParentField");
      Thread.FreeNamedDataSlot("CanBeParent");
      Thread.FreeNamedDataSlot("SiteUrl");
    }
    #endregion
  }
}
