/*
 * Starts the web application and checks every request with HTTP Basic authentication.
 * Application_Start sets up Web API, the global MVC filters and the shared subscription store.
 * Application_AuthenticateRequest then runs on each request: it compares the Authorization header
 * with the Username and Password app settings, throws UnauthorizedAccessException on any mismatch,
 * and sets Context.User when they match.
 */
using System;
using System.Configuration;
using System.Text;
using System.Web;
using System.Web.Http;
using System.Web.Mvc;
using System.Web.Routing;
using Microsoft.WindowsAzure.Server.Common;

namespace SelbeLix.Api
{
    public class SelbeLixApi : HttpApplication
    {
        protected void Application_Start()
        {
            WebApiConfig.Register(System.Web.Http.GlobalConfiguration.Configuration);
            FilterConfig.RegisterGlobalFilters(GlobalFilters.Filters);
            // Reading FileDataStore.Data here creates the single store, and so loads its protected
            // file, at startup rather than on the first API call.
            Application.Add(@"FileDataStore", SelbeLix.WAP.AzureConnect.Api.FileDataStore.Data);
        }

        protected void Application_AuthenticateRequest(object sender, EventArgs e)
        {
            var username = ConfigurationManager.AppSettings["Username"];
            var password = ConfigurationManager.AppSettings["Password"];

            string authHeader = Request.Headers["Authorization"];
            if (string.IsNullOrEmpty(authHeader))
            {
                throw new UnauthorizedAccessException(@"Access Denied :: Auth header empty");
            }

        // A limit of two parts keeps the whole encoded credential in the second part, and a bare
        // "Basic" with nothing after it gives one part and is rejected below.
        var authHeaderVal = authHeader.Split(new[] { ' ' }, 2);

            // RFC 2617 sec 1.2, "scheme" name is case-insensitive
            if (authHeaderVal.Length != 2 || !string.Equals(authHeaderVal[0], @"Basic", StringComparison.InvariantCultureIgnoreCase))
            {
                throw new UnauthorizedAccessException(@"Access Denied :: Invalid Header");
            }

            authHeader = authHeader.Split(new[] { ' ' })[1];
            // The decoded text splits at its first colon only, so a password may contain ':'; with
            // no colon at all, credentials[1] throws.
            var credentials = Encoding.ASCII.GetString(Convert.FromBase64String(authHeader)).Split(new[] { ':' }, 2);
            if (credentials == null)
            {
                throw new UnauthorizedAccessException(@"Access Denied :: No credentials found");
            }

            var requestUsername = credentials[0];
            var requestPassword = credentials[1];

            // The user name is matched without regard to case, while the plain request password
            // goes to SecurityHelper.ValidateHash with the configured Password setting as the
            // value to check against.
            if (!String.Equals(username, requestUsername, StringComparison.OrdinalIgnoreCase) || !SecurityHelper.ValidateHash(requestPassword, password))
            {
                throw new UnauthorizedAccessException(@"Access Denied - Username password didn't match");
            }

            // The audit log names the request's user.
            Context.User = new System.Security.Principal.GenericPrincipal(new System.Security.Principal.GenericIdentity(requestUsername, "Basic"), new string[0]);
        }
    }
}
