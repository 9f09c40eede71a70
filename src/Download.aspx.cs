/*
 * Streams an attachment fetched through OTGMainService straight to the browser, typed by the
 * ContentType query value or as JPEG when that value is blank.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace WPMobileProxy
{
    public partial class Download : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            Security xSecurity = new Security();
            xSecurity.InitOTGMain();
            // Only a supplied content type also adds an attachment disposition named by FileName;
            // the JPEG default sends none.
            if(string.IsNullOrWhiteSpace(Request.QueryString["ContentType"]))
                Response.ContentType = "image/jpeg";
            else
            {
                Response.ContentType = Request.QueryString["ContentType"];
                Response.AppendHeader("content-disposition", "attachment;filename=\"" + Request.QueryString["FileName"] + "\"");
            }
            Response.BinaryWrite(xSecurity.OTGMainService.GetAttachment(Request.QueryString["PELDELINCompanyKey"], Request.QueryString["Value"]));
            Response.Flush();
            Response.End();
        }
    }
}
