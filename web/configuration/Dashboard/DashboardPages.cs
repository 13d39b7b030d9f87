namespace ASP {
    using System;
    using System.Data;
    using System.Security.Principal;
    using System.Web;
    using System.Web.Caching;
    using System.Web.Profile;
    using System.Web.Security;
    using System.Web.SessionState;
    using System.Web.UI;
    using System.Web.UI.HtmlControls;
    using System.Web.UI.WebControls;
    using System.Web.UI.WebControls.WebParts;
    
    
    /// <summary>
    /// Implements both session marker interfaces, so the page is given session state. The fields
    /// are public so the page markup can bind to them.
    /// </summary>
    public class configuration_Dashboard_Default : global::LS.NoViewStatePage, System.Web.SessionState.IRequiresSessionState, System.Web.SessionState.IReadOnlySessionState {
        
        public System.Data.DataTable Advancedsettings;
        
        public System.Data.DataTable Pages;
        
        public System.Data.DataTable Reportpages;
        
        protected System.Web.Profile.DefaultProfile Profile {
            get {
                return ((System.Web.Profile.DefaultProfile)(this.Context.Profile));
            }
        }
        
        protected global::ASP.global_asax ApplicationInstance {
            get {
                return ((global::ASP.global_asax)(this.Context.ApplicationInstance));
            }
        }
        
        protected void Page_Load(object sender, System.EventArgs e) {
                    // Runs before any data is loaded, so a user without the ManageSettings
                    // permission is redirected before the settings, dashboard pages or report
                    // pages are read.
                    global::LS.User.Current().CheckRoleRedirect(LS.Enums.Permission.ManageSettings);
                // The three tables are passed by ref so the loader can assign them. They start
                // null, so markup that reads them before this line sees null.
                global::LS.CF.Dashboard.Load(ref Advancedsettings, ref Pages, ref Reportpages);
                
        }
    }
}
namespace ASP {
    using System;
    using System.Data;
    using System.Security.Principal;
    using System.Web;
    using System.Web.Caching;
    using System.Web.Profile;
    using System.Web.Security;
    using System.Web.SessionState;
    using System.Web.UI;
    using System.Web.UI.HtmlControls;
    using System.Web.UI.WebControls;
    using System.Web.UI.WebControls.WebParts;
    
    
    /// <summary>
    /// The pagename and pageimage text boxes are declared here but not read in this code-behind.
    /// </summary>
    public class configuration_Dashboard_Dashboardactions : global::LS.NoViewStatePage, System.Web.SessionState.IRequiresSessionState, System.Web.SessionState.IReadOnlySessionState {
        
        protected System.Web.UI.WebControls.TextBox pagename;
        
        protected System.Web.UI.WebControls.TextBox pageimage;
        
        public System.Data.DataTable Results;
        
        protected System.Web.Profile.DefaultProfile Profile {
            get {
                return ((System.Web.Profile.DefaultProfile)(this.Context.Profile));
            }
        }
        
        protected global::ASP.global_asax ApplicationInstance {
            get {
                return ((global::ASP.global_asax)(this.Context.ApplicationInstance));
            }
        }
        
        protected void Page_Load(object sender, System.EventArgs e) {
                    global::LS.User.Current().CheckRoleRedirect(LS.Enums.Permission.ManageSettings);
                // Results is filled by ref after the permission check and stays null until this
                // call assigns it.
                global::LS.CF.Dashboardactions.Load(ref Results);
                
        }
    }
}
