/*
 * Requests console pages over HTTP and checks the HTML they return, then calls the asset relation
 * controller directly against the seeded test database. Every page test goes through Open, which
 * leaves redirects unfollowed so that a permission check's 302 and its Location stay visible. The
 * assertions match exact markup and seed values, so changing a page's HTML or a seed row breaks
 * them.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using LS.Controllers;
using LS.DAL;
using LS.Enums;
using Xunit;

namespace Tests;

/// <summary>
/// The console's pages as a browser opens them, through nginx on 127.0.0.1:8080 (web/start, which
/// .ci/run starts), signed in as admin (every permission) or guest (none).
/// </summary>
public class ConsoleTests
{
  /// <summary>
  /// Gives back the status code, the Location header (null when the answer has none) and the body.
  /// With redirects off, HttpWebRequest returns a 3xx answer as it is, but a 4xx or 5xx status
  /// still throws WebException out of this method.
  /// </summary>
  private static (int Status, string Location, string Body) Open(string user, string path, string form = null)
  {
    var request = (HttpWebRequest) WebRequest.Create("http://127.0.0.1:8080/" + path);
    request.AllowAutoRedirect = false;
    // The user name doubles as the password, so guest signs in as guest:guest.
    request.Headers[HttpRequestHeader.Authorization] = "Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes(user + ":" + user));
    if (form != null)
    {
      request.Method = "POST";
      request.ContentType = "application/x-www-form-urlencoded";
      // Disposing the writer at the end of this block flushes and closes the request stream before
      // GetResponse sends the request.
      using var writer = new StreamWriter(request.GetRequestStream());
      writer.Write(form);
    }
    using var response = (HttpWebResponse) request.GetResponse();
    return ((int) response.StatusCode, response.Headers["Location"], new StreamReader(response.GetResponseStream()).ReadToEnd());
  }

  [Theory]
  [InlineData("reporttest.aspx?report=assets")]
  [InlineData("configuration/Dashboard/Default.aspx")]
  [InlineData("configuration/Dashboard/Dashboardactions.aspx")]
  [InlineData("Asset/Relations/EditRelations.aspx?AssetID=2")]
  public void AUserWithoutThePermissionIsSentToAccessDenied(string path)
  {
    var page = Open("guest", path);
    Assert.Equal(302, page.Status);
    Assert.Equal("/accessdenied.aspx", page.Location);
  }

  [Fact]
  public void ReportShowsItsRowsOrSaysItIsUnknown()
  {
    var report = Open("admin", "reporttest.aspx?report=assets").Body;
    Assert.Contains("<h1>All assets</h1>", report);
    Assert.Contains("<td>SRV-FILE</td><td>192.0.2.10</td><td>File server</td>", report);
    // An unknown report name is echoed HTML-encoded, its quotes as &#39;, and no table is drawn.
    var unknown = Open("admin", "reporttest.aspx?report=nosuchreport").Body;
    Assert.Contains("There is no report named &#39;nosuchreport&#39;.", unknown);
    Assert.DoesNotContain("<table", unknown);
  }

  [Fact]
  public void DashboardShowsItsTablesAndAPageAddedOnTheActionsPage()
  {
    // A fresh GUID in the name keeps the rows checked below from matching one added by an earlier
    // run.
    var name = "Page " + Guid.NewGuid().ToString("N");
    var actions = Open("admin", "configuration/Dashboard/Dashboardactions.aspx").Body;
    // Both POSTs send an empty view state and the event validation token scraped from the GET; if
    // the pattern finds no such field, an empty token is sent.
    var validation = "&__VIEWSTATE=&__EVENTVALIDATION=" + Uri.EscapeDataString(Regex.Match(actions, "id=\"__EVENTVALIDATION\" value=\"([^\"]*)\"").Groups[1].Value);
    Assert.Contains($"<td>{name}</td><td>pie.png</td>", Open("admin", "configuration/Dashboard/Dashboardactions.aspx", $"pagename={name}&pageimage=pie.png" + validation).Body);
    // In a form body + decodes to a space, so this posts a blank name, which must be refused
    // without adding a row.
    var refused = Open("admin", "configuration/Dashboard/Dashboardactions.aspx", "pagename=+&pageimage=empty.png" + validation).Body;
    Assert.Contains("A page needs a name: nothing was added.", refused);
    Assert.DoesNotContain("<td>empty.png</td>", refused);
    var dashboard = Open("admin", "configuration/Dashboard/Default.aspx").Body;
    Assert.Contains("<td>RefreshSeconds</td><td>300</td>", dashboard);
    Assert.Contains($"<td>{name}</td>", dashboard);
    Assert.Contains("<td>assets</td><td>All assets</td>", dashboard);
    Assert.DoesNotContain("<td>unseen</td>", dashboard);
  }

  [Fact]
  public void EditRelationsShowsTheAssetsRelationsAndAlwaysTheTypes()
  {
    var relations = Open("admin", "Asset/Relations/EditRelations.aspx?AssetID=2").Body;
    Assert.Contains("<li>SW-CORE (Connected to)</li>", relations);
    Assert.Contains("<li>SRV-VM (Hosts)</li>", relations);
    Assert.Contains("<li>jdoe (Used by, inactive)</li>", relations);
    // A non-numeric AssetID shows no relations, yet the relation type list is still drawn, ending
    // in Connected to and then Hosts.
    var noAsset = Open("admin", "Asset/Relations/EditRelations.aspx?AssetID=x").Body;
    Assert.DoesNotContain("SW-CORE", noAsset);
    Assert.Contains("<li>Connected to</li><li>Hosts</li></ul>", noAsset);
  }
}

/// <summary>
/// The relation rules against the test database's seed rows.
/// </summary>
public class AssetRelationTests
{
  private readonly AssetRelationController controller = new(new AssetRelationRepository());

  public AssetRelationTests()
  {
    // Runs a query only to make TestDatabase create the database before any controller call reads
    // it.
    TestDatabase.Scalar("SELECT 1", "");
  }

  [Fact]
  public void ParentsAndChildrenComeFromTheOtherSideOfEachRelation()
  {
    Assert.Equal("SW-CORE", Assert.Single(controller.GetParentRelations(2)).ParentName);
    Assert.Equal("SRV-VM", Assert.Single(controller.GetChildRelations(2)).ChildName);
    Assert.Empty(controller.GetParentRelations(1));
  }

  /// <summary>
  /// Asset 2 with every type gives both users; without inactive relations jdoe drops out, a user
  /// name filter keeps only that user, and the Asset type returns no user relations.
  /// </summary>
  [Theory]
  [InlineData(RelationType.All, true, "", "admin jdoe")]
  [InlineData(RelationType.All, false, "", "admin")]
  [InlineData(RelationType.All, true, "jdoe", "jdoe")]
  [InlineData(RelationType.Asset, true, "", "")]
  public void UserRelationsHonourTheTypeAndFilters(RelationType relationType, bool includeInactive, string username, string users)
  {
    var relations = controller.GetAssetUserRelations(2, relationType, includeInactive, username);
    Assert.Equal(users, string.Join(" ", relations.ConvertAll(relation => relation.Username)));
  }

  [Theory]
  [InlineData(RelationType.All, "Connected to, Hosts, Managed by, Used by")]
  [InlineData(RelationType.Asset, "Connected to, Hosts")]
  [InlineData(RelationType.User, "Managed by, Used by")]
  public void RelationTypesFilterByKind(RelationType relationType, string types)
  {
    Assert.Equal(types, string.Join(", ", controller.GetAssetRelationTypes(relationType).ConvertAll(type => type.Name)));
  }
}
