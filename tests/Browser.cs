/*
 * Starts the example site as a child process on a free loopback port, waits until it answers, and
 * drives it as a browser would. Each Page parses the returned HTML and collects the values its
 * form would post. Set, Check, Choose and Click change those values, and a Click, or a Choose on
 * an auto-postback drop-down, posts them to the form's action, giving the next Page. Site must be
 * disposed to stop the process.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using HtmlAgilityPack;

namespace Tests
{
  /// <summary>The example site, started by example/run on a free loopback port, with fresh content.</summary>
  public sealed class Site : IDisposable
  {
    private readonly Process _run;
    public readonly string Root;

    public Site()
    {
      // Port 0 makes the system pick a free port; the listener is stopped at once so that the site
      // can bind that port.
      var listener = new TcpListener(IPAddress.Loopback, 0);
      listener.Start();
      int port = ((IPEndPoint)listener.LocalEndpoint).Port;
      listener.Stop();
      // Walks up from the test's base directory to the first folder holding example/run; trimming
      // the slash makes GetDirectoryName yield the parent.
      string dir = AppDomain.CurrentDomain.BaseDirectory;
      while (!File.Exists(Path.Combine(dir, "example", "run"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'));
      // exec makes the started bash become the run script, so _run.Id is the process that Dispose
      // signals; the script path and port arrive as $0 and $1.
      _run = Process.Start(new ProcessStartInfo("bash", "-c 'exec \"$0\" \"$1\" >/dev/null 2>&1' " + Path.Combine(dir, "example", "run") + " " + port) { UseShellExecute = false });
      Root = "http://127.0.0.1:" + port + "/";
      // Retries every 200 ms while the site refuses connections. After 300 retries, about a
      // minute, the filter fails and the WebException leaves the constructor.
      for (int tries = 0; ; tries++)
      {
        try { Open(""); return; }
        catch (WebException) when (tries < 300) { Thread.Sleep(200); }
      }
    }

    public Page Open(string url)
    {
      // A new WebClient per request keeps no cookies, so state carries over only in posted form
      // values.
      using (var client = new WebClient { Encoding = Encoding.UTF8 })
        return new Page(this, client.DownloadString(Root + url));
    }

    internal Page Post(string url, NameValueCollection values)
    {
      using (var client = new WebClient { Encoding = Encoding.UTF8 })
        return new Page(this, Encoding.UTF8.GetString(client.UploadValues(Root + url, values)));
    }

    public void Dispose()
    {
      // Sends SIGTERM, then waits at most 10 seconds for the script to exit.
      Process.Start("kill", "-TERM " + _run.Id).WaitForExit();
      _run.WaitForExit(10000);
    }
  }

  /// <summary>A page as a browser holds it: its HTML and its form's values, posted back on a click or a change.</summary>
  public sealed class Page
  {
    private readonly Site _site;
    private readonly HtmlNode _form;
    private readonly Dictionary<string, string> _values = new Dictionary<string, string>();
    public readonly HtmlDocument Html = new HtmlDocument();

    internal Page(Site site, string html)
    {
      _site = site;
      Html.LoadHtml(html);
      _form = Html.DocumentNode.SelectSingleNode("//form");
      if (_form == null) return;
      foreach (HtmlNode input in _form.Descendants("input").Where(Enabled))
      {
        string type = input.GetAttributeValue("type", "text");
        // A checkbox counts only when checked, posting "on" when it has no value. Submit buttons
        // are left out because Submit posts only the clicked one; hidden inputs are kept.
        if (type == "checkbox" ? input.Attributes["checked"] != null : type != "submit")
          _values[input.GetAttributeValue("name", "")] = WebUtility.HtmlDecode(input.GetAttributeValue("value", type == "checkbox" ? "on" : ""));
      }
      foreach (HtmlNode select in _form.Descendants("select").Where(Enabled))
      {
        // Uses the selected option, else the first, as a browser posts; a select with no options
        // posts nothing.
        HtmlNode option = Selected(select);
        if (option != null) _values[select.GetAttributeValue("name", "")] = WebUtility.HtmlDecode(option.GetAttributeValue("value", ""));
      }
    }

    public string Text { get { return WebUtility.HtmlDecode(Html.DocumentNode.InnerText); } }

    private static bool Enabled(HtmlNode node)
    {
      return node.Attributes["disabled"] == null && node.Attributes["name"] != null;
    }

    private static HtmlNode Selected(HtmlNode select)
    {
      return select.Descendants("option").FirstOrDefault(o => o.Attributes["selected"] != null) ?? select.Descendants("option").FirstOrDefault();
    }

    /// <summary>The element whose name is that, or starts with it and "$" (a column's control).</summary>
    public HtmlNode Element(string name)
    {
      // First throws InvalidOperationException when no element matches.
      return Html.DocumentNode.Descendants().First(e => e.GetAttributeValue("name", "") == name || e.GetAttributeValue("name", "").StartsWith(name + "$"));
    }

    public string[] Options(string select)
    {
      return Element(select).Descendants("option").Select(o => WebUtility.HtmlDecode(o.InnerText)).ToArray();
    }

    public string SelectedText(string select)
    {
      HtmlNode option = Selected(Element(select));
      return option == null ? null : WebUtility.HtmlDecode(option.InnerText);
    }

    public bool IsChecked(string checkbox)
    {
      return Element(checkbox).Attributes["checked"] != null;
    }

    public bool IsDisabled(string name)
    {
      return Element(name).Attributes["disabled"] != null;
    }

    public Page Set(string name, string value)
    {
      _values[name] = value;
      return this;
    }

    public Page Check(string checkbox, bool check)
    {
      // Removing the key mirrors a browser, which omits an unchecked box.
      if (check) _values[checkbox] = "on";
      else _values.Remove(checkbox);
      return this;
    }

    /// <summary>Chooses the option of that text, as a user does; a drop-down that posts back does so.</summary>
    public Page Choose(string select, string optionText)
    {
      HtmlNode element = Element(select);
      HtmlNode option = element.Descendants("option").Single(o => WebUtility.HtmlDecode(o.InnerText) == optionText);
      Set(element.GetAttributeValue("name", ""), WebUtility.HtmlDecode(option.GetAttributeValue("value", "")));
      // An onchange that calls __doPostBack marks an ASP.NET auto-postback, so the post names the
      // select in __EVENTTARGET.
      return element.GetAttributeValue("onchange", "").Contains("__doPostBack") ? Submit("__EVENTTARGET", element.GetAttributeValue("name", "")) : this;
    }

    public Page Click(string button)
    {
      HtmlNode element = Element(button);
      return Submit(element.GetAttributeValue("name", ""), element.GetAttributeValue("value", ""));
    }

    private Page Submit(string name, string value)
    {
      var values = new NameValueCollection();
      foreach (KeyValuePair<string, string> pair in _values) values[pair.Key] = pair.Value;
      // Set last, so the button or event target overrides a same-named form value.
      values[name] = value;
      // The action is decoded from its HTML form and appended to Root, so it must be relative to
      // the site root.
      return _site.Post(WebUtility.HtmlDecode(_form.GetAttributeValue("action", "")), values);
    }
  }
}
