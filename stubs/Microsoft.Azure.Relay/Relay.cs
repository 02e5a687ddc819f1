// Stand-in for the Azure Relay client (Microsoft.Azure.Relay), which is not served for .NET Framework,
// with only the members the connector calls. No relay service is reached: the listener takes the
// relayed HTTP requests itself with System.Net.HttpListener at http://host:port/path/ of the endpoint
// and hands them to RequestHandler one at a time, in arrival order.
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.Azure.Relay
{
    public class TokenProvider
    {
        public static TokenProvider CreateSharedAccessSignatureTokenProvider(string keyName, string sharedAccessKey)
        {
            return new TokenProvider();
        }
    }

    public class HybridConnectionListener
    {
        private readonly HttpListener httpListener = new HttpListener();

        public event EventHandler Connecting;
        public event EventHandler Online;
        public event EventHandler Offline;

        public Action<RelayedHttpListenerContext> RequestHandler { get; set; }

        public HybridConnectionListener(Uri address, TokenProvider tokenProvider)
        {
            httpListener.Prefixes.Add("http://" + address.Host + ":" + address.Port + address.AbsolutePath.TrimEnd('/') + "/");
        }

        // opens in the background, as the relay client does: a failure comes back in the task
        public Task OpenAsync()
        {
            return Task.Run(() =>
            {
                Connecting?.Invoke(this, EventArgs.Empty);
                httpListener.Start();
                Online?.Invoke(this, EventArgs.Empty);

                // a background thread, so that the listening does not keep the process alive once the service stops
                new Thread(() =>
                {
                    while (httpListener.IsListening)
                    {
                        RequestHandler(new RelayedHttpListenerContext(httpListener.GetContext()));
                    }
                    Offline?.Invoke(this, EventArgs.Empty);
                }) { IsBackground = true }.Start();
            });
        }
    }

    public class RelayedHttpListenerContext
    {
        public RelayedHttpListenerContext(HttpListenerContext context)
        {
            Request = new RelayedHttpListenerRequest { InputStream = context.Request.InputStream };
            Response = new RelayedHttpListenerResponse(context.Response);
        }

        public RelayedHttpListenerRequest Request { get; }

        public RelayedHttpListenerResponse Response { get; }
    }

    public class RelayedHttpListenerRequest
    {
        public Stream InputStream { get; internal set; }
    }

    public class RelayedHttpListenerResponse
    {
        private readonly HttpListenerResponse response;

        internal RelayedHttpListenerResponse(HttpListenerResponse response)
        {
            this.response = response;
        }

        public HttpStatusCode StatusCode
        {
            get { return (HttpStatusCode)response.StatusCode; }
            set { response.StatusCode = (int)value; }
        }

        public string StatusDescription
        {
            get { return response.StatusDescription; }
            set { response.StatusDescription = value; }
        }

        public Stream OutputStream => response.OutputStream;

        public void Close()
        {
            response.Close();
        }
    }
}
