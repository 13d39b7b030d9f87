using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Linq;
using System.Web;
using LS.DAL;
using LS.Enums;
using LS.Models.Assets;
using LS.Models.ViewModels;
using Mono.Data.Sqlite;

namespace LS.DAL
{
  /// <summary>
  /// Runs the console's SQL against the database of the "LS" connection string; values go in as
  /// the parameters @p0, @p1, ...
  /// </summary>
  public static class Database
  {
    public static DataTable Query(string sql, params object[] values)
    {
      using var connection = new SqliteConnection(ConfigurationManager.ConnectionStrings["LS"].ConnectionString);
      connection.Open();
      using var command = new SqliteCommand(sql, connection);
      for (var i = 0; i < values.Length; i++)
        command.Parameters.AddWithValue("@p" + i, values[i]);
      var table = new DataTable();
      using (var reader = command.ExecuteReader())
        table.Load(reader);
      return table;
    }
  }

  public class AssetRelationRepository
  {
    private const string Relations =
      "SELECT r.ParentAssetID, p.AssetName AS ParentName, r.ChildAssetID, c.AssetName AS ChildName, t.Name AS TypeName " +
      "FROM tblAssetRelations r JOIN tblAssets p ON p.AssetID = r.ParentAssetID JOIN tblAssets c ON c.AssetID = r.ChildAssetID " +
      "JOIN tblAssetRelationTypes t ON t.RelationTypeID = r.RelationTypeID WHERE ";

    /// <summary>
    /// The relations in which the asset is the child: the other side is its parent.
    /// </summary>
    public List<AssetRelation> GetParentRelations(int assetID) => GetRelations("r.ChildAssetID = @p0", assetID);

    public List<AssetRelation> GetChildRelations(int assetID) => GetRelations("r.ParentAssetID = @p0", assetID);

    /// <param name="includeInactive">Also relations that no longer hold.</param>
    /// <param name="username">Only this user's relations; empty for every user.</param>
    public List<AssetUserRelation> GetAssetUserRelations(int assetID, RelationType relationType, bool includeInactive, string username) =>
      Database.Query("SELECT u.Username, t.Name AS TypeName, u.Active FROM tblAssetUserRelations u " +
          "JOIN tblAssetRelationTypes t ON t.RelationTypeID = u.RelationTypeID WHERE u.AssetID = @p0 AND (@p1 = 0 OR t.Kind = @p1) " +
          "AND (@p2 OR u.Active = 1) AND (@p3 = '' OR u.Username = @p3) ORDER BY u.Username",
          assetID, (int) relationType, includeInactive, username ?? "").Rows.Cast<DataRow>()
        .Select(row => new AssetUserRelation { Username = (string) row["Username"], TypeName = (string) row["TypeName"], Active = Convert.ToBoolean(row["Active"]) })
        .ToList();

    public List<AssetRelationType> GetAssetRelationTypes(RelationType relationType) =>
      Database.Query("SELECT RelationTypeID, Name, Kind FROM tblAssetRelationTypes WHERE @p0 = 0 OR Kind = @p0 ORDER BY Name", (int) relationType)
        .Rows.Cast<DataRow>()
        .Select(row => new AssetRelationType { RelationTypeID = Convert.ToInt32(row["RelationTypeID"]), Name = (string) row["Name"], Kind = (RelationType) Convert.ToInt32(row["Kind"]) })
        .ToList();

    private static List<AssetRelation> GetRelations(string condition, int assetID) =>
      Database.Query(Relations + condition + " ORDER BY t.Name", assetID).Rows.Cast<DataRow>()
        .Select(row => new AssetRelation
        {
          ParentAssetID = Convert.ToInt32(row["ParentAssetID"]),
          ParentName = (string) row["ParentName"],
          ChildAssetID = Convert.ToInt32(row["ChildAssetID"]),
          ChildName = (string) row["ChildName"],
          TypeName = (string) row["TypeName"]
        })
        .ToList();
  }
}

namespace LS.Controllers
{
  public class AssetRelationController(AssetRelationRepository repository)
  {
    public List<AssetRelation> GetParentRelations(int assetID) => repository.GetParentRelations(assetID);

    public List<AssetRelation> GetChildRelations(int assetID) => repository.GetChildRelations(assetID);

    public List<AssetUserRelation> GetAssetUserRelations(int assetID, RelationType relationType, bool includeInactive, string username) =>
      repository.GetAssetUserRelations(assetID, relationType, includeInactive, username);

    public List<AssetRelationType> GetAssetRelationTypes(RelationType relationType) => repository.GetAssetRelationTypes(relationType);
  }
}

namespace LS.Models.Assets
{
  public class AssetRelation
  {
    public int ParentAssetID { get; set; }
    public string ParentName { get; set; }
    public int ChildAssetID { get; set; }
    public string ChildName { get; set; }
    public string TypeName { get; set; }
  }

  public class AssetUserRelation
  {
    public string Username { get; set; }
    public string TypeName { get; set; }
    public bool Active { get; set; }
  }

  public class AssetRelationType
  {
    public int RelationTypeID { get; set; }
    public string Name { get; set; }
    public RelationType Kind { get; set; }
  }
}

namespace LS.Models.ViewModels
{
  /// <summary>
  /// A report's title and result table; for an unknown report, no table and a message that says so.
  /// </summary>
  public class ReportLoadViewModel
  {
    public string Title { get; set; }
    public string Message { get; set; }
    public DataTable Results { get; set; }
  }
}

namespace LS.WS
{
  public static class Reportaspx
  {
    /// <summary>
    /// Runs the stored query of the report that the query string's "report" names.
    /// </summary>
    public static ReportLoadViewModel Report_Load(object sender, EventArgs e)
    {
      var name = HttpContext.Current.Request.QueryString["report"] ?? "";
      var report = Database.Query("SELECT Title, Query FROM tblReports WHERE ReportName = @p0", name);
      if (report.Rows.Count == 0)
        return new ReportLoadViewModel { Title = "Unknown report", Message = $"There is no report named '{name}'." };
      return new ReportLoadViewModel { Title = (string) report.Rows[0]["Title"], Results = Database.Query((string) report.Rows[0]["Query"]) };
    }
  }
}

namespace LS.CF
{
  public static class Dashboard
  {
    internal const string Pages = "SELECT PageID, PageName, PageImage FROM tblDashboardPages ORDER BY PageID";

    /// <summary>
    /// The dashboard's advanced settings, its pages, and the reports that can be placed on its pages.
    /// </summary>
    public static void Load(ref DataTable advancedsettings, ref DataTable pages, ref DataTable reportpages)
    {
      advancedsettings = Database.Query("SELECT Name, Value FROM tblDashboardSettings ORDER BY Name");
      pages = Database.Query(Pages);
      reportpages = Database.Query("SELECT ReportName, Title FROM tblReports WHERE Dashboard = 1 ORDER BY Title");
    }
  }

  public static class Dashboardactions
  {
    /// <summary>
    /// Adds the dashboard page that the form posted as pagename and pageimage; an empty name adds
    /// nothing. Results are the dashboard pages after it.
    /// </summary>
    public static void Load(ref DataTable results)
    {
      var form = HttpContext.Current.Request.Form;
      if (!string.IsNullOrWhiteSpace(form["pagename"]))
        Database.Query("INSERT INTO tblDashboardPages (PageName, PageImage) VALUES (@p0, @p1)", form["pagename"].Trim(), form["pageimage"] ?? "");
      results = Database.Query(Dashboard.Pages);
    }
  }
}
