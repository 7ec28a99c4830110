// Stand-in for SharePoint's utilities and permission attribute, not SharePoint. See README.md.
using System;
using System.Linq;
using System.Security;
using System.Security.Permissions;
using System.Web;

namespace Microsoft.SharePoint.Utilities
{
  public static class SPHttpUtility
  {
    public static string HtmlEncode(string value)
    {
      return HttpUtility.HtmlEncode(value);
    }
  }

  public static class SPStringUtility
  {
    public static string RemoveControlChars(string value)
    {
      return new string(value.Where(c => !char.IsControl(c)).ToArray());
    }
  }
}

namespace Microsoft.SharePoint.Security
{
  /// <summary>Declares the object-model permission that a class needs; no permission is enforced here.</summary>
  [Serializable]
  [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Constructor | AttributeTargets.Method, AllowMultiple = true, Inherited = false)]
  public sealed class SharePointPermissionAttribute : CodeAccessSecurityAttribute
  {
    public SharePointPermissionAttribute(SecurityAction action) : base(action) { }

    public bool ObjectModel { get; set; }

    public override IPermission CreatePermission()
    {
      return new SecurityPermission(PermissionState.None);
    }
  }
}
