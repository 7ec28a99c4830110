/*
 * Renders a SharePoint lookup column as a drop-down of the distinct values of one field in the
 * lookup list, narrowed by the values chosen in parent columns on the same form. Controls bound to
 * the same lookup list share two tables in Page.Items: one maps each field to its parent field,
 * and the other maps each field to the text of its selected item. OnInit registers the field in
 * the first table, and OnLoad stores the current selection in the second. A selection change
 * clears the stored selections of all descendant fields. OnPreRender walks up the parent chain and
 * rebinds the list with a CAML filter built from the parents' stored selections.
 */
namespace ConnectedFieldLookup2010.ApplicationPages
{
    using System;
    using System.Collections;
    using System.Data;
    using System.Globalization;
    using System.Security;

    using Microsoft.SharePoint;
    using Microsoft.SharePoint.WebControls;
    using Common = EvtaDex.SharePoint.ApplicationPages.Common;

    using System.Web.UI;
    using System.Web.UI.WebControls;

    [System.Web.AspNetHostingPermission(System.Security.Permissions.SecurityAction.InheritanceDemand, Level = System.Web.AspNetHostingPermissionLevel.Minimal)] 
    [System.Web.AspNetHostingPermission(System.Security.Permissions.SecurityAction.LinkDemand, Level = System.Web.AspNetHostingPermissionLevel.Minimal)] 
    [Microsoft.SharePoint.Security.SharePointPermission(System.Security.Permissions.SecurityAction.InheritanceDemand, ObjectModel = true)] 
    [Microsoft.SharePoint.Security.SharePointPermission(System.Security.Permissions.SecurityAction.LinkDemand, ObjectModel = true)] 
    public class ConnectedLookupFieldControl : LookupField
    {
        /// <summary>
        /// Both prefixes are joined with the lookup list id, so controls that look up different
        /// lists keep separate shared tables on the same page.
        /// </summary>
        private const string PREFIX_REGISTR = "ConnectedLookupRegistr";
        private const string PREFIX_SELECT = "ConnectedLookupSelect";
        /// <summary>
        /// This is the message of the SPException thrown when the hierarchy walks pass the call
        /// limit, which a cyclic parent registration would cause.
        /// </summary>
        private const string INFINITE_LOOP = "Suspicion about the infinite loop in BuildHierarchy.";

        private DropDownList _ddlist;

        private ConnectedLookupField _connectedLookupField;

        private string _lookupList;
        private string _lookupField;
        private string _parentField;
        private Guid _lookupWebId;
        private string _siteUrl;

        /// <summary>
        /// Parent fields, nearest first, are filled by BuildHierarchyUp and read by GetWhere to
        /// filter the items.
        /// </summary>
        private ArrayList _parentFields;
        /// <summary>
        /// All descendant fields of this one, direct or not, are filled by BuildHierarchyDown when
        /// the selection changes.
        /// </summary>
        private ArrayList _childFields;

        /// <summary>
        /// Counts the calls of both hierarchy walks together on this control; it is never reset, so
        /// more than 200 calls in all throw.
        /// </summary>
        private byte _counter;

        // Data
        private DataView _dataSource;

        // Concurrency (sync/connect)
        internal string StorageRegistrId
        {
            get { return string.Format("{0}_{1}", PREFIX_REGISTR, _lookupList); }
        }

        internal string StorageSelectId
        {
            get { return string.Format("{0}_{1}", PREFIX_SELECT, _lookupList); }
        }

        internal Hashtable StorageRegistr
        {
            // Page.Items belongs to the page, so every connected control on one form reaches the
            // same table, which maps each registered field to its parent field.
            get
            {
                if (Page.Items[StorageRegistrId] == null)
                {
                    Page.Items.Add(StorageRegistrId, new Hashtable());
                }

                Hashtable ht = (Hashtable)Page.Items[StorageRegistrId];
                return Hashtable.Synchronized(ht);
            }
        }

        internal Hashtable StorageSelect
        {
            // Uses the same shared-table pattern as StorageRegistr; this table maps each
            // parent-capable field to its selected text, or to null when nothing is chosen.
            get
            {
                if (Page.Items[StorageSelectId] == null)
                {
                    Page.Items.Add(StorageSelectId, new Hashtable());
                }

                Hashtable ht = (Hashtable)Page.Items[StorageSelectId];
                return Hashtable.Synchronized(ht);
            }
        }

        // Data
        internal DataView DataSource
        {
            // Runs a fresh query on every read, filtered by the current parent selections through
            // GetView, and builds a table of item ID and display text with adjacent duplicate
            // texts removed.
            get
            {
                // Initialization
                Guid listId = Common.Utility.ParseGuid(_lookupList);
                SPWeb lookupWeb = Common.Utility.GetWeb(Context, _siteUrl);
                SPList lookupList = lookupWeb.Lists[listId];
                SPQuery query = new SPQuery();
                query.ViewXml = GetView();

                // Get data
                SPListItemCollection items = lookupList.GetItems(query);
                
                SPField itemField = lookupList.Fields.GetField(_lookupField);

                DataTable dataTable = new DataTable();
                dataTable.Locale = CultureInfo.InvariantCulture;
                // ValueField holds the list item ID, which UpdateFieldValueInItem later writes as
                // the field value.
                dataTable.Columns.Add(new DataColumn("ValueField", typeof(int)));
                dataTable.Columns.Add(new DataColumn("TextField", typeof(string)));

                DataRow newRow;

                // None
                if (!(_connectedLookupField.Required || _connectedLookupField.AllowMultipleValues))
                {
                    // Only an optional single-value column gets a none row, with ID 0 at index 0;
                    // SyncStorageSelect relies on that index.
                    newRow = dataTable.NewRow();
                    newRow[0] = 0;
                    newRow[1] = SPResource.GetString("LookupFieldNoneOption");
                    dataTable.Rows.Add(newRow);
                }

                string itemText = string.Empty;
                // The first item is added before the loop so the loop can compare against its
                // text; empty texts are skipped, the first one too.
                if (items.Count > 0)
                {
                    itemText = itemField.GetFieldValueAsText(items[0][_lookupField]);
                }
                if (!string.IsNullOrEmpty(itemText))
                {
                    newRow = dataTable.NewRow();
                    newRow[0] = items[0].ID;
                    newRow[1] = itemText;
                    dataTable.Rows.Add(newRow);
                }

                // duplicates out
                for (int i = 0; i < items.Count; i++)
                {
                    // Only adjacent duplicates are removed, and the query orders items by the
                    // lookup field. For texts A, A, B with IDs 5, 6, 7 the rows are (5, A) and (7,
                    // B). The first ID of each text is kept, and item 0 adds nothing here because
                    // its text already equals itemText.
                    string item = itemField.GetFieldValueAsText(items[i][_lookupField]);
                    if (string.IsNullOrEmpty(item)) continue;

                    if (item != itemText)
                    {
                        itemText = item;
                        newRow = dataTable.NewRow();
                        newRow[0] = items[i].ID;
                        newRow[1] = item;
                        dataTable.Rows.Add(newRow);
                    }
                }

                _dataSource = new DataView(dataTable);

                return _dataSource;
            }
        }

        // Constructors
        public ConnectedLookupFieldControl()
        {
        }

        // OnEvent handlers
        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);

            InitConnectedLookupField();

            // Display and invalid modes show no editable list, so they neither join the registry
            // nor take part in filtering.
            if (ControlMode != SPControlMode.Display
                && ControlMode != SPControlMode.Invalid)
            {
                RegisterConnections();
                ActivatePostBack();
            }
        }
                
        // Child controls
        protected override void CreateChildControls()
        {
            Controls.Clear();

            // Any error while querying or binding replaces the drop-down with a label that shows
            // the exception message.
            try
            {
                _ddlist = new DropDownList();
                _ddlist.TabIndex = TabIndex;
                _ddlist.DataValueField = "ValueField";
                _ddlist.DataTextField = "TextField";
                _ddlist.ToolTip = Field.Title;
                // While _parentFields is still null, the query is unfiltered; UpdateBinding
                // rebinds with the filter in OnPreRender.
                _ddlist.DataSource = DataSource;
                _ddlist.DataBind();

                // Only a field that can be parent posts back on change, so that its children can
                // be refiltered on the server.
                if (_connectedLookupField.CanBeParent)
                {
                    _ddlist.AutoPostBack = true;
                    _ddlist.SelectedIndexChanged += new EventHandler(ConnectedLookupField_SelectedIndexChanged);
                }

                Controls.Add(_ddlist);

                // This must follow DataBind, because the stored lookup ID can only be selected
                // once the items exist.
                SetSelectedItem();
            }
            catch (Exception ex)
            {
                Label _label = new Label();
                _label.EnableViewState = false;
                _label.Text = ex.Message;
                _label.CssClass = "ms-error";
                Controls.Add(_label);
            }
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            if (ControlMode != SPControlMode.Display
                && ControlMode != SPControlMode.Invalid)
            {
                // try to fix problem with post back when the child control is empty
                SyncStorageSelect();
            }
        }

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);

            if (ControlMode != SPControlMode.Display
                && ControlMode != SPControlMode.Invalid)
            {
                // Fills _parentFields first, because UpdateBinding reads DataSource and so reaches
                // GetWhere, which filters on those parents.
                BuildHierarchyUp(_lookupField);
                UpdateBinding();
            }
        }

        // Methods
        public override void UpdateFieldValueInItem()
        {
            EnsureChildControls();
            // The value is the selected item's ID as a string, or "0" for the none row.
            Value = _ddlist.SelectedValue;
            ItemFieldValue = Value;
        }

        public override void Validate()
        {
            if (ControlMode == SPControlMode.Display || IsValid == false)
                return;

            base.Validate();

            if (_connectedLookupField.Required)
            {
                // A required column has no none row, so an empty SelectedValue here means the list
                // bound no items.
                if (string.IsNullOrEmpty(_ddlist.SelectedValue))
                {
                    IsValid = false;
                    ErrorMessage = SPResource.GetString("MissingRequiredField");
                }
            }
        }

        // Events
        protected void ConnectedLookupField_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Collects every descendant field, then sets each stored selection to null, which
            // GetWhere turns into an IsNull condition for that field.
            BuildHierarchyDown(_lookupField);

            foreach (string field in _childFields)
            {
                SyncStorageSelect(field, null);
            }
        }

        // Other methods
        private void InitConnectedLookupField()
        {
            _connectedLookupField = (ConnectedLookupField)Field;

            _lookupList = _connectedLookupField.LookupList;
            _lookupField = _connectedLookupField.LookupField;
            _parentField = _connectedLookupField.ParentField;
            _lookupWebId = _connectedLookupField.LookupWebId;
            _siteUrl = _connectedLookupField.SiteUrl;
        }

        private void RegisterConnections()
        {
            lock (StorageRegistr.SyncRoot)
            {
                // Hashtable.Add throws ArgumentException for an existing key, so a second control
                // with the same lookup field and list on one page fails here.
                StorageRegistr.Add(_lookupField, _parentField);
            }
        }

        private void SyncStorageSelect()
        {
            string key = _lookupField;
            string val = null;

            if (_ddlist != null)
            {
                // Index 0 is treated as "nothing chosen", where the none row sits; a required
                // column has none, so its first item is a choice too. The stored value is the
                // display text, because child queries compare parent columns as Text.
                val = _ddlist.SelectedIndex > 0 ? _ddlist.SelectedItem.Text : null;
                if (val == null && _connectedLookupField.Required && _ddlist.Items.Count > 0)
                    val = _ddlist.SelectedItem.Text;
            }

            // Only fields that can be parent store a selection, since only they are read back as
            // filters.
            if (_connectedLookupField.CanBeParent)
            {
                SyncStorageSelect(key, val);
            }
        }

        private void SyncStorageSelect(string key, string val)
        {
            // Locking on the shared table's root keeps the check and the write together.
            lock (StorageSelect.SyncRoot)
            {
                // Nothing is stored while this control has no drop-down yet.
                if (_ddlist != null)
                {
                    // The passed value is stored, null for nothing chosen and for cleared
                    // children.
                    if (val != null)
                    {
                        if (StorageSelect.ContainsKey(key))
                            StorageSelect[key] = val;
                        else
                            StorageSelect.Add(key, val);
                    }
                    else
                    {
                        if (StorageSelect.ContainsKey(key))
                            StorageSelect[key] = null;
                        else
                            StorageSelect.Add(key, null);
                    }
                }
            }
        }

        private void BuildHierarchyUp(string childField)
        {
            // The counter stops cycles in the registry, such as A with parent B and B with parent
            // A.
            _counter++;

            if (_counter > 200)
                throw new SPException(INFINITE_LOOP);

            // The walk reads a fixed copy of the shared registry.
            Hashtable ht = (Hashtable)StorageRegistr.Clone();

            if (string.IsNullOrEmpty(childField)) return;
            if (ht.Contains(childField) == false) return;

            if (_parentFields == null) _parentFields = new ArrayList();

            // For a registry of C to B, B to A and A to empty, a walk from C adds B, then A, and
            // stops at A's empty parent.
            string parentField = ht[childField] as string;
            if (string.IsNullOrEmpty(parentField)) return;

            _parentFields.Add(parentField);

            BuildHierarchyUp(parentField);
        }

        private void BuildHierarchyDown(string parentField)
        {
            _counter++;

            if (_counter > 200)
                throw new SPException(INFINITE_LOOP);

            Hashtable ht = (Hashtable)StorageRegistr.Clone();

            if (string.IsNullOrEmpty(parentField)) return;

            if (_childFields == null) _childFields = new ArrayList();

            // parentField = field or _lookupField
            foreach (object key in ht.Keys)
            {
                string childField = key.ToString();
                // Keys whose parent is the given field are its direct children. Each child is
                // recursed into once, because the Contains check stops repeat visits.
                if (ht[key].ToString() == parentField)
                {
                    if (_childFields.Contains(childField) == false)
                    {
                        _childFields.Add(childField);
                        BuildHierarchyDown(childField);
                    }
                }
            }
        }

        private void ActivatePostBack()
        {
            // In OnInit the drop-down exists only if child controls were already created;
            // otherwise CreateChildControls wires the same handler.
            if (_ddlist != null)
            {
                if (_connectedLookupField.CanBeParent)
                {
                    _ddlist.AutoPostBack = true;
                    _ddlist.SelectedIndexChanged += new EventHandler(ConnectedLookupField_SelectedIndexChanged);
                }
            }
        }

        private void UpdateBinding()
        {
            string val;
            // Keeps the selection before rebinding, because DataBind replaces the items.
            if (_ddlist != null)
            {
                // store selected value
                val = _ddlist.SelectedValue;

                // update data
                _ddlist.DataSource = DataSource;
                _ddlist.DataTextField = "TextField";
                try
                {
                    _ddlist.DataBind();
                }
                catch (ArgumentException)
                {
                    // A selection set before this binding may be missing from the filtered items,
                    // or differ from the index that the posted form chose; the items are bound.
                }

                // change state
                _ddlist.Enabled = _ddlist.Items.Count > 0;

                // The list is disabled when the filter leaves no items. If the old value is gone,
                // the stored selection is refreshed from the rebound list so that children filter
                // on what is shown; otherwise the old choice is restored.
                if (_ddlist.Items.FindByValue(val) == null)
                {
                    SyncStorageSelect();
                }
                else
                    _ddlist.SelectedValue = val;
            }
        }

        private void SetSelectedItem()
        {
            if (ItemFieldValue != null)
            {
                // A column that takes multiple values holds a collection; its first value is selected.
                SPFieldLookupValue lookupValue = ItemFieldValue as SPFieldLookupValue ?? ((SPFieldLookupValueCollection)ItemFieldValue)[0];
                int lookupId = lookupValue.LookupId;

                // The ID is selected only if the current items still offer it; otherwise the list
                // keeps its default selection.
                if (_ddlist.Items.FindByValue(lookupId.ToString()) != null) _ddlist.SelectedValue = lookupId.ToString();
            }
        }

        private string GetUnifiedName(string name)
        {
            // Prefixes a name with the lookup list id, like the storage keys but without a prefix
            // word.
            return string.Format("{0}_{1}", _lookupList, name);
        }

        private void ShowParents()
        {
            // Writes the generated CAML view into the page inside an XMP element, which shows it
            // as literal text.
            Controls.Add(new LiteralControl("<XMP>" + GetView() + "</XMP>"));
        }

        private string GetViewFields()
        {
            // Only the lookup field is fetched, and DataSource reads nothing else.
            return string.Format("<ViewFields><FieldRef Name=\"{0}\"/></ViewFields>",
                    _lookupField);
        }

        private string GetWhere()
        {
            ArrayList alWhere = new ArrayList();
            string Where = string.Empty;

            if (_parentFields == null) return Where;

            string where;
            for (int i = 0; i < _parentFields.Count; i++)
            {
                // Each parent yields one condition: equality on its stored selection text, or
                // IsNull when it has none.
                string parentField = _parentFields[i].ToString();

                string val = StorageSelect[parentField] as string;

                string fieldRefStr = string.Format("<FieldRef Name=\"{0}\"/>", parentField);
                if (!string.IsNullOrEmpty(val))
                {
                    // The text is compared as Text and XML-escaped, so characters such as < or &
                    // stay valid in the CAML.
                    string valStr = string.Format("<Value Type=\"Text\">{0}</Value>", SecurityElement.Escape(val));
                    where = "<Eq>" + fieldRefStr + valStr + "</Eq>";
                }
                else
                {
                    where = "<IsNull>" + fieldRefStr + "</IsNull>";
                }

                alWhere.Add(where);
            }

            string WhereTemp = string.Empty;
            for (int i = 0; i < alWhere.Count; i++)
            {
                // CAML And takes two operands, so from the third condition on, the previous pair
                // is wrapped first. For c0, c1 and c2 this gives <And>c0 c1</And> c2, and the
                // outer And below completes the tree.
                if (i > 1)
                {
                    WhereTemp = "<And>" + WhereTemp + "</And>";
                }

                WhereTemp += alWhere[i];
            }

            // A single condition needs no And, and no parents give an empty string, so the query
            // is not filtered.
            if (alWhere.Count > 1)
            {
                Where = "<Where><And>" + WhereTemp + "</And></Where>";
                return Where;
            }
            if (alWhere.Count > 0)
                Where = "<Where>" + WhereTemp + "</Where>";

            return Where;
        }

        private string GetOrderBy()
        {
            // Ascending order on the lookup field puts equal texts next to each other, which
            // DataSource needs to drop duplicates.
            return string.Format("<OrderBy><FieldRef Ascending = \"TRUE\" Name = \"{0}\" /></OrderBy>",
                _lookupField);
        }

        private string GetQuery()
        {
            string Query = "<Query>";
            Query += (GetOrderBy() + GetWhere());
            Query += "</Query>";
            return Query;
        }

        private string GetView()
        {
            // RecursiveAll includes items inside folders as well as the folders themselves.
            string View = "<View Scope=\"RecursiveAll\">";
            View += GetQuery();
            View += GetViewFields();
            View += "</View>";
            return View;
        }
    }
}
