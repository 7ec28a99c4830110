/*
 * Renders a lookup column as a drop-down whose choices can be narrowed by what other such columns
 * on the same page have selected. Controls that look up the same list share two tables in
 * Page.Items for the request. One is a registry mapping each control's shown column to its parent
 * column, filled in OnInit. The other holds the selected texts that parent-capable controls
 * publish in OnLoad. In OnPreRender each control follows the registry upward and rebinds with a
 * CAML query requiring each ancestor column to equal that ancestor's published text, while a
 * changed parent posts back and clears its descendants' published selections first.
 */
using System;
using System.Collections;
using System.Data;
using System.Globalization;
using System.Security;
using System.Security.Permissions;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using EvtaDex.SharePoint.ApplicationPages.Common;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Security;
using Microsoft.SharePoint.WebControls;

namespace EvtaDex.SharePoint.ApplicationPages
{
    /// <summary>
    ///     Контрол для поля ConnectedLookupField
    /// </summary>
    [SharePointPermission(SecurityAction.LinkDemand, ObjectModel = true),
    AspNetHostingPermission(SecurityAction.LinkDemand, Level = AspNetHostingPermissionLevel.Minimal),
    SharePointPermission(SecurityAction.InheritanceDemand, ObjectModel = true),
    AspNetHostingPermission(SecurityAction.InheritanceDemand, Level = AspNetHostingPermissionLevel.Minimal)]
    public class ConnectedLookupFieldControl : LookupField
    {
        #region private members for display

        /// <summary>
        /// Joined with the lookup list id to name the per-page registry, so only controls looking
        /// up the same list see each other.
        /// </summary>
        private const string PREFIX_REGISTR = "ConnectedLookupRegistr";
        private const string PREFIX_SELECT = "ConnectedLookupSelect";
        /// <summary>
        /// Message of the exception thrown once the two hierarchy walks together pass 200 calls on
        /// one control.
        /// </summary>
        private const string INFINITE_LOOP = "Suspicion about the infinite loop in BuildHierarchy.";
        /// <summary>
        /// ID of the drop-down, used both when it is created and when InitLookupControl finds it
        /// again.
        /// </summary>
        private const string LOOKUP_ID = "Lookup";
        private DropDownList _ddlist;
        private ConnectedLookupField _connectedLookupField;
        private string _lookupList;
        private string _lookupField;
        private string _parentField;
        private Guid _lookupWebId;
        private string _siteUrl;
        /// <summary>
        /// Ancestor column names from BuildHierarchyUp, nearest parent first; while this is null,
        /// GetWhere adds no filter.
        /// </summary>
        private ArrayList _parentFields;
        /// <summary>
        /// Every descendant column found by BuildHierarchyDown, each held once.
        /// </summary>
        private ArrayList _childFields;
        /// <summary>
        /// Counts calls of both walks on this instance and is never reset, so the 200-call limit
        /// covers them together and ends a cycle such as A with parent B and B with parent A.
        /// </summary>
        private byte _counter;
        private DataView _dataSource;

        #endregion

        #region properties

        /// <summary>
        ///     Наименование региста
        /// </summary>
        internal string StorageRegistrId
        {
            // A list id L gives "ConnectedLookupRegistr_L".
            get { return string.Format("{0}_{1}", PREFIX_REGISTR, _lookupList); }
        }

        /// <summary>
        ///     Наименование хранилища
        /// </summary>
        internal string StorageSelectId
        {
            get { return string.Format("{0}_{1}", PREFIX_SELECT, _lookupList); }
        }

        /// <summary>
        ///     Используется для предотвращения вторичной загрузки полей 
        /// </summary>
        internal Hashtable StorageRegistr
        {
            get
            {                
                // Page.Items lasts one request, so the first control that asks creates the table
                // and the others with the same list share it.
                if (Page.Items[StorageRegistrId] == null)
                {
                    Page.Items.Add(StorageRegistrId, new Hashtable());
                }

                var result = (Hashtable)Page.Items[StorageRegistrId];
                // Each access wraps the same stored table; compound steps elsewhere also lock its
                // SyncRoot.
                return Hashtable.Synchronized(result);
            }
        }

        internal Hashtable StorageSelect
        {
            get
            {
                if (Page.Items[StorageSelectId] == null)
                {
                    Page.Items.Add(StorageSelectId, new Hashtable());
                }

                var result = (Hashtable)Page.Items[StorageSelectId];
                return Hashtable.Synchronized(result);
            }
        }

        /// <summary>
        /// Each read runs a new query, so the rows follow whatever the ancestors have published at
        /// that moment.
        /// </summary>
        internal DataView DataSource
        {
            get
            {
                // Контроль выставляется для того чтобы была возможность загрузить данные по элементам родительского списка.
                Guid listId = Utility.ParseGuid(_lookupList);
                // An empty SiteUrl uses the request's own web.
                SPWeb spWeb = Utility.GetWeb(Context, _siteUrl);
                                                                
                SPList srcList = spWeb.Lists[listId];
                var query = new SPQuery();
                query.ViewXml = GetView();
                // Items arrive sorted by the shown column, which the duplicate skipping below
                // depends on.
                SPListItemCollection lookupItems = srcList.GetItems(query);
                SPField lookupFieldRaw = srcList.Fields.GetField(_lookupField);
                

                var dt = new DataTable();
                dt.Locale = CultureInfo.InvariantCulture;
                // Value is the lookup item's ID and text is the shown column's value, matching the
                // DataValueField and DataTextField set on the drop-down.
                dt.Columns.Add(new DataColumn("ValueField", typeof(int)));
                dt.Columns.Add(new DataColumn("TextField", typeof(string)));
                
                // Only an optional single-value column gets the (None) row, with value 0; for
                // other columns row 0 is a real item.
                if (!_connectedLookupField.Required && !_connectedLookupField.AllowMultipleValues)
                {                    
                    DataRow dr = dt.NewRow();
                    dr[0] = 0;
                    dr[1] =
                    SPResource.GetString("LookupFieldNoneOption");
                    dt.Rows.Add(dr);
                }

                // Записи с пустой строкой (Null) не нужны.
                string lastLookupValue = string.Empty;
                // The first item's text is added before the loop and becomes the comparison value,
                // so the loop skips that item at i = 0.
                if (lookupItems.Count > 0)
                {
                    lastLookupValue = lookupFieldRaw.GetFieldValueAsText(lookupItems[0][_lookupField]);
                }
                if (!string.IsNullOrEmpty(lastLookupValue))
                {
                    DataRow dr = dt.NewRow();
                    dr[0] = lookupItems[0].ID;
                    dr[1] = lastLookupValue;
                    dt.Rows.Add(dr);
                }

                // Sorting puts equal texts next to each other, so each distinct text is kept once
                // under the ID of its first item: (5,"A"), (9,"A"), (3,"B") give A→5 and B→3.
                // Empty texts are skipped.
                for (int i = 0; i < lookupItems.Count; i++)
                {
                    string lookupFieldValue = lookupFieldRaw.GetFieldValueAsText(lookupItems[i][_lookupField]);
                    if (string.IsNullOrEmpty(lookupFieldValue))
                    {
                        continue;
                    }

                    // Отображение без дубликатов.
                    if (lookupFieldValue == lastLookupValue)
                    {
                        continue;
                    }

                    lastLookupValue = lookupFieldValue;

                    DataRow dr = dt.NewRow();
                    dr[0] = lookupItems[i].ID;
                    dr[1] = lookupFieldValue;
                    dt.Rows.Add(dr);
                }

                _dataSource = new DataView(dt);
                return _dataSource;
            }
        }

        #endregion

        #region events

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            // Settings are read in every mode, since CreateChildControls and Validate use them
            // too.
            InitConnectedLookupField();

            if (ControlMode != SPControlMode.Display && 
                ControlMode != SPControlMode.Invalid)
            {
                InitLookupControl();
                // Registering during Init means every control's entry exists before any control
                // walks the registry in PreRender.
                RegisterConnections();
                ActivatePostBack();
            }            
        }

        protected override void CreateChildControls()
        {
            this.Controls.Clear();
            try
            {
                // Before OnPreRender collects the ancestors, _parentFields is null and the query
                // has no Where clause, so a binding made here lists every distinct value;
                // UpdateBinding narrows it later.
                this._ddlist = new DropDownList();
                this._ddlist.ID = LOOKUP_ID;
                this._ddlist.TabIndex = TabIndex;
                this._ddlist.DataValueField = "ValueField";
                this._ddlist.DataTextField = "TextField";
                this._ddlist.ToolTip = base.Field.Title;
                this._ddlist.DataSource = DataSource;
                this._ddlist.DataBind();
                // Only parent-capable columns post back on change, so their children can be
                // rebuilt on the server.
                if (_connectedLookupField.CanBeParent)
                {
                    this._ddlist.AutoPostBack = true;
                    this._ddlist.SelectedIndexChanged += new EventHandler(ConnectedLookupField_SelectedIndexChanged);
                }

                Controls.Add(this._ddlist);
                SetSelectedItem();
            }
            catch (Exception ex)
            {
                // A failure, such as a malformed list id or a missing list, is shown as an
                // ms-error label in place of the drop-down rather than breaking the form.
                var msg = new Label();
                msg.EnableViewState = false;
                msg.Text = ex.Message;
                msg.CssClass = "ms-error";
                Controls.Add(msg);
            }
        }
        
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            if (ControlMode == SPControlMode.Display ||
                ControlMode == SPControlMode.Invalid)
            {                
                return;
            }

            // ASP.NET finishes Load for the whole page before PreRender, so every parent has
            // published its choice before any child builds its query.
            SyncStorageSelect();
        }

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);

            if (ControlMode == SPControlMode.Display ||
               ControlMode == SPControlMode.Invalid)
            {
                return;
            }

            // The walk starts from this control's shown column, so ancestors are found by the
            // shown column names they registered.
            BuildHierarchyUp(_lookupField);
            UpdateBinding();
        }

        public override void UpdateFieldValueInItem()
        {
            EnsureChildControls();            
            // The selected value is the lookup item's ID as text; the (None) row gives "0".
            Value = _ddlist.SelectedValue;            
            ItemFieldValue = Value;            
        }

        public override void Validate()
        {
            // Базовая логика, которая необходима для полей с важным значением.
            if ((ControlMode == SPControlMode.Display ||
                 IsValid == false))
            {
                // An already invalid control keeps its message, and display mode has nothing to
                // check.
                return;
            }

            base.Validate();

            // Нечего проверять.
            if (_connectedLookupField.Required == false)
            {
                return;
            }


            // A required column has no (None) row, so the value is empty only when the filtered
            // query returned no items.
            if (string.IsNullOrEmpty(_ddlist.SelectedValue))
            {
                IsValid = false;
                ErrorMessage = SPResource.GetString("MissingRequiredField");
            }
        }

        protected void ConnectedLookupField_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Обнуление дочерних полей.
            BuildHierarchyDown(_lookupField);
            // A null entry makes the next query of that field's children require the field's
            // column to be empty, unless the field republishes first in its own UpdateBinding.
            foreach (string field in _childFields)
            {
                SyncStorageSelect(field, null);
            }
        }

        #endregion

        #region private methods for display

        private void InitConnectedLookupField()
        {
            this._connectedLookupField = (ConnectedLookupField)Field;
            this._lookupList = _connectedLookupField.LookupList;
            this._lookupField = _connectedLookupField.LookupField;
            this._parentField = _connectedLookupField.ParentField;
            this._lookupWebId = _connectedLookupField.LookupWebId;
            this._siteUrl = _connectedLookupField.SiteUrl;
        }

        private void InitLookupControl()
        {
            // Reuses a drop-down already created, found by its ID.
            if (_ddlist == null) _ddlist = FindControl(LOOKUP_ID) as DropDownList;
        }

        private void RegisterConnections()
        {
            lock (StorageRegistr.SyncRoot)
            {
                // Keyed by the shown column, so a second control showing the same column of the
                // same list makes Add throw ArgumentException. The value is this column's
                // ParentField, which must equal the parent's shown column for the chain to link.
                StorageRegistr.Add(_lookupField, _parentField);                
            }            
        }

        private void SyncStorageSelect()
        {            
            string key = _lookupField;
            string val = null;
            if (_ddlist != null)
            {
                // Index 0 counts as no choice here, matching the (None) row that optional
                // single-value columns put first.
                val = _ddlist.SelectedIndex > 0 ? _ddlist.SelectedItem.Text : null;
            }

            if (val == null)
            {
                // For required columns row 0 is a real item, so its text is published instead.
                if (_connectedLookupField.Required)
                {
                    if (_ddlist.Items.Count > 0)
                    {
                        val = _ddlist.SelectedItem.Text;
                    }
                }
            }

            // Only parent-capable columns publish, so a parent without CanBeParent leaves no entry
            // and its children filter with IsNull.
            if (_connectedLookupField.CanBeParent)
            {
                SyncStorageSelect(key, val);
            }
        }

        private void SyncStorageSelect(string key, string val)
        {
            // The lock makes the check and the write one step. A null text is stored as an entry,
            // which GetWhere treats like a missing key.
            lock (StorageSelect.SyncRoot)
            {
                if (_ddlist != null)
                {
                    if (val != null)
                    {
                        if (StorageSelect.ContainsKey(key))
                        {
                            StorageSelect[key] = val;
                        }
                        else
                        {
                            StorageSelect.Add(key, val);
                        }
                    }
                    else
                    {
                        if (StorageSelect.ContainsKey(key))
                        {
                            // Выставить устанавливает значение "" значит это выборка всего что возможно.
                            StorageSelect[key] = null;
                        }
                        else
                        {
                            StorageSelect.Add(key, null);
                        }
                    }
                }
            }
        }
        
        private void BuildHierarchyUp(string childField)
        {
            _counter++;
            if (_counter > 200)
                throw new SPException(INFINITE_LOOP);

            // Works on a copy of the registry and stops at a column with no entry or an empty
            // parent; City→Region and Region→Country leave _parentFields as Region, Country.
            Hashtable htableTemp = (Hashtable)StorageRegistr.Clone();
            if (string.IsNullOrEmpty(childField)) return;
            if (htableTemp.Contains(childField) == false) return;
            if (_parentFields == null) _parentFields = new ArrayList();

            string parentName = htableTemp[childField] as string;
            if (string.IsNullOrEmpty(parentName)) return;

            _parentFields.Add(parentName);
            BuildHierarchyUp(parentName);
        }

        private void BuildHierarchyDown(string parentField)
        {
            _counter++;
            if (_counter > 200)
                throw new SPException(INFINITE_LOOP);

            Hashtable htableTemp = (Hashtable)StorageRegistr.Clone();
            if (string.IsNullOrEmpty(parentField)) return;
            if (_childFields == null) _childFields = new ArrayList();

            // Adds each column whose parent is parentField, then its children in turn; the
            // Contains check keeps a column reachable twice from being walked twice.
            foreach (object key in htableTemp.Keys)
            {
                string childField = key.ToString();
                if (htableTemp[key].ToString() == parentField)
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
            if (_ddlist != null)
            {
                if (_connectedLookupField.CanBeParent)
                {
                    _ddlist.AutoPostBack = true;
                    // CreateChildControls may have attached the handler already.
                    _ddlist.SelectedIndexChanged -= new EventHandler(ConnectedLookupField_SelectedIndexChanged);
                    _ddlist.SelectedIndexChanged += new EventHandler(ConnectedLookupField_SelectedIndexChanged);
                }
            }
        }

        private void UpdateBinding()
        {            
            if (_ddlist != null)
            {
                // Если прежде был выделен элемент то после создания нового дата соурса может быть что значение имеющее
                // место быть неактуально для последнего, ну его нафиг такие вещи.                
                string prevValue = _ddlist.SelectedValue;
                // By PreRender _parentFields is set, so this binding applies the ancestors' Where
                // clause; DataValueField keeps the value set in CreateChildControls.
                _ddlist.Items.Clear();
                _ddlist.ClearSelection();
                _ddlist.DataSource = DataSource;
                _ddlist.DataTextField = "TextField";
                try
                {
                    _ddlist.DataBind();
                }
                catch (ArgumentException)
                {
                    // Выбор, сохранённый до новой привязки, может отсутствовать в новом источнике
                    // (ArgumentOutOfRangeException) или расходиться с индексом из отправленной формы (Mono).
                }
                // An empty result disables the drop-down.
                _ddlist.Enabled = _ddlist.Items.Count > 0;                

                // A selection that survived the new filter is restored; otherwise row 0 stays
                // selected. For example, if the parent changed and the old item's ID is gone, an
                // optional child falls back to (None) and publishes null. Either way the choice is
                // republished for children whose PreRender comes later.
                if (_ddlist.Items.FindByValue(prevValue) == null)
                {
                    SyncStorageSelect();
                }
                else
                {
                    _ddlist.SelectedValue = prevValue;
                    SyncStorageSelect();
                }                
            }
        }

        private void SetSelectedItem()
        {                        
            if (this.ItemFieldValue != null)
            {
                // Колонка с несколькими значениями хранит коллекцию, выбирается её первое значение.
                SPFieldLookupValue lookupValue = this.ItemFieldValue as SPFieldLookupValue ?? ((SPFieldLookupValueCollection)this.ItemFieldValue)[0];
                int id = lookupValue.LookupId;

                // Selects only when the ID is among the rows; an item filtered out, or one whose
                // text repeats an earlier item kept under another ID, leaves row 0 selected.
                if (_ddlist.Items.FindByValue(id.ToString()) != null)
                    _ddlist.SelectedValue = id.ToString();                             
            }
        }

        private string GetUnifiedName(string name)
        {
            // List id L and name N give "L_N".
            return string.Format("{0}_{1}", _lookupList, name);
        }

        private void ShowParents()
        {
            // The XMP element makes the browser show the query as text rather than markup.
            Controls.Add(new LiteralControl("<XMP>" + GetView() + "</XMP>"));
        }

        private string GetViewFields()
        {            
            // Only the shown column is requested from the lookup list.
            return string.Format(
                    @"<ViewFields><FieldRef Name=""{0}""/></ViewFields>",
                    _lookupField);
        }
        
        /// <summary>
        /// Nests differently from GetWhere(): every second condition closes an And over what came
        /// before, so e0, e1, e2 give
        /// &lt;Where&gt;&lt;And&gt;&lt;And&gt;e0e1&lt;/And&gt;e2&lt;/And&gt;&lt;/Where&gt;.
        /// </summary>
        private string GetWhere(bool isOld)
        {
            var eqs = new ArrayList();
            string whereStatement = string.Empty;

            if (_parentFields == null)
                return whereStatement;

            for(int i = 0; i < _parentFields.Count; i++)
            { 
                string lookup = _parentFields[i].ToString();
                string selectedText = StorageSelect[lookup] as string;
                string name = string.Format("<FieldRef Name=\"{0}\"/>", lookup);
              
                string value;
                
                if (string.IsNullOrEmpty(selectedText) == false)
                {
                     // The selected text is XML-escaped, so characters such as < or & keep the
                     // query well formed.
                     string valueXml = string.Format("<Value Type=\"Text\">{0}</Value>", SecurityElement.Escape(selectedText));
                     value = "<Eq>" + name + valueXml + "</Eq>";
                }
                else
                {
                     // An ancestor with no published text narrows the rows to items whose column
                     // for it is empty.
                     value = "<IsNull>" + name + "</IsNull>";
                }
                
                eqs.Add(value);
            }
            
            string where = string.Empty;
            for (int i = 0; i < eqs.Count; i++)
            {
                if (i > 0 && i % 2 == 0)
                {
                    where = "<And>" + where + "</And>";
                }           
                where = where + eqs[i];
            }

            if (eqs.Count > 1)
            {
                whereStatement = "<Where><And>" + where + "</And></Where>";
                return whereStatement;
            }
            else if (eqs.Count > 0) whereStatement = "<Where>" + where + "</Where>";

            
            return whereStatement;
        }

        private string GetWhere()
        {
            var eqs = new ArrayList();
            string whereStatement = string.Empty;

            if (_parentFields != null)
            { 
                for(int i = 0; i < _parentFields.Count; i++)
                { 
                    string lookup = _parentFields[i].ToString();
                    string selectedText = StorageSelect[lookup] as string;
                    string name = string.Format("<FieldRef Name=\"{0}\"/>", lookup);
                  
                    string value;
                    
                    if (string.IsNullOrEmpty(selectedText) == false)
                    {
                         string valueXml = string.Format("<Value Type=\"Text\">{0}</Value>", SecurityElement.Escape(selectedText));
                         value = "<Eq>" + name + valueXml + "</Eq>";
                    }
                    else
                    {
                         value = "<IsNull>" + name + "</IsNull>";
                    }
                    
                    eqs.Add(value);
                }
            
                string where = string.Empty;
                // Each new condition wraps everything so far in an And with itself, so every And
                // has two children: e0, e1, e2 give <And><And>e0e1</And>e2</And>.
                for (int i = 0; i < eqs.Count; i++)
                { 
                    where = where + eqs[i];
                    if (i > 0)
                    {
                        where = "<And>" + where + "</And>";
                    }           
                }

                // With no ancestors there is no Where clause, so every item matches.
                if (eqs.Count > 0)
                {
                    whereStatement = "<Where>" + where + "</Where>";
                }
             }

            return whereStatement;
        }

        private string GetOrderBy()
        {
            // Ascending order puts equal values together for DataSource's duplicate skipping.
            return string.Format(
                     "<OrderBy><FieldRef Ascending = \"TRUE\" Name = \"{0}\" /></OrderBy>", _lookupField);
        }

        private string GetQuery()
        {
            string query = "<Query>";
            query += GetOrderBy();
            query += GetWhere();
            query += "</Query>";

            return query;
        }
        
        private string GetView()
        {
            // RecursiveAll also returns items inside folders. The whole text reads View, then
            // Query with OrderBy before Where, then ViewFields.
            string viewXml = "<View Scope=\"RecursiveAll\">";
            viewXml += GetQuery();
            viewXml += GetViewFields();
            viewXml += "</View>";
            
            return viewXml;
        }

        #endregion
    }
}
