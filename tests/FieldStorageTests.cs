/*
 * Checks that both connected lookup field classes keep their settings once added to a list's field
 * collection. Each theory runs once per class, passing the type name string its constructor
 * expects. Fields are built by reflection and used through dynamic, so one test body sets and
 * reads the same members on either class.
 */
using System;
using Microsoft.SharePoint;
using Xunit;
using Part001 = EvtaDex.SharePoint.ApplicationPages;
using Part002 = ConnectedFieldLookup2010.ApplicationPages;

namespace Tests
{
  public class FieldStorageTests
  {
    /// <summary>
    /// Id of the list whose field collection every test adds columns to.
    /// </summary>
    private static readonly Guid Orders = new Guid("{1a000000-0000-4000-8000-000000000002}");

    /// <summary>
    /// Pairs each field class with the type name handed to its constructor.
    /// </summary>
    public static TheoryData<Type, string> Parts = new TheoryData<Type, string>
    {
      { typeof(Part001.ConnectedLookupField), "ConnectedLookupField" },
      { typeof(Part002.ConnectedLookupField), "ConnectedLookupField2010" },
    };

    private static SPFieldCollection OrderFields()
    {
      // Each call opens the site again, so columns are read back through a fresh collection rather
      // than the object the test set up.
      return new SPSite("http://localhost/").RootWeb.Lists[Orders].Fields;
    }

    [Theory, MemberData(nameof(Parts))]
    public void SettingsMadeBeforeTheColumnIsAddedAreStored(Type part, string typeName)
    {
      dynamic field = Activator.CreateInstance(part, OrderFields(), typeName, "Stored " + typeName);
      field.ParentField = "Country";
      field.CanBeParent = true;
      field.SiteUrl = "http://localhost/hr";

      // Add returns the internal name, the only handle used below to find the stored column.
      string name = OrderFields().Add((SPField)field);

      dynamic stored = OrderFields().GetFieldByInternalName(name);
      // The column must come back as the same class, or the property reads below would not reach
      // its settings.
      Assert.IsType(part, stored);
      Assert.Equal("Country", stored.ParentField);
      Assert.True(stored.CanBeParent);
      Assert.Equal("http://localhost/hr", stored.SiteUrl);
    }

    [Theory, MemberData(nameof(Parts))]
    public void TheNextColumnAddedDoesNotTakeTheSettingsOfTheLastOne(Type part, string typeName)
    {
      dynamic first = Activator.CreateInstance(part, OrderFields(), typeName, "First " + typeName);
      first.ParentField = "Country";
      OrderFields().Add((SPField)first);

      dynamic second = Activator.CreateInstance(part, OrderFields(), typeName, "Second " + typeName);
      string name = OrderFields().Add((SPField)second);

      // The second column never sets ParentField, so an empty string proves it did not inherit
      // "Country" from the first.
      Assert.Equal("", ((dynamic)OrderFields().GetFieldByInternalName(name)).ParentField);
    }

    [Theory, MemberData(nameof(Parts))]
    public void CanBeParentThatWasNeverSetIsFalse(Type part, string typeName)
    {
      dynamic field = Activator.CreateInstance(part, OrderFields(), typeName, "Never set");
      // The default is read on a field that was never added to a list.
      Assert.False(field.CanBeParent);
    }
  }
}
