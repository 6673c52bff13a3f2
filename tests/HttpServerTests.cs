/*
 * Exercises HttpServer through MyHttpServer over real HTTP. Listen wires the server's event into a
 * queue and runs listen on its own thread, Post sends a body and retries until the listener
 * answers, and each test checks the status code and what was raised. Each test uses its own port.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http;
using System.Threading;
using HttpConnection;
using Xunit;

namespace Tests
{
    public class HttpServerTests
    {
        // Posts until the listener, started on its own thread, takes the request.
        public static HttpStatusCode Post(int port, string body)
        {
            using (HttpClient client = new HttpClient())
            {
                // Attempts 0 to 49 that fail are swallowed with a 200 ms sleep, about 10 s in all;
                // a failure at i = 50 fails the filter and propagates.
                for (int i = 0; ; i++)
                {
                    try
                    {
                        // .Result wraps a refused connection in AggregateException, which is what
                        // the retry catches.
                        return client.PostAsync("http://localhost:" + port + "/", new StringContent(body)).Result.StatusCode;
                    }
                    catch (System.AggregateException) when (i < 50)
                    {
                        Thread.Sleep(200);
                    }
                }
            }
        }

        private static BlockingCollection<object> Listen(HttpServer server, int port, out Thread listenThread)
        {
            BlockingCollection<object> messages = new BlockingCollection<object>();
            server.setport(port);
            // messages.Add fits the handler's one-object signature, so each raised message is
            // queued for TryTake.
            server.httpMessage += messages.Add;
            listenThread = new Thread(server.listen);
            listenThread.Start();
            return messages;
        }

        [Fact]
        public void PostedPlateIsRaisedAsANPRDataAndStopEndsListen()
        {
            HttpServer server = new MyHttpServer();
            BlockingCollection<object> messages = Listen(server, 51241, out Thread listenThread);

            Assert.Equal(HttpStatusCode.OK, Post(51241, "{\"plateText\":\"AB123\",\"datetime\":\"20261218T101010\",\"sensorProviderID\":\"localhost:admin:pw1\",\"channel\":\"2\"}"));
            // The event is raised on the listener thread after the response is closed, possibly
            // after Post has returned, hence the 5 s wait.
            Assert.True(messages.TryTake(out object message, 5000));
            ANPRData anprdata = Assert.IsType<ANPRData>(message);
            Assert.Equal("AB123", anprdata.plateText);
            Assert.Equal("20261218T101010", anprdata.datetime);
            Assert.Equal("localhost:admin:pw1", anprdata.sensorProviderID);
            Assert.Equal("2", anprdata.channel);

            server.stopListener();
            // Join returning shows that stopListener ended the blocked GetContext and listen
            // returned.
            Assert.True(listenThread.Join(5000));
        }

        [Fact]
        public void UnreadableBodyGets400AndRaisesNothing()
        {
            HttpServer server = new MyHttpServer();
            BlockingCollection<object> messages = Listen(server, 51242, out Thread listenThread);

            Assert.Equal(HttpStatusCode.BadRequest, Post(51242, "plate AB123"));
            // A second with nothing queued shows the 400 request raised no event.
            Assert.False(messages.TryTake(out object message, 1000));
            server.stopListener();
        }
    }
}
