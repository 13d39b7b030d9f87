/*
 * Web page that checks the current user for the ReportExecute permission on load, then fills its
 * public view model from a shared report loader.
 */
using LS;
using LS.Enums;
using LS.WS;
using System;
using System.Web.Profile;

public partial class reporttest : NoViewStatePage
{
    public LS.Models.ViewModels.ReportLoadViewModel ViewModel;

    protected DefaultProfile Profile => (DefaultProfile)Context.Profile;
    protected ASP.global_asax ApplicationInstance => (ASP.global_asax)Context.ApplicationInstance;

    protected void Page_Load(object sender, EventArgs e)
    {
        // The permission check runs before the report is loaded.
        LS.User.Current().CheckRoleRedirect(Permission.ReportExecute);
        // The page's own event arguments are passed through unchanged.
        ViewModel = Reportaspx.Report_Load(sender, e);
    }
}
