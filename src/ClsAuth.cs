/*
 * Sets up the identity and logging of one worker process. GoogleCredential points the Google
 * client libraries at a key file in the application base directory through an environment
 * variable, so it has to run before any Firestore or Pub/Sub client is built. SetIds stores the
 * worker and server ids and makes a new UUID on every call. It then reads the OS process id,
 * redirects the log4net rolling file to a per-worker path, and writes all of these values to the
 * log.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Net.Http;
using System.Diagnostics;
using Google.Cloud.Firestore;
using Google.Cloud.PubSub.V1;
using Grpc.Core;
using System.Text.Encodings.Web;
using System.Text.Json.Serialization;
using System.Text.Json;
using Newtonsoft.Json;
using log4net.Repository;
using log4net;
using log4net.Appender;
using log4net.Config;

namespace calbeTia
{
    public class ClsAuth
    {
        public string workerId { get; set; }
        public string serverId { get; set; }
        public string UUID { get; set; }
        public int processId { get; set; }
        public void GoogleCredential()
        {
            string keyfile = AppDomain.CurrentDomain.BaseDirectory + "galroza-server.json";
            Environment.SetEnvironmentVariable("GOOGLE_APPLICATION_CREDENTIALS", keyfile);
        }

        public void SetIds(string workerId, string serverId)
        {
            this.serverId = serverId;
            this.workerId = workerId;
            UUID = Guid.NewGuid().ToString();
            processId = Process.GetCurrentProcess().Id;


            // Relative path, resolved against the current working directory rather than the base
            // directory used for the key file; for example, workerId 7 gives Log/calbeTia-7.log.
            string fname = $"Log/calbeTia-{workerId}.log";
            XmlConfigurator.Configure(new FileInfo("log4net.xml"));
            ILoggerRepository repository = LogManager.GetRepository();
            // Takes the first appender that log4net.xml configures and casts it, so a
            // RollingFileAppender must come first there or the cast throws InvalidCastException;
            // the new File value only takes effect once ActivateOptions reopens the appender.
            RollingFileAppender ap = (RollingFileAppender)repository.GetAppenders()[0];
            ap.File = fname;
            ap.ActivateOptions();

            Global.Log = LogManager.GetLogger("");
            Global.AddInfo("Start log " + fname);
            Global.AddInfo("serverId: " + this.serverId);
            Global.AddInfo("workerId: " + this.workerId);
            Global.AddInfo("UUID: " + UUID);
            Global.AddInfo($"ProcessId: {processId}");
        }
    }
}
