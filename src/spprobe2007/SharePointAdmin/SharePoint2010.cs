/*
 * Declares an empty SharePoint2010 class whose only member is a parameterless constructor that
 * does nothing.
 */
using System.Data.SqlClient;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using System.Security;
using System.Security.Permissions;
using System.Web;
namespace SharePointAdmin
{
    public class SharePoint2010
    {
        public SharePoint2010()
        {
        }
    }
}
