/*
 * Gathers the caller's sign-in state, name and claims from the thread principal, plus every
 * request cookie, and serializes them into ResponseJson as one JSON object with the properties
 * LoginStatus, UserName, Claims and Cookies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Newtonsoft.Json;


namespace WPMobileProxy
{
    public partial class LoginSuccess : System.Web.UI.Page
    {
        public string LoginStatus { get; set; }
        public string UserName { get; set; }
        public List<ClaimDto> Claims { get; set; } = new List<ClaimDto>();
        public List<CookieDto> Cookies { get; set; } = new List<CookieDto>();
        public string ResponseJson { get; set; }
        
       

        protected void Page_Load(object sender, EventArgs e)
        {
            // A principal that is not a ClaimsPrincipal becomes null here and is reported as
            // failed, the same as an unauthenticated one; UserName then stays null and Claims
            // stays empty.
            ClaimsPrincipal claimPrincipal = (Thread.CurrentPrincipal as ClaimsPrincipal);
            if (claimPrincipal != null && claimPrincipal.Identity.IsAuthenticated)
            {
                LoginStatus = "success";
                UserName = claimPrincipal.Identity.Name;

                // Subject is the identity each claim belongs to, so UserName repeats that
                // identity's name on every claim.
                Claims.AddRange(claimPrincipal.Claims.Select(c => new ClaimDto {Type = c.Type, Value = c.Value, ValueType = c.ValueType, UserName = c.Subject.Name, Issuer = c.Issuer}));
                }
            else
            {
                LoginStatus = "failed";
            }

            // Cookies are listed whether or not sign-in succeeded; an incoming Cookie header
            // carries only name and value, so Domain is normally null here.
            for (var i = 0; i < Request.Cookies.Count; i++)
            {
                Cookies.Add(new CookieDto { Name = Request.Cookies[i].Name, Value = Request.Cookies[i].Value, Domain = Request.Cookies[i].Domain});
            }

            ResponseJson = JsonConvert.SerializeObject(new{LoginStatus, UserName, Claims, Cookies});
        }
    }

    public class CookieDto
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public string Domain { get; set; }
    }

    public class ClaimDto
    {
        public string Type { get; set; }
        public string Value { get; set; }
        public string ValueType { get; set; }
        public string UserName { get; set; }
        public string Issuer { get; set; }
    }
}
