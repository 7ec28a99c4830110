// Stand-in for SharePoint's field controls, not SharePoint: the members that the parts and the
// example site call. See README.md.
using System;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Microsoft.SharePoint.WebControls
{
  public enum SPControlMode { Invalid = 0, Display = 1, Edit = 2, New = 3 }

  /// <summary>The column-settings user control of a column type.</summary>
  public interface IFieldEditor
  {
    bool DisplayAsNewSection { get; }
    void InitializeWithField(SPField field);
    void OnSaveChange(SPField field, bool isNewField);
  }

  public class FieldMetadata : WebControl
  {
    private SPField _field;

    public string FieldName { get; set; }
    public SPControlMode ControlMode { get; set; }

    /// <summary>The column of the context list, read once for this control.</summary>
    public SPField Field
    {
      get { return _field ?? (_field = SPContext.GetContext(Context).List.Fields.GetFieldByInternalName(FieldName)); }
    }
  }

  /// <summary>
  /// A column's control on an item form: a validator of the page, showing its ErrorMessage when not
  /// valid, with its child controls by the time OnLoad runs.
  /// </summary>
  public class BaseFieldControl : FieldMetadata, INamingContainer, IValidator
  {
    private bool _isValid = true;

    public virtual object Value { get; set; }

    public bool IsValid
    {
      get { return _isValid; }
      set { _isValid = value; }
    }

    public string ErrorMessage { get; set; }

    /// <summary>The context item's value through Field.GetFieldValue; set, written into that item.</summary>
    public virtual object ItemFieldValue
    {
      get
      {
        object value = SPContext.GetContext(Context).ListItem[FieldName];
        return value == null ? null : Field.GetFieldValue(value.ToString());
      }
      set { SPContext.GetContext(Context).ListItem[FieldName] = value; }
    }

    public virtual void Validate() { }

    public virtual void UpdateFieldValueInItem()
    {
      ItemFieldValue = Value;
    }

    protected override void OnInit(EventArgs e)
    {
      base.OnInit(e);
      Page.Validators.Add(this);
    }

    protected override void OnLoad(EventArgs e)
    {
      EnsureChildControls();
      base.OnLoad(e);
    }

    protected override void RenderContents(HtmlTextWriter writer)
    {
      base.RenderContents(writer);
      if (IsValid) return;
      writer.Write("<span class=\"ms-formvalidation\">");
      writer.WriteEncodedText(ErrorMessage);
      writer.Write("</span>");
    }
  }

  public class LookupField : BaseFieldControl { }
}
