/*
 * Drives each connected lookup field type through the example site's pages as a user would.
 * Columns are created and edited on Field.aspx, and items are made, edited and shown on Item.aspx.
 * The helpers fill controls by their posted names and click buttons. Each chained call hands back
 * the page that follows, so assertions always read the re-rendered page. Every test opens its own
 * Site in a using block and adds its columns there, starting from the site's Locations, Orders and
 * Documents lists.
 */
using System;
using Xunit;

namespace Tests
{
  /// <summary>The jobs of DESIGN.md, for each part, driven through the example site as a user does.</summary>
  public class JobTests
  {
    /// <summary>
    /// List ids are kept URL-encoded so they can go straight into a query string.
    /// </summary>
    private const string Orders = "%7B1a000000-0000-4000-8000-000000000002%7D";
    private const string Documents = "%7B1a000000-0000-4000-8000-000000000003%7D";
    /// <summary>
    /// These are the posted names of the column editor's controls, used both to fill them and to
    /// read them back.
    /// </summary>
    private const string TargetList = "Editor$DdlLookupFieldTargetList";
    private const string ShownColumn = "Editor$DdlLookupFieldTargetField";
    private const string ParentColumn = "Editor$DdlLookupFieldParentField";
    private const string Broadcast = "Editor$cbxBroadcastSelection";
    private const string MultipleValues = "Editor$cbxAllowMultiValue";
    private const string UnlimitedLength = "Editor$cbxUnlimitedLengthInDocLib";
    private const string SiteUrl = "Editor$TextLookupSharePointSite";

    /// <summary>
    /// The type names placed in the Type query value of the new-column page.
    /// </summary>
    public static TheoryData<string> Parts = new TheoryData<string> { "ConnectedLookupField", "ConnectedLookupField2010" };

    private static Page NewColumn(Site site, string type, string list = Orders)
    {
      return site.Open("Field.aspx?List=" + list + "&Type=" + type);
    }

    /// <summary>Adds a column of Locations' shown column to Orders; its internal name is its name.</summary>
    private static void AddColumn(Site site, string type, string name, string shown, string parent = "(None)", bool broadcast = false, bool required = false, bool multiple = false)
    {
      // Each flag is set whether true or false, so every checkbox ends in a known state. The
      // target list is left at its first entry, Locations.
      NewColumn(site, type).Set("ColumnName", name).Check("ColumnRequired", required).Choose(ShownColumn, shown)
        .Choose(ParentColumn, parent).Check(Broadcast, broadcast).Check(MultipleValues, multiple).Click("Ok");
    }

    /// <summary>The settings page of an Orders column shows what is stored: Locations, the shown column, parent, options and URL.</summary>
    private static Page Stored(Site site, string column, string shown, string parent, bool options, string url)
    {
      // An existing column is opened by its internal name, which AddColumn makes equal to its
      // display name.
      Page page = site.Open("Field.aspx?List=" + Orders + "&Field=" + column);
      Assert.Equal("Locations", page.Html.GetElementbyId("Editor_LabelLookupFieldTargetListTitle").InnerText);
      Assert.Equal(shown, page.SelectedText(ShownColumn));
      Assert.Equal(parent, page.SelectedText(ParentColumn));
      // One flag covers both broadcast and multiple values, because every caller sets the two
      // together.
      Assert.Equal(options, page.IsChecked(Broadcast));
      Assert.Equal(options, page.IsChecked(MultipleValues));
      // A missing value attribute reads as "", which is what a column saved without a URL expects.
      Assert.Equal(url, page.Element(SiteUrl).GetAttributeValue("value", ""));
      return page;
    }

    [Theory, MemberData(nameof(Parts))]
    public void AddAColumn(string type)
    {
      using (var site = new Site())
      {
        Page page = NewColumn(site, type);
        // Locations comes first and is selected by default. Its columns fill the shown-column
        // list, and the parent list has "(None)" in front.
        Assert.Equal(new[] { "Locations", "Orders", "Documents" }, page.Options(TargetList));
        Assert.Equal(new[] { "Title", "Country", "City" }, page.Options(ShownColumn));
        Assert.Equal(new[] { "(None)", "Title", "Country", "City" }, page.Options(ParentColumn));
        Assert.Equal("(None)", page.SelectedText(ParentColumn));

        // Choosing another list reloads both column lists from it. Orders has only Title.
        page = page.Choose(TargetList, "Orders");
        Assert.Equal(new[] { "Title" }, page.Options(ShownColumn));
        Assert.Equal(new[] { "(None)", "Title" }, page.Options(ParentColumn));

        // Locations is chosen again before the column is named, so the stored settings can be
        // checked against it.
        page.Choose(TargetList, "Locations").Set("ColumnName", "City").Choose(ShownColumn, "City").Choose(ParentColumn, "Country")
          .Check(Broadcast, true).Check(MultipleValues, true).Set(SiteUrl, site.Root).Click("Ok");

        Stored(site, "City", "City", "Country", true, site.Root);
      }
    }

    [Theory, MemberData(nameof(Parts))]
    public void ListsOfAnotherWeb(string type)
    {
      using (var site = new Site())
      {
        // A URL with no web behind it gives a message and leaves the target list on the current
        // web's lists.
        Page page = NewColumn(site, type).Set(SiteUrl, site.Root + "nowhere").Click("Editor$ButtonLookupSharePointSite");
        Assert.Equal("Invalid SharePoint site.", page.Html.GetElementbyId("Editor_LabelLookupSharePointSite").InnerText);
        Assert.Equal(new[] { "Locations", "Orders", "Documents" }, page.Options(TargetList));

        // Text that is not a URL fails differently, with a message containing "Invalid URI".
        page = page.Set(SiteUrl, "no address").Click("Editor$ButtonLookupSharePointSite");
        Assert.Contains("Invalid URI", page.Html.GetElementbyId("Editor_LabelLookupSharePointSite").InnerText);

        page = page.Set(SiteUrl, site.Root + "hr").Click("Editor$ButtonLookupSharePointSite");
        Assert.Equal(new[] { "Departments", "Employees" }, page.Options(TargetList));
        page = page.Choose(TargetList, "Employees");
        Assert.Equal(new[] { "Title", "Department" }, page.Options(ShownColumn));
        page.Set("ColumnName", "Department").Choose(ShownColumn, "Department").Click("Ok");

        // The new-item form offers the Department values of the other web's list. "(None)" comes
        // first because the column is not required.
        page = site.Open("Item.aspx?List=" + Orders + "&Mode=New");
        Assert.Equal(new[] { "(None)", "Finance", "Sales" }, page.Options("Field_Department"));

        // The settings page reports the other web's list as the stored target.
        page = site.Open("Field.aspx?List=" + Orders + "&Field=Department");
        Assert.Equal("Employees", page.Html.GetElementbyId("Editor_LabelLookupFieldTargetListTitle").InnerText);
        Assert.Equal("Department", page.SelectedText(ShownColumn));
      }
    }

    [Theory, MemberData(nameof(Parts))]
    public void ShownColumnThatIsAConnectedLookupTurnsOptionsOff(string type)
    {
      using (var site = new Site())
      {
        AddColumn(site, type, "Office", "Title");
        // Office is itself a connected lookup on Orders. A Documents column showing it must have
        // multiple values and unlimited length disabled.
        Page page = NewColumn(site, type, Documents).Choose(TargetList, "Orders").Choose(ShownColumn, "Office");
        Assert.True(page.IsDisabled(MultipleValues));
        Assert.True(page.IsDisabled(UnlimitedLength));

        // Switching the shown column back to a plain column enables both options again.
        page = page.Choose(ShownColumn, "Title");
        Assert.False(page.IsDisabled(MultipleValues));
        Assert.False(page.IsDisabled(UnlimitedLength));
      }
    }

    [Theory, MemberData(nameof(Parts))]
    public void EditAColumn(string type)
    {
      using (var site = new Site())
      {
        AddColumn(site, type, "Country", "Country", broadcast: true);
        AddColumn(site, type, "City", "City", "Country");
        // City starts with both options off and no URL. The chained edit then turns them on and
        // sets a URL.
        Stored(site, "City", "City", "Country", false, "")
          .Choose(ShownColumn, "Title").Check(Broadcast, true).Check(MultipleValues, true).Set(SiteUrl, site.Root).Click("Ok");

        // Only the URL changes here, so the second save must keep the shown column, parent and
        // options.
        Stored(site, "City", "Title", "Country", true, site.Root).Set(SiteUrl, site.Root + "hr").Click("Ok");
        Stored(site, "City", "Title", "Country", true, site.Root + "hr");

        // Documents holds a column of each type that counts related items.
        Page counting = site.Open("Field.aspx?List=" + Documents + "&Field=Count" + type);
        // Multiple values stays disabled both before and after an unchanged save of the counting
        // column.
        Assert.True(counting.IsDisabled(MultipleValues));
        counting.Click("Ok");
        Assert.True(site.Open("Field.aspx?List=" + Documents + "&Field=Count" + type).IsDisabled(MultipleValues));
      }
    }

    [Theory, MemberData(nameof(Parts))]
    public void NewItem(string type)
    {
      using (var site = new Site())
      {
        AddColumn(site, type, "Country", "Country", broadcast: true);
        AddColumn(site, type, "Town", "City", "Country", required: true);
        AddColumn(site, type, "Site", "Title", multiple: true);
        Page page = site.Open("Item.aspx?List=" + Orders + "&Mode=New");
        Assert.Equal(new[] { "(None)", "France", "Germany", "Spain" }, page.Options("Field_Country"));
        // The multi-value Site column has no "(None)" entry, so its first option is a real item.
        Assert.Equal("Berlin office", page.Options("Field_Site")[0]);
        // A required child whose parent is still unset shows no options at all.
        Assert.Empty(page.Options("Field_Town"));

        // Saving without Town is refused with the required-field message.
        page = page.Set("Text_Title", "Second order").Click("Save");
        Assert.Contains("You must specify a value for this required field.", page.Text);

        page = page.Choose("Field_Country", "Germany");
        // Once Germany is chosen, Town fills with that country's cities. There is no "(None)"
        // because Town is required.
        Assert.Equal(new[] { "Berlin", "Hamburg", "Munich" }, page.Options("Field_Town"));
        page = page.Choose("Field_Town", "Munich").Click("Save");
        // The saved item's text runs Title, Country, Town and Site values together.
        Assert.Contains("Second orderGermanyMunichBerlin office", page.Text);
      }
    }

    [Theory, MemberData(nameof(Parts))]
    public void CascadeOverTwoLevels(string type)
    {
      using (var site = new Site())
      {
        AddColumn(site, type, "Country", "Country", broadcast: true);
        AddColumn(site, type, "City", "City", "Country", broadcast: true);
        AddColumn(site, type, "Office", "Title", "City");
        Page page = site.Open("Item.aspx?List=" + Orders + "&Mode=New").Choose("Field_Country", "France");
        // City and Office both have broadcast on. Choosing a country filters City, and choosing a
        // city then filters Office.
        Assert.Equal(new[] { "(None)", "Bordeaux", "Lyon", "Paris" }, page.Options("Field_City"));

        page = page.Choose("Field_City", "Paris");
        Assert.Equal(new[] { "(None)", "Paris office", "Paris store" }, page.Options("Field_Office"));

        // Changing the top level resets City to "(None)" and leaves Office with only "(None)".
        page = page.Choose("Field_Country", "Germany");
        Assert.Equal(new[] { "(None)", "Berlin", "Hamburg", "Munich" }, page.Options("Field_City"));
        Assert.Equal("(None)", page.SelectedText("Field_City"));
        Assert.Equal(new[] { "(None)" }, page.Options("Field_Office"));
      }
    }

    [Theory, MemberData(nameof(Parts))]
    public void RequiredParentFiltersByItsFirstItem(string type)
    {
      using (var site = new Site())
      {
        AddColumn(site, type, "Country", "Country", broadcast: true, required: true);
        AddColumn(site, type, "City", "City", "Country");
        Page page = site.Open("Item.aspx?List=" + Orders + "&Mode=New");
        // A required parent preselects its first item, France, so City is filtered before the user
        // picks anything.
        Assert.Equal("France", page.SelectedText("Field_Country"));
        Assert.Equal(new[] { "(None)", "Bordeaux", "Lyon", "Paris" }, page.Options("Field_City"));
      }
    }

    [Theory, MemberData(nameof(Parts))]
    public void EditAndViewAnItem(string type)
    {
      using (var site = new Site())
      {
        AddColumn(site, type, "Country", "Country", broadcast: true);
        AddColumn(site, type, "City", "City", "Country");
        AddColumn(site, type, "Site", "Title", multiple: true);
        site.Open("Item.aspx?List=" + Orders + "&Mode=New").Choose("Field_Country", "France").Choose("Field_City", "Lyon")
          .Choose("Field_Site", "Paris office").Click("Save");

        // The item just saved is taken to have ID 2, after the one already in Orders.
        Page page = site.Open("Item.aspx?List=" + Orders + "&ID=2&Mode=Edit");
        Assert.Equal("France", page.SelectedText("Field_Country"));
        Assert.Equal("Lyon", page.SelectedText("Field_City"));
        Assert.Equal("Paris office", page.SelectedText("Field_Site"));

        // Changing Country in edit mode refilters City to Spain's single city.
        page = page.Choose("Field_Country", "Spain");
        Assert.Equal("Spain", page.SelectedText("Field_Country"));
        Assert.Equal(new[] { "(None)", "Madrid" }, page.Options("Field_City"));
        page.Choose("Field_City", "Madrid").Click("Save");

        // Display mode is read through the same control names, and shows the edited values.
        page = site.Open("Item.aspx?List=" + Orders + "&ID=2&Mode=Display");
        Assert.Equal("Spain", page.SelectedText("Field_Country"));
        Assert.Equal("Madrid", page.SelectedText("Field_City"));
      }
    }
  }
}
