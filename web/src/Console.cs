using System.Data;
using System.Text;
using System.Web;
using System.Web.UI;
using LS.DAL;
using LS.Enums;

namespace ASP
{
  /// <summary>
  /// The console's application class; Global.asax names it.
  /// </summary>
  public class global_asax : HttpApplication
  {
  }
}

namespace LS.Enums
{
  public enum Permission { ReportExecute, ManageSettings, EditAsset }

  /// <summary>
  /// The kinds of relation types (tblAssetRelationTypes.Kind): between assets, or between an asset and a user.
  /// </summary>
  public enum RelationType { All, Asset, User }
}

namespace LS
{
  /// <summary>
  /// The base of every console page: it keeps no view state, so none is written to the page or read back.
  /// </summary>
  public class NoViewStatePage : Page
  {
    protected override void SavePageStateToPersistenceMedium(object state)
    {
    }

    protected override object LoadPageStateFromPersistenceMedium() => null;

    /// <summary>
    /// A table's columns and rows as an HTML table, every value encoded.
    /// </summary>
    public static string Html(DataTable table)
    {
      var html = new StringBuilder("<table border=\"1\"><tr>");
      foreach (DataColumn column in table.Columns)
        html.Append("<th>").Append(HttpUtility.HtmlEncode(column.ColumnName)).Append("</th>");
      foreach (DataRow row in table.Rows)
      {
        html.Append("</tr><tr>");
        foreach (var value in row.ItemArray)
          html.Append("<td>").Append(HttpUtility.HtmlEncode(value)).Append("</td>");
      }
      return html.Append("</tr></table>").ToString();
    }
  }

  /// <summary>
  /// The signed-in user: the name that the host passes as REMOTE_USER, with the permissions that
  /// tblUserPermissions grants it.
  /// </summary>
  public class User
  {
    private readonly string name;

    private User(string name)
    {
      this.name = name;
    }

    public static User Current() => new(HttpContext.Current.Request.ServerVariables["REMOTE_USER"]);

    /// <summary>
    /// Sends a user without the permission to the access-denied page. The redirect ends the
    /// request, so nothing after this call runs.
    /// </summary>
    public void CheckRoleRedirect(Permission permission)
    {
      if (Database.Query("SELECT 1 FROM tblUserPermissions WHERE Username = @p0 AND Permission = @p1", name ?? "", permission.ToString()).Rows.Count == 0)
        HttpContext.Current.Response.Redirect("~/accessdenied.aspx", true);
    }
  }
}
