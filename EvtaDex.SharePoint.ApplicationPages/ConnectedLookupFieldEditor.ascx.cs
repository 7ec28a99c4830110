using System;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using EvtaDex.SharePoint.ApplicationPages.Common;

using Resources = EvtaDex.SharePoint.ApplicationPages.Properties.Resources;
using MicrosoftSPControl = Microsoft.SharePoint.WebControls.BaseFieldControl;


namespace EvtaDex.SharePoint.ApplicationPages
{
  /// <summary>
  /// UI class for ConnectedLookupField admin edit page  
  /// </summary>
  public class ConnectedLookupFieldEditor : System.Web.UI.UserControl, Microsoft.SharePoint.WebControls.IFieldEditor
  {
    protected Label LabelLookupFieldTargetListTitle;
    protected Label LabelLookupFieldTargetField;
    protected Label LabelLookupFieldParentFieldTitle;
    protected Label LabelLookupFieldParentField;
    protected DropDownList DdlLookupFieldTargetList;
    protected DropDownList DdlLookupFieldTargetField;
    protected DropDownList DdlLookupFieldParentField;
    protected CheckBox cbxAllowMultiValue;
    protected CheckBox cbxBroadcastSelection;
    protected HtmlGenericControl SpanDocLibWarning;
    protected HtmlGenericControl SpanLengthWarning;
    protected CheckBox cbxUnlimitedLengthInDocLib;
    protected Label LabelLookupSharePointSite;
    protected TextBox TextLookupSharePointSite;
    protected Button ButtonLookupSharePointSite;

    /// <summary>
    /// Set by InitializeWithField through an "as" cast, so it is null when a new column is being
    /// created. LookupList then returns null.
    /// </summary>
    private ConnectedLookupField fldLookup;

    /// <summary>
    /// The other web that LookupList opened for the list it returns. The list is read after the
    /// getter returns, so the web is closed when the control unloads.
    /// </summary>
    private SPWeb lookupWeb;

    /// <summary>
    /// Event handler that is fired if the target List DropDown changes
    /// </summary>
    protected void DdlLookupFieldTargetList_Changed(object sender, EventArgs e)
		{
      // Get lookup list
      SPWeb web = Utility.GetWeb(Context, SiteUrl);
      // Populate possible fields to be shown
      PopulateShowFieldDropDown(DdlLookupFieldTargetField, web.Lists[Utility.ParseGuid(DdlLookupFieldTargetList.SelectedValue)], OwnerListId, null, false);
      // The parent dropdown gets a leading "none" item with an empty value, so an empty selection
      // means no parent field.
      PopulateShowFieldDropDown(DdlLookupFieldParentField, web.Lists[Utility.ParseGuid(DdlLookupFieldTargetList.SelectedValue)], OwnerListId, null, true);

      //focus to this field
      this.Page.SetFocus(DdlLookupFieldTargetList);
    }

    /// <summary>
    /// Event handler that is fired if the target Field DropDown changes
    /// </summary>
    protected void DdlLookupFieldTargetField_Changed(object sender, EventArgs e)
		{
      SPWeb web = Utility.GetWeb(Context, SiteUrl);
      string targetList = DdlLookupFieldTargetList.SelectedValue;
      Guid targetListGuid = Guid.Empty;
      SPList list = null;
      // Nothing is selected when editing an existing field, because the list dropdown is not
      // filled on that path. The list stored on the field is used instead.
      if (string.IsNullOrEmpty(targetList))
      {
        list = LookupList;
      }
      else
      {
        targetListGuid = Utility.ParseGuid(targetList);
        list = web.Lists[targetListGuid];
      }
      if (list != null)
      {
        // Get the selected Field
        ConnectedLookupField selectedField = list.Fields.GetFieldByInternalName(DdlLookupFieldTargetField.SelectedValue) as ConnectedLookupField;
        //if target colimn is a lookup then disable lookup settings
        cbxAllowMultiValue.Enabled = selectedField == null;
        // If the chosen target column is itself a ConnectedLookupField, multi-value and
        // unlimited-length options are disabled. Otherwise they are enabled.
        cbxUnlimitedLengthInDocLib.Enabled = selectedField == null;
      }
      else {
        //disable lookup settings
        cbxAllowMultiValue.Enabled = false;
        // Without a resolvable list, neither option can be set.
        cbxUnlimitedLengthInDocLib.Enabled = false;
      }
    }
    
    /// <summary>
    /// Event handler that is fired if the Parent Field DropDown changes
    /// </summary>
    protected void DdlLookupFieldParentField_Changed(object sender, EventArgs e)
		{
    }
    
    /// <summary>
    /// Event handler that is fired if the SharePoint URL button is clicked
    /// </summary>
    protected void ButtonLookupSharePointSite_Clicked(object sender, EventArgs e)
    {
      try
      {
        SPWeb web = Utility.GetWeb(Context, SiteUrl);

        // Returning here, before Items.Clear, keeps the previous list choices in the dropdown.
        if (web == null)
        {
          this.LabelLookupSharePointSite.Text = "Invalid SharePoint site.";
          this.LabelLookupSharePointSite.Visible = true;
          return;
        }

        // Bind data
        this.DdlLookupFieldTargetList.Items.Clear();
        // Hidden and untitled lists are skipped, as in InitializeWithField. The value is the list
        // id in "B" format, e.g. "{0f8fad5b-d9cb-469f-a165-70867728950e}", which Utility.ParseGuid
        // reads back.
        foreach (SPList existingList in web.Lists)
        {
          if (existingList.Hidden || string.IsNullOrEmpty(existingList.Title))
          {
            continue;
          }
          ListItem newItem = new ListItem();
          newItem.Value = existingList.ID.ToString("B");
          newItem.Text = existingList.Title;

          this.DdlLookupFieldTargetList.Items.Add(newItem);
        }

        //Focus
        this.Page.SetFocus(DdlLookupFieldTargetList);
      }
      catch (Exception ex)
      {
        // Show error message
        this.LabelLookupSharePointSite.Text = ex.Message;
        // Any failure while opening the site or reading its lists is shown in the label instead of
        // being raised.
        this.LabelLookupSharePointSite.Visible = true;
      }
    }

    /// <summary>
    /// Gets the OwnerListId from the request parameter
    /// </summary>
    protected Guid OwnerListId
    {
      get
      {
        // Get the ListId parameter
        string listId = Request.QueryString.Get("List");

        // A missing or empty List parameter yields Guid.Empty.
        if (!string.IsNullOrEmpty(listId))
        {
          return Utility.ParseGuid(listId);
        }

        return Guid.Empty;
      }
    }
    private SPList LookupList
    {
      get
      {
        SPList list = null;
        SPWeb web = Utility.GetWeb(Context, SiteUrl);
        Guid guid;
        if (fldLookup == null)
          return null;
        guid = Guid.Empty;
        try
        {
          guid = Utility.ParseGuid(fldLookup.LookupList);
          // A lookup in another web of the same site collection is opened by LookupWebId. A
          // malformed id or a failed lookup leaves the list null.
          if (web.ID != fldLookup.LookupWebId)
          {
            //in another site
            try
            {
              lookupWeb = web.Site.OpenWeb(fldLookup.LookupWebId);
              list = lookupWeb.Lists[guid];
            }
            catch (System.IO.FileNotFoundException)
            {
            }
          }
          else
          {
            //in same site
            list = web.Lists[guid];
          }
        }
        catch (FormatException)
        {
        }
        catch (SPException)
        {
        }
        // Closes the web opened for the cross-site case when the list lookup failed; the web of a
        // returned list stays open until the control unloads.
        if (lookupWeb != null && list == null)
          lookupWeb.Close();
        return list;
      }
    }

    /// <summary>
    /// Closes the web that LookupList opened for a list in another web
    /// </summary>
    protected override void OnUnload(EventArgs e)
    {
      if (lookupWeb != null)
        lookupWeb.Close();
      base.OnUnload(e);
    }

    /// <summary>
    /// Gets or sets the SharePoint URL from the textfield
    /// </summary>
    protected string SiteUrl
    {
      get
      {
        return this.TextLookupSharePointSite.Text;
      }

      set
      {
        this.TextLookupSharePointSite.Text = value;
      }
    }

    #region IFieldEditor Members

    /// <summary>
    /// Flag to indicate we want to display this field edit options in a seperate group
    /// Not being used as of now, always return false
    /// </summary>
    public bool DisplayAsNewSection
    {
      get 
      {
        return false;
      }
    }

    /// <summary>
    /// Save UI changes
    /// </summary>
    public void OnSaveChange(SPField field, bool bNewField)
    {
      ConnectedLookupField spLookupField = (ConnectedLookupField)field;

      // Get lookup web
      SPWeb currentWeb = Utility.GetWeb(this.Context, SiteUrl);

      // Save lookupinfo only if this is a new field
      if (bNewField)
      {
        // The target list is written only when the column is created.
        spLookupField.LookupList = DdlLookupFieldTargetList.SelectedValue;
        spLookupField.LookupWebId = currentWeb.ID;
        // A new column does not count related items. InitializeWithField enables the multi-value
        // option only when this is false.
        spLookupField.CountRelated = false;
      }

      // Save remaining properties
      if (!string.IsNullOrEmpty(DdlLookupFieldTargetField.SelectedValue))
        spLookupField.LookupField = DdlLookupFieldTargetField.SelectedValue;
      // An empty selection, including the "none" item, leaves the stored value as it was.
      if (!string.IsNullOrEmpty(DdlLookupFieldParentField.SelectedValue))
        spLookupField.ParentField = DdlLookupFieldParentField.SelectedValue;
      
      spLookupField.AllowMultipleValues = cbxAllowMultiValue.Checked;
      spLookupField.UnlimitedLengthInDocumentLibrary = cbxUnlimitedLengthInDocLib.Checked;
      spLookupField.CanBeParent = cbxBroadcastSelection.Checked;
      spLookupField.SiteUrl = SiteUrl;
    }
    /// <summary>
    /// This method is called when this field edit is loaded
    /// Use this method to set the fields to appropriate values
    /// </summary>
    public void InitializeWithField (SPField field)
		{
      

      fldLookup = field as ConnectedLookupField;

      // Controls are filled only on the first load. On postback, view state keeps the
      // administrator's choices, and refilling would overwrite them.
      if (!Page.IsPostBack)
      {
        SPList targetList = null;

        if (field == null)
        {
          #region Editor is loaded for adding a new field
          SPWeb web = Utility.GetWeb(Context, SiteUrl);

          // Populate target list
          this.DdlLookupFieldTargetList.Visible = true;
          foreach (SPList existingList in web.Lists)
          {
            if (existingList.Hidden || string.IsNullOrEmpty(existingList.Title))
            {
              continue;
            }
            ListItem newItem = new ListItem();
            newItem.Value = existingList.ID.ToString("B");
            newItem.Text = existingList.Title;

            this.DdlLookupFieldTargetList.Items.Add(newItem);
          }

          // Populate possible fields to be shown
          if (DdlLookupFieldTargetList.SelectedIndex >= 0)
          {
            targetList = web.Lists[Utility.ParseGuid(DdlLookupFieldTargetList.SelectedValue)];
            PopulateShowFieldDropDown(DdlLookupFieldTargetField, targetList, OwnerListId, "Title", false);
            PopulateShowFieldDropDown(DdlLookupFieldParentField, targetList, OwnerListId, "Title", true);
            // Index 0 is the "none" item, so a new column starts without a parent field, even
            // though "Title" was passed.
            DdlLookupFieldParentField.SelectedIndex = 0;
            cbxAllowMultiValue.Checked = false;
            // The client script is attached only when creating a column.
            cbxAllowMultiValue.Attributes.Add("onClick", "UpdateDocLibWarning();");
            cbxUnlimitedLengthInDocLib.Checked = false;
            cbxBroadcastSelection.Checked = false;
          }

          #endregion
        }
        else
        {
          #region Editor is loaded for saving changes to an existing field

          LabelLookupFieldTargetListTitle.Visible = true;

          // Convert field to ConnectedLookupField
          ConnectedLookupField spLookupField = (ConnectedLookupField)field;

          string lookupList = spLookupField.LookupList;
          string lookupField = spLookupField.LookupField;
          string parentField = spLookupField.ParentField;

          targetList = LookupList;
          // The stored list could not be resolved because its id is malformed, it is missing, or
          // its site cannot be opened. Stored names are then shown as encoded labels and the
          // dropdowns are hidden. OnSaveChange reads their empty selections and so keeps the
          // stored values.
          if (targetList == null)
          {
            LabelLookupFieldTargetListTitle.Text = SPHttpUtility.HtmlEncode(lookupList);
            LabelLookupFieldTargetListTitle.Visible = true;

            LabelLookupFieldTargetField.Text = SPHttpUtility.HtmlEncode(lookupField);
            LabelLookupFieldTargetField.Visible = true;
            DdlLookupFieldTargetField.Visible = false;

            LabelLookupFieldParentField.Text = SPHttpUtility.HtmlEncode(parentField);
            LabelLookupFieldParentField.Visible = true;
            DdlLookupFieldParentField.Visible = false;
          }
          else
          {
            LabelLookupFieldTargetListTitle.Text = SPHttpUtility.HtmlEncode(targetList.Title);
            PopulateShowFieldDropDown(DdlLookupFieldTargetField, targetList, OwnerListId, spLookupField.LookupField, false);
            PopulateShowFieldDropDown(DdlLookupFieldParentField, targetList, OwnerListId, spLookupField.ParentField, true);
          }

          cbxAllowMultiValue.Checked = spLookupField.AllowMultipleValues;
          cbxUnlimitedLengthInDocLib.Checked = spLookupField.UnlimitedLengthInDocumentLibrary;
          cbxAllowMultiValue.Enabled = !spLookupField.CountRelated;
          cbxBroadcastSelection.Checked = spLookupField.CanBeParent;
          TextLookupSharePointSite.Text = spLookupField.SiteUrl;
          #endregion
        }

        // The document-library warnings and the unlimited-length option are shown only for
        // document libraries. Without a current list, their markup defaults apply.
        if (SPContext.Current.List != null)
        {
          SpanDocLibWarning.Visible = SPContext.Current.List.BaseType == SPBaseType.DocumentLibrary;
          SpanLengthWarning.Visible = SPContext.Current.List.BaseType == SPBaseType.DocumentLibrary;
          cbxUnlimitedLengthInDocLib.Visible = SPContext.Current.List.BaseType == SPBaseType.DocumentLibrary;
        }
      }
    }
    #endregion

    #region Helpers
    /// <summary>
    /// Populates the show field drop down data
    /// </summary>
    private static void PopulateShowFieldDropDown(DropDownList showField, SPList lookupTolist, Guid OwnerListId, string strSelectedField, bool addNone)
    {
      
      // The "none" item is inserted after population, so it is always first and has an empty
      // value.
      Utility.PopulateShowFieldDropDown(showField, lookupTolist, OwnerListId, strSelectedField, null);
      if (addNone)
      {
        ListItem lItem = new ListItem(SPResource.GetString("LookupFieldNoneOption"), string.Empty);
        showField.Items.Insert(0, lItem);
      }
    }
    #endregion
  }
}
