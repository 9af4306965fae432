/*
 * Holds mutable static defaults for the site name, subnet mask, site code and OS list that each
 * iDRAC discovery record is built with.
 */
using System.Management;
using System.Security.Principal;
using System.Security.Permissions;
using System.Security.AccessControl;

namespace SCCM_Integration
{
    public class Defaults
    {
        public Defaults()
        {

        }

        public static string SiteName = "Provisioner";
        public static string[] SubNet = { "255.255.255.0" };
        public static string SiteCode = "";
        public static string[] OSNames = { "Windows 2003" };
    }
}
