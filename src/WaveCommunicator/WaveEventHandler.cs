/*
 * Wraps HTTP calls to a Wave server's ec2 and api endpoints. InitializeHandler must run first,
 * because it builds the shared static HttpClient with digest credentials and the https base
 * address that every relative request path depends on. Each request method sets TLS 1.2, sends a
 * GET or POST, and parses the JSON reply with JavaScriptSerializer. Failures become a false, empty
 * or unchanged result, and several methods also report them through the WaveLogMessage event.
 * Fetched cameras are cached in deviceList, which deviceName fills on demand and searches by id.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace WaveCommunicator
{
    /// <summary>
    /// Holds one camera from the getCamerasEx array, with properties set from the matching JSON
    /// keys of each element.
    /// </summary>
    public class WaveDevices
    {
        public string name { get; set; }
        public string id { get; set; }
        public string url { get; set; }
        public string logicalId { get; set; }
    }

    public class WaveEventHandler
    {
        /// <summary>
        /// Gets ":7001" appended by InitializeHandler when it has no colon, so it always carries a
        /// port once initialized with a non-empty name.
        /// </summary>
        private string computerName = string.Empty;
        private string userName = string.Empty;
        private string password = string.Empty;
        /// <summary>
        /// Keeps one digest credential per server URI. InitializeHandler removes the old entry
        /// before adding, because CredentialCache.Add throws on a duplicate URI and authentication
        /// type when the same server is initialized twice.
        /// </summary>
        private CredentialCache credCache = new CredentialCache();

        /// <summary>
        /// Replaced only by a successful device fetch. A failed fetch leaves the previous list,
        /// which may be empty.
        /// </summary>
        public List<WaveDevices> deviceList = new List<WaveDevices>();

        /// <summary>
        /// Static, so every instance shares it. Each InitializeHandler call replaces it, so the
        /// most recent call's server and credentials apply to all instances.
        /// </summary>
        private static HttpClient client = new HttpClient();

        private static string getCamerasAPIURL = "ec2/getCamerasEx";
        private static string saveEventRule = "ec2/saveEventRule";

        public async Task<List<WaveDevices>> GetDevicesAsync()
        {
            ServicePointManager.ServerCertificateValidationCallback += (se,
cert, chain, sslerror) =>
            {
                return true;
            };

            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            try
            {
                // The relative path resolves against BaseAddress. Before InitializeHandler there
                // is none, so the request throws, the catch logs it, and the current list is
                // returned.
                using (var httpresponse = await client.GetAsync(getCamerasAPIURL))
                {
                    if (httpresponse.IsSuccessStatusCode)
                    {
                        var responsecontent = await httpresponse.Content.ReadAsStringAsync();
                        var jss = new JavaScriptSerializer();
                        // Sets the serializer limit to the body's own length so large camera lists
                        // still parse. A 3,000,000-character body sets a limit of 3,000,000.
                        jss.MaxJsonLength = responsecontent.Length;
                        deviceList = jss.Deserialize<List<WaveDevices>>(responsecontent);
                    }
                    else
                    {
                        WaveLogMessage?.Invoke("Problem to get devices from Wave " + httpresponse.ReasonPhrase);
                        return deviceList;
                    }
                }

            }
            catch (Exception ex)
            {
                WaveLogMessage?.Invoke("Problem to fetch devices from Wave " + ex.Message);
            }

            return deviceList;
        }

        public async Task<bool> SetRule(bool active)
        {
            ServicePointManager.ServerCertificateValidationCallback += (se,
cert, chain, sslerror) =>
            {
                return true;
            };

            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            try
            {
                // The rule id is fixed, and disabled is the inverse of the argument, so
                // SetRule(true) sends disabled=false.
                var ruleSettings = new { id = "{4b7ad699-bd19-4ef0-8e64-220d07b20bf3}", disabled = !active };
                JavaScriptSerializer ser = new JavaScriptSerializer();

                var content = new StringContent(ser.Serialize(ruleSettings), Encoding.UTF8, "application/json");
                content.Headers.ContentType = new MediaTypeHeaderValue("application/json");

                using (var httpresponse = await client.PostAsync(saveEventRule, content))
                {
                    if (httpresponse.IsSuccessStatusCode)
                    {
                        // The body is read but not inspected; only the HTTP status decides the
                        // result.
                        var responsecontent = await httpresponse.Content.ReadAsStringAsync();
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
            }
            catch (Exception)
            {
                // Every exception, including a missing base address, yields false without logging.
                return false;
            }
        }

        public async Task<string> GetVersion(CancellationToken stopWaveGetVersion)
        {
            ServicePointManager.ServerCertificateValidationCallback += (se,
cert, chain, sslerror) =>
            {
                return true;
            };

            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            string versionAPI = "ec2/getMediaServersEx";

            try
            {
                // The token cancels the request. Cancellation surfaces as an exception, so the
                // catch returns an empty string.
                using (var httpresponse = await client.GetAsync(versionAPI, stopWaveGetVersion))
                {
                    if (httpresponse.IsSuccessStatusCode)
                    {
                        var responsecontent = await httpresponse.Content.ReadAsStringAsync();

                        var jss = new JavaScriptSerializer();
                        jss.MaxJsonLength = responsecontent.Length;

                        var result = jss.Deserialize<dynamic>(responsecontent);

                        // The reply is a JSON array of servers, and only the first server's
                        // version is returned. An empty array throws here, and the catch turns
                        // that into an empty string.
                        return result[0]["version"];
                    }
                    else
                    {
                        WaveLogMessage?.Invoke("Problem to get Wave version");
                        return string.Empty;
                    }
                }

            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        public async Task<bool> CreateBookmarkAsync(string source, string tag, string description, string cameraID, double timestamp, int duration)
        {
            // A fresh GUID per call means repeated calls with equal arguments create separate
            // bookmarks.
            Guid bookmarkGuid = Guid.NewGuid();

            // Built before the try block so every failure branch, including the catch, can log the
            // exact URL sent.
            string url = string.Format("ec2/bookmarks/add?guid={0}&cameraId={1}&name={2}&description={3}&startTime={4}&duration={5}&tag={6}",
                    bookmarkGuid,
                    cameraID,
                    source,
                    description,
                    timestamp,
                    duration,
                    tag);

            ServicePointManager.ServerCertificateValidationCallback += (se,
cert, chain, sslerror) =>
            {
                return true;
            };

            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            try
            {
                using (var httpresponse = await client.GetAsync(url))
                {
                    if (httpresponse.IsSuccessStatusCode)
                    {
                        var responsecontent = await httpresponse.Content.ReadAsStringAsync();
                        var jss = new JavaScriptSerializer();
                        jss.MaxJsonLength = responsecontent.Length;
                        dynamic stuff = jss.Deserialize<dynamic>(responsecontent);

                        // Success requires the reply's "error" field to equal "0". A reply without
                        // that key throws, and the catch logs it and returns false.
                        if (stuff["error"] == "0")
                        {
                            return true;
                        }
                        else
                        {
                            WaveLogMessage?.Invoke(string.Format("Problem to create bookmark in Wave {0}", stuff["error"]));
                        }

                        // Reached only for a non-zero error, so the request URL is logged next to
                        // the server's error code.
                        WaveLogMessage?.Invoke("Wave URL: " + url);

                        return false;
                    }
                    else
                    {
                        WaveLogMessage?.Invoke("Problem to create bookmark in Wave " + httpresponse.ReasonPhrase);
                        WaveLogMessage?.Invoke("Wave URL: " + url);
                        return false;
                    }
                }

            }
            catch (Exception ex)
            {
                WaveLogMessage?.Invoke("Problem to create bookmark in Wave " + ex.Message);
                WaveLogMessage?.Invoke("Wave URL: " + url);

                return false;
            }
        }

        public async Task<bool> CreateEventAsync(string source, string caption, string description, string metadata)
        {
            ServicePointManager.ServerCertificateValidationCallback += (se,
cert, chain, sslerror) =>
            {
                return true;
            };

            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            try
            {
                string apiUrl = "api/createEvent?source=" + source + "&caption=" + caption + "&description=" + description + "&metadata=" + metadata;
                Console.WriteLine(apiUrl);

                using (var httpresponse = await client.GetAsync(apiUrl))
                {
                    if (httpresponse.IsSuccessStatusCode)
                    {
                        var responsecontent = await httpresponse.Content.ReadAsStringAsync();
                        var jss = new JavaScriptSerializer();
                        jss.MaxJsonLength = responsecontent.Length;
                        // Same parsing as for bookmarks: a missing "error" key throws and ends in
                        // the catch with false.
                        dynamic stuff = jss.Deserialize<dynamic>(responsecontent);

                        if (stuff["error"] == "0")
                        {
                            return true;
                        }
                        else
                        {
                            WaveLogMessage?.Invoke(string.Format("Problem to create event in Wave {0}", stuff["error"]));
                        }
                        return false;
                    }
                    else
                    {
                        WaveLogMessage?.Invoke(string.Format("Problem to create event in Wave {0}", httpresponse.StatusCode));
                        return false;
                    }
                }

            }
            catch (Exception ex)
            {
                WaveLogMessage?.Invoke("Problem to create event in Wave " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Handlers receive plain log text.
        /// </summary>
        public delegate void WaveMessageEventHandler(string eventargs);

        /// <summary>
        /// Raised with the null-conditional operator, so with no subscribers the messages are
        /// simply dropped.
        /// </summary>
        public event WaveMessageEventHandler WaveLogMessage;

        public void InitializeHandler(string computerName, string userName, string password)
        {
            this.computerName = computerName;
            this.userName = userName;
            this.password = password;

            // For example, "server" becomes "server:7001", while "server:8443" is kept. A null
            // name throws here.
            if (!this.computerName.Contains(":"))
            {
                this.computerName = this.computerName + ":7001";
            }

            // Tests the parameter rather than the field, since an empty name has already become
            // ":7001" in the field and would otherwise pass this check.
            if (computerName != string.Empty)
            {
                credCache.Remove(new Uri("https://" + this.computerName), "Digest");
                credCache.Add(new Uri("https://" + this.computerName), "Digest", new NetworkCredential(this.userName, this.password, "/"));
                // A new handler is needed because credentials are bound when the handler is
                // created. This replaces the shared client for all instances.
                client = new HttpClient(new HttpClientHandler { Credentials = credCache });
                client.BaseAddress = new Uri("https://" + this.computerName + "/");
            }
            else
            {
                WaveLogMessage?.Invoke("No server has been defined");
            }
        }

        /// <summary>
        /// Compares with ordinal, case-sensitive string equality against the password given to
        /// InitializeHandler.
        /// </summary>
        public bool isPasswordSame(string password)
        {
            if (this.password == password)
            {
                return true;
            }
            return false;
        }

        public string deviceName(string deviceID)
        {
            // Loads the device list lazily and blocks the caller until the fetch finishes. If the
            // fetch fails, the list stays empty and the next call tries again.
            if(deviceList.Count == 0)
            {
                deviceList = Task.Run(()=> GetDevicesAsync()).Result ;
            }

            // Returns the name of the first device whose id matches exactly, or an empty string
            // when none does.
            foreach (WaveDevices wd in deviceList)
            {
                if (wd.id == deviceID)
                {
                    return wd.name;
                }
            }
            return string.Empty;
        }
    }
}
