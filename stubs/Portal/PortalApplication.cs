// Stand-in for the admin portal (a host program): the site's application, which routes
// /{controller}/{action} to the extension controllers in its bin and signs every request in as the
// portal's administrator. Mono's ASP.NET loses HttpContext.Current after an await, so each request
// runs its continuations with its own context restored.
using System;
using System.Security.Principal;
using System.Threading;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;

namespace Microsoft.WindowsAzurePack.Samples
{
    public class PortalApplication : HttpApplication
    {
        protected void Application_Start()
        {
            RouteTable.Routes.MapRoute("Extension", "{controller}/{action}");
        }

        protected void Application_AuthenticateRequest(object sender, EventArgs e)
        {
            Context.User = Thread.CurrentPrincipal = new GenericPrincipal(new GenericIdentity("portal-admin", "Portal"), new[] { "Administrator" });
        }

        protected void Application_PostMapRequestHandler(object sender, EventArgs e)
        {
            var handler = Context.Handler as IHttpAsyncHandler;
            if (handler != null)
            {
                Context.Handler = new RequestContextHandler(handler);
            }
        }

        /// <summary>
        /// Starts the handler with the request's synchronization context, which no thread keeps
        /// afterwards.
        /// </summary>
        private class RequestContextHandler : IHttpAsyncHandler
        {
            private readonly IHttpAsyncHandler inner;

            public RequestContextHandler(IHttpAsyncHandler inner)
            {
                this.inner = inner;
            }

            public bool IsReusable
            {
                get { return false; }
            }

            public IAsyncResult BeginProcessRequest(HttpContext context, AsyncCallback callback, object extraData)
            {
                var prior = SynchronizationContext.Current;
                SynchronizationContext.SetSynchronizationContext(new RequestSynchronizationContext(context));
                try
                {
                    return inner.BeginProcessRequest(context, callback, extraData);
                }
                finally
                {
                    SynchronizationContext.SetSynchronizationContext(prior);
                }
            }

            public void EndProcessRequest(IAsyncResult result)
            {
                inner.EndProcessRequest(result);
            }

            public void ProcessRequest(HttpContext context)
            {
                EndProcessRequest(BeginProcessRequest(context, null, null));
            }
        }

        private class RequestSynchronizationContext : SynchronizationContext
        {
            private readonly HttpContext context;

            public RequestSynchronizationContext(HttpContext context)
            {
                this.context = context;
            }

            public override void Post(SendOrPostCallback callback, object state)
            {
                // Unlike ASP.NET's own request context, which runs one request's callbacks one at
                // a time, Post here queues each callback to the thread pool, so continuations of
                // one request can run at the same time.
                ThreadPool.QueueUserWorkItem(_ => Send(callback, state));
            }

            public override void Send(SendOrPostCallback callback, object state)
            {
                var prior = SynchronizationContext.Current;
                HttpContext.Current = context;
                SetSynchronizationContext(this);
                try
                {
                    callback(state);
                }
                finally
                {
                    SetSynchronizationContext(prior);
                }
            }

            public override SynchronizationContext CreateCopy()
            {
                return this;
            }
        }
    }
}
