/*
 * Runs a blocking HTTP listener on the prefix set by setport, serving one request at a time: the
 * subclass's handleRequest reads it and sets the status, the response is closed, and any non-null
 * result is raised as httpMessage. Call setport before listen; stopListener from another thread
 * ends the loop.
 */
using System;
using System.Net;

namespace HttpConnection
{
    public abstract class HttpServer
    {
        private HttpListener listener = new HttpListener();

        public delegate void httpMessageEventHandler(object eventargs);

        public event httpMessageEventHandler httpMessage;

        public void setport(int port)
        {
            this.listener.Prefixes.Add("http://+:" + port + "/");
        }

        public void listen()
        {
            this.listener.Start();
            while (this.listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = this.listener.GetContext();
                }
                catch (Exception)
                {
                    // stopListener() ends the wait
                    return;
                }
                object message = this.handleRequest(context);
                // The response is closed before subscribers run, so the client gets its answer
                // however long a handler takes.
                context.Response.Close();
                if (message != null)
                    this.httpMessage?.Invoke(message);
            }
        }

        public void stopListener()
        {
            this.listener.Close();
        }

        protected abstract object handleRequest(HttpListenerContext context);
    }
}
