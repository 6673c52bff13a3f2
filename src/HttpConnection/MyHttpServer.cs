/*
 * Turns each request's JSON body into ANPRData for HttpServer to raise, reading the whole body in
 * the request's declared encoding.
 */
using System;
using System.IO;
using System.Net;
using System.Web.Script.Serialization;

namespace HttpConnection
{
    public class MyHttpServer : HttpServer
    {
        // Reads the camera's JSON body; answers 400 and hands on nothing when it cannot be read.
        protected override object handleRequest(HttpListenerContext context)
        {
            ANPRData anprdata = null;
            try
            {
                using (StreamReader streamReader = new StreamReader(context.Request.InputStream, context.Request.ContentEncoding))
                {
                    anprdata = new JavaScriptSerializer().Deserialize<ANPRData>(streamReader.ReadToEnd());
                }
            }
            catch (Exception)
            {
            }
            // Any read or parse failure leaves anprdata null, so the client gets 400 and listen
            // raises nothing.
            context.Response.StatusCode = anprdata == null ? 400 : 200;
            return anprdata;
        }
    }
}
