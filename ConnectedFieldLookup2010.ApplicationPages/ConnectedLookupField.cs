using System;
using Microsoft.SharePoint;
using System.Xml;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Utilities;
using System.Threading;
using EvtaDex.SharePoint.ApplicationPages.Common;

namespace ConnectedFieldLookup2010.ApplicationPages
{
    /// <summary>
    /// Lookup column whose extra settings (ParentField, CanBeParent, SiteUrl) are stored as
    /// attributes on its schema XML.
    /// </summary>
    public class ConnectedLookupField : SPFieldLookup
    {
        //Variables
        private SPFieldCollection _fields;
        private string _fieldName;
        private string _displayName;
        private string _typeName;
        private string _parentField;
        private string _schemaXml;
        private bool _canBeParent;
        private string _siteUrl;

        public ConnectedLookupField(SPFieldCollection fields, 
            string fieldName)
            : base(fields, fieldName)
        {
            _fields = fields;
            _fieldName = fieldName;
        }

        public ConnectedLookupField(SPFieldCollection fields, 
            string typeName, string displayName)
            : base(fields, typeName, displayName)
        {
            _fields = fields;
            _typeName = typeName;
            _displayName = displayName;
        }

        /// <summary>
        /// Each access builds a new XmlDocument from the cached schema. The cache is filled from
        /// SchemaXml once while the column has no ID, so later writes must go through
        /// SetFieldAttributeValue to stay visible; once it has an ID, on every access.
        /// </summary>
        internal XmlNode Node
        {
            get
            {
                XmlDocument doc = new XmlDocument();
                // Without a resolver, no external DTD or entity referenced by the schema is
                // fetched.
                doc.XmlResolver = null;
                if (_schemaXml == null || GetProperty("ID") != null)
                    _schemaXml = SchemaXml;

                try
                {
                    doc.LoadXml(_schemaXml);
                }

                catch (Exception) // probably have an ampersand or something like that in the schema - allow it
                {
                    // The second attempt parses the schema with control characters removed.
                    doc.LoadXml(SPStringUtility.RemoveControlChars(_schemaXml));
                }

                return doc.DocumentElement;
            }
        }

        public string ParentField
        {
            // Every read goes back to the schema attribute; the backing field only mirrors the
            // last value.
            get
            {
                _parentField =
                    GetFieldAttributeValue("ParentField");
                return _parentField;
            }
            set
            {
                _parentField = value;
                SetFieldAttributeValue("ParentField", _parentField);
            }
        }

        public bool CanBeParent
        {
            get
            {
                // A missing attribute reads as false. A value other than "True" or "False" throws
                // FormatException.
                _canBeParent =
                    Convert.ToBoolean(GetFieldAttributeValue("CanBeParent"));
                return _canBeParent;
            }
            set
            {
                _canBeParent = value;
                SetFieldAttributeValue("CanBeParent",
                    _canBeParent.ToString());
            }
        }

        public string SiteUrl
        {
            get 
            {
                _siteUrl =
                    GetFieldAttributeValue("SiteUrl");
                return _siteUrl; 
            }

            set 
            {
                _siteUrl = value;
                SetFieldAttributeValue("SiteUrl", _siteUrl);
            }
        }

        public override void OnAdded(SPAddFieldOptions op)
        {
            // The column has an ID only after base.OnAdded, so the values parked on the thread
            // while it had none can now be written into its schema.
            base.OnAdded(op);

            SetFieldAttributeValue("ParentField", GetPropertyFromThread("ParentField"));
            SetFieldAttributeValue("CanBeParent", GetPropertyFromThread("CanBeParent"));
            SetFieldAttributeValue("SiteUrl", GetPropertyFromThread("SiteUrl"));

            // The next column created on this thread must not pick up these values.
            CleanThreadLocalStorage();
        }

        public override BaseFieldControl FieldRenderingControl
        {
            get
            {
                // A new control is created on every access and bound to this field through its
                // internal name.
                BaseFieldControl fieldControl = new ConnectedLookupFieldControl();
                fieldControl.FieldName = this.InternalName;
                return fieldControl;
            }
        }

        internal void SetFieldAttributeValue(string attrName, string attrValue)
        {
            // Node parses the schema anew on each access, so the attribute is set on one parse, in
            // its own document.
            XmlNode node = Node;
            _schemaXml = Utility.SetNamedStringItem(node.OwnerDocument, node, attrName, attrValue);

            //the schema is only persisted for existing fields; for a new field the value is kept in memory
            // The ID property exists only once the field has been added. Before that, the
            // value is parked in a thread data slot named after the attribute. A failure to store
            // the schema reaches the caller.
            if (GetProperty("ID") != null)
                SchemaXml = _schemaXml;
            else
                SetPropertyOnThread(attrName, attrValue);
        }

        internal string GetFieldAttributeValue(string attrName)
        {
            return Utility.GetNamedStringItem(Node, attrName);
        }

        //These methods are for when we want to set/get newly created property values. Since the field isn't persisted yet, we don't
        //have anywhere to get/set values. Thus this pair of methods fixes this issue.
        private string GetPropertyFromThread(string propName)
        {
            // Named slots are per thread, so a parked value is visible only to code on the same
            // thread.
            var slot = Thread.GetNamedDataSlot(propName);
            return (string)Thread.GetData(slot);
        }

        private void SetPropertyOnThread(string propName, string value)
        {
            var slot = Thread.GetNamedDataSlot(propName);
            Thread.SetData(slot, value);
        }

        /// <summary>
        /// Frees the slots under the three attribute names that SetFieldAttributeValue may park
        /// values in.
        /// </summary>
        private void CleanThreadLocalStorage()
        {
            Thread.FreeNamedDataSlot("ParentField");
            Thread.FreeNamedDataSlot("CanBeParent");
            Thread.FreeNamedDataSlot("SiteUrl");
        }
    }
}
