/*
 * Runs as a Windows service that takes plate-recognition messages from an HTTP listener and turns
 * each one into bookmarks and events on a Wave server. OnStart wires the listener's httpMessage
 * event to ExecuteActions and the Wave handler's log event to logwriter, then checks the Firebird
 * database named in a NumberOK ini file. For each plate, ExecuteActions picks the Wave server from
 * the message, maps the channel to a Wave camera id, and looks up the plate in the Blacklist
 * group. It raises an event when the plate is listed and bookmarks the ten seconds before the
 * plate time. Every database helper rereads the ini file through GetDBSettings on each call, and
 * all output goes through logwriter.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using FirebirdSql.Data.FirebirdClient;
using System.IO;
using System.ServiceProcess;
using System.Net.Http;
using System.Threading.Tasks;

namespace FF2WaveService
{
    public class Service1 : ServiceBase
    {
        private const string quote = "\"";
        private IContainer components;
        private EventLog eventLog1;
        private HttpConnection.HttpServer httpServer = new HttpConnection.MyHttpServer();
        /// <summary>
        /// Replaced with a fresh handler in OnStart, and reinitialized by ConnectToWave when a
        /// message names different credentials.
        /// </summary>
        private WaveCommunicator.WaveEventHandler waveHandler = new WaveCommunicator.WaveEventHandler();
        /// <summary>
        /// Refetched from Wave for every plate, so it only reflects the last lookup.
        /// </summary>
        private List<WaveCommunicator.WaveDevices> deviceList = new List<WaveCommunicator.WaveDevices>();
        /// <summary>
        /// Holds the last text written so logwriter can skip an immediate repeat.
        /// </summary>
        private string lastMessage = string.Empty;

        public Service1()
        {
            this.InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            // Start up http connection:
            this.httpServer.setport(51234);
            // Each message the listener raises is passed to ExecuteActions, which acts only on
            // ANPRData payloads.
            this.httpServer.httpMessage += new HttpConnection.HttpServer.httpMessageEventHandler(this.ExecuteActions);
            // listen runs on its own thread rather than on the service control thread that calls
            // OnStart.
            var listenThread = new System.Threading.Thread(new System.Threading.ThreadStart(this.httpServer.listen));
            listenThread.Start();

            // Initialize connection to Wave:
            this.waveHandler = new WaveCommunicator.WaveEventHandler();
            // Default connection used until an incoming message supplies its own server and
            // credentials through ConnectToWave.
            this.waveHandler.InitializeHandler("127.0.0.1", "admin", "");
            this.waveHandler.WaveLogMessage += new WaveCommunicator.WaveEventHandler.WaveMessageEventHandler(this.WaveHandler_WaveMessage);

            this.logwriter(DateTime.Now.ToString() + " Starting up...");

            // Get NumberOK3 settings
            DBSettings ffInformation = this.GetDBSettings();
            this.logwriter(DateTime.Now.ToString() + " Using NumberOK database: " + ffInformation.path);
            this.logwriter(DateTime.Now.ToString() + " Testing Database connection...");
            // A failed test is only logged; the service keeps running and still accepts plates.
            if (this.TestDBConnection() == true)
            {
                this.logwriter(DateTime.Now.ToString() + " Connection to database works, we are good to go");
                this.logwriter(DateTime.Now.ToString() + " Waiting for incoming plates");
            }
            else
                this.logwriter(DateTime.Now.ToString() + " Connection to database is not working, please check your settings");
        }

        protected override void OnStop()
        {
            // Any exception while stopping the listener is swallowed so shutdown is not blocked.
            try
            {
                this.httpServer.stopListener();
                this.logwriter("Shutting down incoming connection");
            }
            catch
            {
            }
        }

        /// <summary>
        /// async void event handler; the type is matched by its runtime class name only, so any
        /// other payload is ignored.
        /// </summary>
        private async void ExecuteActions(object eventargs)
        {
            if (eventargs.GetType().Name == "ANPRData")
            {
                HttpConnection.ANPRData anprdata = (HttpConnection.ANPRData)eventargs;
                this.logwriter(DateTime.Now.ToString() + " Incoming car with plate: " + anprdata.plateText + " time: " + anprdata.datetime);

                // Convert time:
                string plateTime = anprdata.datetime;
                // Rebuilds the compact camera timestamp by position: chars 0-3 year, 4-5 month,
                // 6-7 day, char 8 skipped, 9-10 hour, 11-12 minute, 13-14 second, giving
                // "yyyy-MM-dd HH:mm:ss" for TryParse.
                plateTime = plateTime.Substring(0, 4) + "-" + plateTime.Substring(4, 2) + "-" + plateTime.Substring(6, 2) + " " + plateTime.Substring(9, 2) + ":" + plateTime.Substring(11, 2) + ":" + plateTime.Substring(13, 2);
                DateTime dt;
                // The TryParse result is not checked; on failure dt keeps default(DateTime),
                // DateTime.MinValue.
                DateTime.TryParse(plateTime, out dt);

                // Connect to wanted server:
                ConnectToWave(anprdata.sensorProviderID);

                // Convert camera number to Wave cameraRef:
                string cameraId = string.Empty;
                // Blocks this handler until the device list arrives.
                this.deviceList = Task.Run(() => { return this.waveHandler.GetDevicesAsync(); }).Result;
                foreach (WaveCommunicator.WaveDevices device in this.deviceList)
                {
                    // There is no break, so when several devices share the channel's logicalId the
                    // last one wins; with no match cameraId stays empty.
                    if (device.logicalId == anprdata.channel)
                        cameraId = device.id;
                }

                string groupNumber = groupnumber();
                // A non-empty result is the car's ID in the Blacklist group; empty means not
                // listed, or the settings or database could not be used.
                string isCarListed = isCarBlacklisted(anprdata.plateText, groupNumber);
                if (isCarListed != String.Empty)
                {
                    // The ID is discarded and the variable is reused as a suffix for the bookmark
                    // description; for unlisted cars it stays empty, so the description is just
                    // the plate.
                    isCarListed = " is on blacklist";
                    // The last argument is JSON metadata tying the event to the resolved camera,
                    // e.g. {"cameraRefs":["<cameraId>"]}.
                    await this.waveHandler.CreateEventAsync("Blacklisted car " + anprdata.plateText, "Blacklist", anprdata.plateText, "{\"cameraRefs\":[\"" + cameraId + "\"]}");
                }

                this.logwriter("Creating bookmark on camera: " + cameraId + " plate: " + anprdata.plateText + " date: " + anprdata.datetime);
                // Create bookmark on camera:
                long bookmarkStart = this.Date2Unix(dt) - 10000;
                await this.waveHandler.CreateBookmarkAsync(anprdata.plateText, anprdata.plateText + isCarListed, anprdata.plateText, cameraId, bookmarkStart, 10000);
            }
        }

        /// <summary>
        /// Milliseconds since the Unix epoch, with no time-zone conversion; a time 10 seconds after
        /// the epoch gives 10000.
        /// </summary>
        private long Date2Unix(DateTime vdate)
        {
            TimeSpan timeSpan = vdate - new DateTime(1970, 1, 1);
            return (long)timeSpan.TotalMilliseconds;
        }

        private void ConnectToWave(string connectionDetails)
        {
            // Expects "server:user:password"; "srv:bob:pw" splits into three parts.
            string[] split = connectionDetails.Split(new char[] { ':' });
            this.logwriter("Connecting to Wave server at: " + split[0] + " with user: " + (split.Length > 1 ? split[1] : string.Empty));
            // Only an exact three-part value with a changed password reinitializes the handler;
            // anything else keeps the current connection.
            if ((split.Length == 3) && (!this.waveHandler.isPasswordSame(split[2])))
                this.waveHandler.InitializeHandler(split[0], split[1], split[2]);
        }

        /// <summary>
        /// Forwards Wave handler log text into the service log.
        /// </summary>
        private void WaveHandler_WaveMessage(string logMessage)
        {
            this.logwriter(logMessage);
        }

        /// <summary>
        /// Looks up the ID of the group named Blacklist; returns empty if any setting is missing,
        /// no row matches, or the query fails.
        /// </summary>
        private string groupnumber()
        {
            Service1.DBSettings ffInformation = this.GetDBSettings();
            if (ffInformation.path == string.Empty)
                return string.Empty;
            if (ffInformation.password == string.Empty)
                return string.Empty;
            if (ffInformation.user == string.Empty)
                return string.Empty;
            try
            {
                using (FbConnection connection = new FbConnection("database=localhost:" + ffInformation.path + ";user=" + ffInformation.user + ";password=" + ffInformation.password))
                {
                    connection.Open();

                    using (FbTransaction transaction = connection.BeginTransaction())
                    {
                        using (FbCommand command = new FbCommand("SELECT ID FROM GROUPS WHERE GROUPNAME = 'Blacklist'", connection, transaction))
                        {
                            using (FbDataReader r = command.ExecuteReader())
                            {
                                while (r.Read())
                                {
                                    object[] values = new object[r.FieldCount];
                                    r.GetValues(values);
                                    // Returns from inside the loop, so only the first row is used;
                                    // its column values are concatenated into one string.
                                    return string.Join("", values);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                this.logwriter("Problem accessing NumberOK database " + ex.Message);
            }
            return string.Empty;
        }

        /// <summary>
        /// Checks whether the plate is stored in the given group; the values are bound as
        /// parameters rather than spliced into the SQL.
        /// </summary>
        private string isCarBlacklisted(string plate, string groupNumber)
        {
            Service1.DBSettings ffInformation = this.GetDBSettings();
            if (ffInformation.path == string.Empty)
                return string.Empty;
            if (ffInformation.password == string.Empty)
                return string.Empty;
            if (ffInformation.user == string.Empty)
                return string.Empty;

            try
            {
                using (FbConnection connection = new FbConnection("database=localhost:" + ffInformation.path + ";user=" + ffInformation.user + ";password=" + ffInformation.password))
                {
                    connection.Open();

                    using (FbTransaction transaction = connection.BeginTransaction())
                    {
                        using (FbCommand command = new FbCommand("SELECT ID FROM CARS WHERE NUMBER = @plate AND REF_GROUP = @groupNumber", connection, transaction))
                        {
                            command.Parameters.AddWithValue("@plate", plate);
                            command.Parameters.AddWithValue("@groupNumber", groupNumber);
                            using (FbDataReader r = command.ExecuteReader())
                            {
                                while (r.Read())
                                {
                                    object[] values = new object[r.FieldCount];
                                    r.GetValues(values);
                                    // As in groupnumber, only the first matching row is returned,
                                    // with its columns concatenated.
                                    return string.Join("", values);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                this.logwriter("Problem accessing NumberOK database " + ex.Message);
            }
            return string.Empty;
        }

        /// <summary>
        /// Opens and immediately closes a connection to prove the settings work; any empty setting
        /// fails without trying.
        /// </summary>
        private bool TestDBConnection()
        {
            Service1.DBSettings ffInformation = this.GetDBSettings();
            if (ffInformation.path == string.Empty)
                return false;
            if (ffInformation.password == string.Empty)
                return false;
            if (ffInformation.user == string.Empty)
                return false;
            try
            {
                using (FbConnection connection = new FbConnection("database=localhost:" + ffInformation.path + ";user=" + ffInformation.user + ";password=" + ffInformation.password))
                {
                    // Disposing the connection closes it again right after the open succeeds.
                    connection.Open();
                }
                return true;
            }
            catch (Exception ex)
            {
                this.logwriter("Problem testing access to NumberOK database " + ex.Message);
                return false;
            }
        }
        /// <summary>
        /// Reads the NumberOK ini file under the common application data folder; when the file is
        /// missing, all three settings stay empty, and callers treat that as not configured.
        /// </summary>
        private Service1.DBSettings GetDBSettings()
        {
            Service1.DBSettings ffInformation = new Service1.DBSettings();
            string filePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CALTAVIA", "NumberOk3", "NumberOk.ini");
            if (!File.Exists(filePath))
            {
                this.logwriter("NumberOK configuration file not found (" + filePath + ")");
                return ffInformation;
            }
            // FileShare.ReadWrite lets the file be read while another process holds it open for
            // writing.
            using (Stream stream = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                using (StreamReader streamReader = new StreamReader(stream))
                {
                    string line = string.Empty;
                    while ((line = streamReader.ReadLine()) != null)
                    {
                        // Each setting is the second space-separated token of any line containing
                        // its key, so "Database.FB_User X" gives user "X"; a later matching line
                        // overrides an earlier one.
                        if (line.Contains("Database.FB_Password"))
                        {
                            string[] split = line.Split(new char[] { ' ' });
                            ffInformation.password = split[1];
                        }
                        if (line.Contains("Database.FB_Path"))
                        {
                            string[] split = line.Split(new char[] { ' ' });
                            ffInformation.path = split[1];
                        }
                        if (line.Contains("Database.FB_User"))
                        {
                            string[] split = line.Split(new char[] { ' ' });
                            ffInformation.user = split[1];
                        }
                    }
                }
            }
            return ffInformation;
        }

        /// <summary>
        /// Only consecutive duplicates are suppressed; alternating messages are all written, and
        /// callers that prefix DateTime.Now rarely repeat exactly.
        /// </summary>
        private void logwriter(string logtext)
        {
            try
            {
                if (this.lastMessage != logtext)
                {
                    // Registers the event source on first use so WriteEntry has a source to write
                    // under.
                    if (!EventLog.SourceExists("WavetoFF"))
                        EventLog.CreateEventSource("WavetoFF", "Application");

                    // The console copy carries its own timestamp, while the event log entry is
                    // written as given.
                    Console.WriteLine(DateTime.Now.ToString() + " " + logtext);
                    this.eventLog1.WriteEntry(logtext);
                    this.lastMessage = logtext;
                }
            }
            catch (Exception ex)
            {
                // Logging failures are reported to the console only and never propagate to the
                // caller.
                Console.WriteLine("Problem to write to log: " + ex.Message);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
                this.components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Binds eventLog1 to the Application log under the same source name that logwriter
        /// registers, and gives the service that name.
        /// </summary>
        private void InitializeComponent()
        {
            this.eventLog1 = new EventLog();
            this.eventLog1.BeginInit();
            this.eventLog1.Log = "Application";
            this.eventLog1.Source = "WavetoFF";
            this.ServiceName = "WavetoFF";
            this.eventLog1.EndInit();
        }

        /// <summary>
        /// Properties default to empty strings so callers can test for a missing setting by
        /// comparing with string.Empty instead of null.
        /// </summary>
        public class DBSettings
        {
            public string path { get; set; } = string.Empty;

            public string user { get; set; } = string.Empty;

            public string password { get; set; } = string.Empty;
        }
    }
}
