/*
 * Edits the settings of a ConnectedLookupField column. On the first request it fills the site,
 * list and field controls, from the column's stored values or, for a new column, from the web at
 * the entered site; OnSaveChange later writes the chosen values back onto the column. Postback
 * handlers refill the list dropdown for a typed site URL, rebuild the shown-field and parent-field
 * dropdowns for a chosen list, and enable the multi-value boxes according to the chosen target
 * field. Each handler asks Utility.GetWeb for the web at SiteUrl, while a web that LookupList
 * opens elsewhere is held in lookupWeb until unload. List IDs travel through dropdown values as
 * braced GUID strings and are read back with Utility.ParseGuid.
 */
using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using EvtaDex.SharePoint.ApplicationPages.Common;
using Microsoft.SharePoint.Utilities;


namespace ConnectedFieldLookup2010.ApplicationPages
{
    public class ConnectedLookupFieldEditor : System.Web.UI.UserControl, IFieldEditor
    {
        protected Button ButtonLookupSharePointSite;
        protected CheckBox cbxAllowMultiValue;
        protected CheckBox cbxBroadcastSelection;
        protected CheckBox cbxUnlimitedLengthInDocLib;
        protected DropDownList DdlLookupFieldParentField;
        protected DropDownList DdlLookupFieldTargetField;
        protected DropDownList DdlLookupFieldTargetList;
        private ConnectedLookupField fldLookup;
        // The other web that LookupList opened for the list it returns. The list is read after the
        // getter returns, so the web is closed when the control unloads.
        private SPWeb lookupWeb;
        protected Label LabelLookupFieldParentField;
        protected Label LabelLookupFieldParentFieldTitle;
        protected Label LabelLookupFieldTargetField;
        protected Label LabelLookupFieldTargetListTitle;
        protected Label LabelLookupSharePointSite;
        protected HtmlGenericControl SpanDocLibWarning;
        protected HtmlGenericControl SpanLengthWarning;
        protected TextBox TextLookupSharePointSite;

        /// <summary>
        /// Reads and writes the text box directly, so every web resolved from it follows what the
        /// user last typed. InitializeWithField fills the box only at the end of the
        /// existing-column branch, after LookupList has already been read.
        /// </summary>
        protected string SiteUrl
        {
            get { return TextLookupSharePointSite.Text; }
            set { TextLookupSharePointSite.Text = value; }
        }

        /// <summary>
        /// Rebuilds only the target list dropdown; the field dropdowns keep their items until a
        /// list is chosen. A null web, or any exception, is shown in the site label instead.
        /// </summary>
        protected void ButtonLookupSharePointSite_Clicked(object sender,
            System.EventArgs e)
        {
            try
            {
                //Fill lookup list dropdown
                SPWeb web = Utility.GetWeb(Context, SiteUrl);
                
                if (web == null)
                {
                    LabelLookupSharePointSite.Text = "Invalid SharePoint site.";
                    LabelLookupSharePointSite.Visible = true;
                    return;
                }

                DdlLookupFieldTargetList.Items.Clear();
                foreach (SPList list in web.Lists)
                {
                    // Hidden lists and lists without a title are left out. The value is the list
                    // ID in "B" format, a GUID wrapped in braces, which ParseGuid turns back into
                    // the Guid used to index web.Lists.
                    if ((!list.Hidden) && !(string.IsNullOrEmpty(list.Title)))
                    {
                        ListItem comboItem = new ListItem
                        {
                            Value = list.ID.ToString("B"),
                            Text = list.Title
                        };
                        DdlLookupFieldTargetList.Items.Add(comboItem);
                    }
                }

                Page.SetFocus(DdlLookupFieldTargetList);
            }
            catch (Exception ex)
            {
                LabelLookupSharePointSite.Text = ex.Message;
                LabelLookupSharePointSite.Visible = true;
            }
        }

        protected void DdlLookupFieldParentField_Changed(object sender,
            System.EventArgs e)
        {
        }

        protected void DdlLookupFieldTargetField_Changed(object sender,
            EventArgs e)
        {
            SPWeb web = Utility.GetWeb(Context, SiteUrl);
            //Get selected Lookup SharePoint list
            string itemSelected = DdlLookupFieldTargetList.SelectedValue;

            //the selected SharePoint list
            var id = Guid.Empty;
            SPList lookupSplist = null;

            // The target list dropdown is filled only for a new column or after a site lookup, so
            // while an existing column is edited it is empty and the column's saved list is used
            // instead.
            if (string.IsNullOrEmpty(itemSelected))
            {
                lookupSplist = LookupList;
            }
            else
            {
                //Parse the id
                id = Utility.ParseGuid(itemSelected);
                lookupSplist = web.Lists[id];
            }

            //Check If target on target lookup is an Connected Lookup
            if (lookupSplist != null)
            {
                // The as-cast gives null for any field that is not a ConnectedLookupField, so both
                // boxes are enabled only when the chosen target is an ordinary field. With no list
                // at all, both are disabled.
                var connectedLookupField =
                    lookupSplist.Fields.GetFieldByInternalName(
                        DdlLookupFieldTargetField.SelectedValue) as
                    ConnectedLookupField;

                cbxAllowMultiValue.Enabled = connectedLookupField == null;
                cbxUnlimitedLengthInDocLib.Enabled = connectedLookupField == null;
            }
            else
            {
                cbxAllowMultiValue.Enabled = false;
                cbxUnlimitedLengthInDocLib.Enabled = false;
            }
        }

        /// <summary>
        /// Both dropdowns are built from the same chosen list with no preselected field; only the
        /// parent dropdown gets the empty "none" entry.
        /// </summary>
        protected void DdlLookupFieldTargetList_Changed(object sender,
            System.EventArgs e)
        {
            SPWeb web = Utility.GetWeb(Context, SiteUrl);
            PopulateShowFieldDropDown(DdlLookupFieldTargetField,
                web.Lists[Utility.ParseGuid(DdlLookupFieldTargetList.SelectedValue)],
                OwnerListId, null, false);
            PopulateShowFieldDropDown(DdlLookupFieldParentField,
                web.Lists[Utility.ParseGuid(DdlLookupFieldTargetList.SelectedValue)],
                OwnerListId, null, true);
            Page.SetFocus(DdlLookupFieldTargetList);
        }

        public void InitializeWithField(SPField field)
        {
            // Stored on every request, postbacks included, because LookupList and the target field
            // handler depend on it after the first load.
            fldLookup = field as ConnectedLookupField;

            if (!Page.IsPostBack)
            {
                SPList lookupTolist = null;

                if (field == null)
                {
                    SPWeb web = Utility.GetWeb(Context, SiteUrl);
                    DdlLookupFieldTargetList.Visible = true;
                    foreach (SPList list in web.Lists)
                    {
                        if ((!list.Hidden) && !(string.IsNullOrEmpty(list.Title)))
                        {
                            ListItem comboItem = new ListItem
                            {
                                Value = list.ID.ToString("B"),
                                Text = list.Title
                            };
                            DdlLookupFieldTargetList.Items.Add(comboItem);
                        }
                    }

                    //Get's the selected SharePoint list
                    if (DdlLookupFieldTargetList.SelectedIndex >= 0)
                    {
                        lookupTolist =
                            web.Lists[
                                Utility.ParseGuid(DdlLookupFieldTargetList.SelectedValue)];

                        //Fills combobox with commons fields
                        PopulateShowFieldDropDown(DdlLookupFieldTargetField, lookupTolist, OwnerListId, "Title", false);
                        PopulateShowFieldDropDown(DdlLookupFieldParentField, lookupTolist, OwnerListId, "Title", true);

                        // Index 0 is the "none" entry that PopulateShowFieldDropDown inserts, so a
                        // new column starts with no parent field.
                        DdlLookupFieldParentField.SelectedIndex = 0;

                        //sets the control's checkboxes values.
                        cbxAllowMultiValue.Checked = false;
                        // Clicking the box runs the page's client-side UpdateDocLibWarning
                        // function.
                        cbxAllowMultiValue.Attributes["onClick"] =
                            "UpdateDocLibWarning();";

                        cbxUnlimitedLengthInDocLib.Checked = false;
                        cbxBroadcastSelection.Checked = false;
                    }
                }
                else
                {
                    //Shows Target Information in labels
                    LabelLookupFieldTargetListTitle.Visible = true;
                    ConnectedLookupField connectedLookupField =
                        (ConnectedLookupField)field;
                    
                    var lookupList = connectedLookupField.LookupList;
                    var lookupField = connectedLookupField.LookupField;
                    var parentField = connectedLookupField.ParentField;

                    // LookupList comes back null when the saved ID does not parse or the list or
                    // its web cannot be reached. The stored values are then shown as encoded text
                    // and the dropdowns are hidden, so they cannot be changed.
                    lookupTolist = LookupList;

                    if (lookupTolist == null)
                    {
                        LabelLookupFieldTargetListTitle.Text =
                            SPHttpUtility.HtmlEncode(lookupList);
                        LabelLookupFieldTargetListTitle.Visible = true;
                        LabelLookupFieldTargetField.Text =
                            SPHttpUtility.HtmlEncode(lookupField);
                        LabelLookupFieldTargetField.Visible = true;
                        DdlLookupFieldTargetField.Visible = false;

                        LabelLookupFieldParentField.Text = SPHttpUtility.HtmlEncode(parentField);
                        LabelLookupFieldParentField.Visible = true;
                        DdlLookupFieldParentField.Visible = false;
                    }
                    else
                    {
                        LabelLookupFieldTargetListTitle.Text =
                            SPHttpUtility.HtmlEncode(lookupTolist.Title);

                        //Fills dropdown with commons fields plus the target lookup list field
                        PopulateShowFieldDropDown(DdlLookupFieldTargetField, lookupTolist, OwnerListId, connectedLookupField.LookupField, false);
                        PopulateShowFieldDropDown(DdlLookupFieldParentField, lookupTolist, OwnerListId, connectedLookupField.ParentField, true);
                    }

                    //Sets checbox values
                    cbxAllowMultiValue.Checked = connectedLookupField.AllowMultipleValues;
                    cbxUnlimitedLengthInDocLib.Checked =
                        connectedLookupField.UnlimitedLengthInDocumentLibrary;
                    // A column that counts related items may not allow multiple values, so the box
                    // is locked in that case.
                    cbxAllowMultiValue.Enabled = !connectedLookupField.CountRelated;
                    cbxBroadcastSelection.Checked = connectedLookupField.CanBeParent;

                    //Sets SiteURL TextBox
                    TextLookupSharePointSite.Text = connectedLookupField.SiteUrl;
                }


                // The warnings and the unlimited-length box are shown only for document libraries.
                // With no context list they keep the visibility set in the markup.
                if (SPContext.Current.List != null)
                {
                    //Shows Warning labels to allow multiple values and Unlimited Lenght
                    SpanDocLibWarning.Visible =
                        (SPContext.Current.List.BaseType == SPBaseType.DocumentLibrary);
                    SpanLengthWarning.Visible =
                        (SPContext.Current.List.BaseType == SPBaseType.DocumentLibrary);

                    cbxUnlimitedLengthInDocLib.Visible =
                        (SPContext.Current.List.BaseType == SPBaseType.DocumentLibrary);
                }
            }
        }

        /// <summary>
        /// The cast requires the field to be a ConnectedLookupField. The web is resolved from the
        /// site text box as it stands at save time.
        /// </summary>
        public void OnSaveChange(SPField field, bool bNewField)
        {
            ConnectedLookupField connectedLookupField = (ConnectedLookupField)field;
            SPWeb web = Utility.GetWeb(Context, SiteUrl);

            if (bNewField)
            {
                // Only a new column gets its target list and web. For an existing column they stay
                // as saved, whatever the dropdown shows.
                connectedLookupField.LookupList = DdlLookupFieldTargetList.SelectedValue;
                connectedLookupField.LookupWebId = web.ID;
                // A new column does not count related items; an existing one keeps its setting.
                connectedLookupField.CountRelated = false;
            }

            // An empty selection is skipped. Because the parent dropdown's "none" entry has an
            // empty value, choosing it on an existing column leaves the saved ParentField in
            // place.
            if (!string.IsNullOrEmpty(DdlLookupFieldTargetField.SelectedValue))
            {
                connectedLookupField.LookupField = DdlLookupFieldTargetField.SelectedValue;
            }

            if (!string.IsNullOrEmpty(DdlLookupFieldParentField.SelectedValue))
            {
                connectedLookupField.ParentField = DdlLookupFieldParentField.SelectedValue;
            }

            connectedLookupField.AllowMultipleValues = cbxAllowMultiValue.Checked;
            connectedLookupField.UnlimitedLengthInDocumentLibrary = cbxUnlimitedLengthInDocLib.Checked;
            // These setters go through ConnectedLookupField.SetFieldAttributeValue. For a new
            // column that has no ID yet, the values are held in thread data slots until its
            // OnAdded writes them into the schema.
            connectedLookupField.CanBeParent = cbxBroadcastSelection.Checked;
            connectedLookupField.SiteUrl = SiteUrl;
        }

        /// <summary>
        /// Fills the dropdown through the shared utility, then, when addNone is set, puts an entry
        /// with the resource text and an empty value at the top. For example, list fields A and B
        /// become none, A, B.
        /// </summary>
        private static void PopulateShowFieldDropDown(DropDownList showField, 
            SPList lookupTolist, Guid OwnerListId, string strSelectedField, bool addNone)
        {
            Utility.PopulateShowFieldDropDown(showField, lookupTolist, OwnerListId, strSelectedField, null);
            if (addNone)
            {
                ListItem noneoption = new ListItem(SPResource.GetString("LookupFieldNoneOption"), string.Empty);
                showField.Items.Insert(0, noneoption);
            }
        }

        /// <summary>
        /// Returns null for a new column (no fldLookup), for an unparsable list ID, and for a
        /// FormatException, SPException or missing-web FileNotFoundException, each swallowed here.
        /// When the saved web differs from the one at SiteUrl, the list is read from a web opened
        /// through the same site collection.
        /// </summary>
        private SPList LookupList
        {
            get
            {
                SPList ret = null;
                SPWeb web = Utility.GetWeb(Context, SiteUrl);

                if (fldLookup == null)
                {
                    return null;
                }

                var id = Guid.Empty;

                try
                {
                    id = Utility.ParseGuid(fldLookup.LookupList);

                    // The lookup list may live in another web of the same site collection. That
                    // web is opened here and closed when the control unloads.
                    if (web.ID != fldLookup.LookupWebId)
                    {
                        try
                        {
                            lookupWeb = web.Site.OpenWeb(fldLookup.LookupWebId);
                            ret = lookupWeb.Lists[id];
                        }
                        catch (System.IO.FileNotFoundException)
                        {
                        }
                    }
                    else
                    {
                        ret = web.Lists[id];
                    }
                }
                catch (FormatException)
                {
                }
                catch (SPException)
                {
                }

                // Only the web opened in this getter is closed, here when the list lookup failed.
                if (lookupWeb != null && ret == null)
                {
                    lookupWeb.Close();
                }

                return ret;
            }
        }

        /// <summary>
        /// Closes the web that LookupList opened, after the page has finished using its list. Webs
        /// returned by Utility.GetWeb are not closed here.
        /// </summary>
        protected override void OnUnload(EventArgs e)
        {
            if (lookupWeb != null)
            {
                lookupWeb.Close();
            }
            base.OnUnload(e);
        }

        /// <summary>
        /// Taken from the "List" query string parameter, the list being edited, and passed to the
        /// dropdown filler. It is Guid.Empty when the parameter is absent.
        /// </summary>
        protected Guid OwnerListId
        {
            get
            {
                string listId = Request.QueryString.Get("List");
                if (!String.IsNullOrEmpty(listId))
                {
                    return Utility.ParseGuid(listId);
                }
                return Guid.Empty;
            }
        }

        /// <summary>
        /// The editor is not shown as a section of its own on the column settings page.
        /// </summary>
        public bool DisplayAsNewSection { get { return false; } }
    }
}
