/*
 * Two dashboard configuration pages follow the same pattern: on each load they run a permission
 * check for ManageSettings on the current user, then fill public DataTable fields through a loader
 * call. The tables are passed by ref, so the loader can assign them and the page can read them
 * after Page_Load. Neither page uses view state.
 */
namespace ASP {
    using System;
    using System.Data;
    using System.Web.Profile;
    using System.Web.SessionState;
    using System.Web.UI.WebControls;


    public class configuration_Dashboard_Default : LS.NoViewStatePage, IRequiresSessionState, IReadOnlySessionState {

        public DataTable Advancedsettings;

        public DataTable Pages;

        public DataTable Reportpages;

        protected DefaultProfile Profile {
            get {
                // An explicit cast, so a profile object of any other type throws
                // InvalidCastException.
                return (DefaultProfile)Context.Profile;
            }
        }

        protected global_asax ApplicationInstance {
            get {
                return (global_asax)Context.ApplicationInstance;
            }
        }

        protected void Page_Load(object sender, EventArgs e) {
            LS.User.Current().CheckRoleRedirect(LS.Enums.Permission.ManageSettings);
            // The ref arguments let Load replace all three fields at once.
            LS.CF.Dashboard.Load(ref Advancedsettings, ref Pages, ref Reportpages);
        }
    }
}
namespace ASP {
    using System;
    using System.Data;
    using System.Web.Profile;
    using System.Web.SessionState;
    using System.Web.UI.WebControls;


    /// <summary>
    /// Same shape as the previous page, but it holds a single Results table.
    /// </summary>
    public class configuration_Dashboard_Dashboardactions : LS.NoViewStatePage, IRequiresSessionState, IReadOnlySessionState {

        protected TextBox pagename;

        protected TextBox pageimage;

        public DataTable Results;

        protected DefaultProfile Profile {
            get {
                return (DefaultProfile)Context.Profile;
            }
        }

        protected global_asax ApplicationInstance {
            get {
                return (global_asax)Context.ApplicationInstance;
            }
        }

        protected void Page_Load(object sender, EventArgs e) {
            LS.User.Current().CheckRoleRedirect(LS.Enums.Permission.ManageSettings);
            // The check runs first, so the load comes after it.
            LS.CF.Dashboardactions.Load(ref Results);
        }
    }
}
