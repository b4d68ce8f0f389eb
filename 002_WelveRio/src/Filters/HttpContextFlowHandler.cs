using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace WelveRio.Filters
{
    /// <summary>
    /// Keeps HttpContext.Current set in the code an action runs after an await. Under Mono's
    /// System.Web the current context is a per-thread call context value that the execution context
    /// an await resumes in does not carry, so the actions, helpers and filters that read
    /// HttpContext.Current after an await (the client address, the user id, the error messages)
    /// would find none. Below this handler the awaits resume through a synchronization context that
    /// sets the request's HttpContext on the resuming thread, and the execution context is not
    /// captured by those awaits (it would hide the value again when the continuation runs).
    /// </summary>
    public class HttpContextFlowHandler : DelegatingHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            HttpContext context = HttpContext.Current;
            if (context == null)
            {
                return base.SendAsync(request, cancellationToken);
            }

            SynchronizationContext previous = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(new HttpContextSynchronizationContext(context));
            AsyncFlowControl flow = ExecutionContext.SuppressFlow();
            try
            {
                return base.SendAsync(request, cancellationToken);
            }
            finally
            {
                flow.Undo();
                SynchronizationContext.SetSynchronizationContext(previous);
            }
        }

        private sealed class HttpContextSynchronizationContext : SynchronizationContext
        {
            private readonly HttpContext context;

            public HttpContextSynchronizationContext(HttpContext context)
            {
                this.context = context;
            }

            public override void Post(SendOrPostCallback callback, object state)
            {
                ThreadPool.UnsafeQueueUserWorkItem(_ => Run(callback, state), null);
            }

            public override void Send(SendOrPostCallback callback, object state)
            {
                Run(callback, state);
            }

            public override SynchronizationContext CreateCopy()
            {
                return this;
            }

            private void Run(SendOrPostCallback callback, object state)
            {
                HttpContext previousContext = HttpContext.Current;
                SynchronizationContext previous = Current;
                HttpContext.Current = context;
                SetSynchronizationContext(this);
                bool suppress = !ExecutionContext.IsFlowSuppressed();
                AsyncFlowControl flow = suppress ? ExecutionContext.SuppressFlow() : default(AsyncFlowControl);
                try
                {
                    callback(state);
                }
                finally
                {
                    if (suppress)
                    {
                        flow.Undo();
                    }
                    SetSynchronizationContext(previous);
                    HttpContext.Current = previousContext;
                }
            }
        }
    }
}
