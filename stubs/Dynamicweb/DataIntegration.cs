// Stand-in for the host platform: the scheduled-task base, jobs with the XmlProvider, endpoints and the ERP service caller.
using Dynamicweb.Content.Files;
using Dynamicweb.Content.Files.Information;
using Dynamicweb.Core;
using Dynamicweb.Core.Helpers;
using Dynamicweb.DataIntegration.Integration;
using Dynamicweb.DataIntegration.Integration.ERPIntegration;
using Dynamicweb.DataIntegration.Providers.XmlProvider;
using Dynamicweb.Extensibility.AddIns;
using Dynamicweb.Extensibility.Notifications;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security;
using System.Text;
using System.Xml;

namespace Dynamicweb.DataIntegration
{
    public abstract class BatchIntegrationScheduledTaskAddin
    {
        protected Logger Logger { get; set; }

        [AddInParameter("Log request and response")]
        public bool LogRequestAndResponse { get; set; }

        public abstract bool Run();

        protected void SetupLogging()
        {
            Logger = new Logger();
        }

        // The licence check of the Data Integration module. This stand-in has no licence, so it always refuses.
        protected void CheckAccessToDataIntegrationModule()
        {
            throw new Exception("The Data Integration module is not licensed on this installation");
        }

        /// <summary>
        /// This stub only writes the message and its type to the logger, whereas Dynamicweb sends
        /// it as a notification mail.
        /// </summary>
        protected void SendMail(string message, MessageType type = MessageType.Success)
        {
            Logger.Log("Mail (" + type + "): " + message);
        }

        protected void AddFileContentToLog(List<string> files)
        {
            foreach (string file in files.Where(File.Exists))
            {
                Logger.Log(File.ReadAllText(file, Encoding.UTF8));
            }
        }

        protected void WriteTaskResultToLog(bool succeeded)
        {
            Logger.Log(succeeded ? "Scheduled task succeeded" : "Scheduled task failed");
        }

        protected string[] GetActivitiesList()
        {
            string folder = SystemInformation.MapPath("/Files/" + FilesAndFolders.GetFilesFolderName() + "/Integration/jobs/");
            if (!Directory.Exists(folder))
            {
                return new string[0];
            }
            return Directory.GetFiles(folder, "*.xml").Select(Path.GetFileNameWithoutExtension).ToArray();
        }

        protected string ExpandValue(string value)
        {
            return value == null ? null : Environment.ExpandEnvironmentVariables(value);
        }
    }
}

namespace Dynamicweb.DataIntegration.Integration
{
    public class Logger
    {
        /// <summary>
        /// This stub prints to the console, which the tests capture. Dynamicweb's integration
        /// logger writes to a log file instead.
        /// </summary>
        public void Log(string message)
        {
            Console.WriteLine(message);
        }
    }

    public class Provider
    {
        public string WorkingDirectory { get; set; }
        public string FilesFolderName { get; set; }
        internal string File { get; set; }

        internal string FilePath
        {
            get { return Path.Combine(WorkingDirectory, FilesFolderName, File); }
        }
    }

    public class Job
    {
        private readonly string logFile;

        public Job(string jobFilePath, string logFileName)
        {
            var document = new XmlDocument();
            document.Load(jobFilePath);
            Source = CreateProvider((XmlElement)document.SelectSingleNode("/job/source"));
            Destination = CreateProvider((XmlElement)document.SelectSingleNode("/job/destination"));
            logFile = SystemInformation.MapPath("/Files/System/Log/DataIntegration/" + logFileName);
        }

        public Provider Source { get; }
        public Provider Destination { get; }

        // Copies the source file to the destination; a provider other than the XmlProvider can't be run here.
        public bool Run()
        {
            string source = ((XmlProvider)Source).FilePath;
            string destination = ((XmlProvider)Destination).FilePath;
            Directory.CreateDirectory(Path.GetDirectoryName(destination));
            System.IO.File.Copy(source, destination, true);
            TextFileHelper.WriteTextFile(DateTime.Now.ToString() + ": Exported " + source + " to " + destination + Environment.NewLine, logFile, true);
            return true;
        }

        private static Provider CreateProvider(XmlElement element)
        {
            Provider provider = element.GetAttribute("type") == typeof(XmlProvider).FullName ? new XmlProvider() : new Provider();
            provider.File = element.GetAttribute("file");
            return provider;
        }
    }
}

namespace Dynamicweb.DataIntegration.Providers.XmlProvider
{
    public class XmlProvider : Provider
    {
        public string ReadOutputFile()
        {
            return System.IO.File.ReadAllText(FilePath, Encoding.UTF8);
        }
    }
}

namespace Dynamicweb.DataIntegration.Integration.Notifications.Integration
{
    public class JobFinishedIntegrationArgs : NotificationArgs
    {
        public JobFinishedIntegrationArgs(bool failed, string logFile, Job job)
        {
            Failed = failed;
            LogFile = logFile;
            Job = job;
        }

        public bool Failed { get; }
        public string LogFile { get; }
        public Job Job { get; }
    }
}

namespace Dynamicweb.DataIntegration.Integration.ERPIntegration
{
    public static class ErpServiceCaller
    {
        public static string GetDataFromRequestString(string url, string securityKey, string request, Logger logger)
        {
            using (var client = new HttpClient())
            using (var message = new HttpRequestMessage(HttpMethod.Post, url))
            {
                message.Content = new StringContent(request, Encoding.UTF8, "text/xml");
                if (securityKey != null)
                {
                    message.Headers.Add("SecurityKey", securityKey);
                }
                HttpResponseMessage response = client.Send(message);
                response.EnsureSuccessStatusCode();
                return response.Content.ReadAsStringAsync().Result;
            }
        }
    }
}

namespace Dynamicweb.DataIntegration.EndpointManagement
{
    public class Endpoint
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Body { get; set; }
        internal string Url { get; set; }
        internal string Type { get; set; }
    }

    // Endpoints are read from Files/System/Integration/Endpoints.xml below the site root.
    public class EndpointService
    {
        public List<Endpoint> GetEndpoints()
        {
            var endpoints = new List<Endpoint>();
            string path = SystemInformation.MapPath("/Files/System/Integration/Endpoints.xml");
            if (File.Exists(path))
            {
                var document = new XmlDocument();
                document.Load(path);
                foreach (XmlElement element in document.SelectNodes("/endpoints/endpoint"))
                {
                    endpoints.Add(new Endpoint { Id = Int32.Parse(element.GetAttribute("id")), Name = element.GetAttribute("name"), Body = element.GetAttribute("body"), Url = element.GetAttribute("url"), Type = element.GetAttribute("type") });
                }
            }
            return endpoints;
        }

        public Endpoint GetEndpointById(int id)
        {
            return GetEndpoints().Find(endpoint => endpoint.Id == id);
        }

        public bool IsDynamicwebServiceEndpoint(Endpoint endpoint)
        {
            return endpoint.Type == "DynamicwebService";
        }

        public string GetDynamicwebServiceSoapBody(Endpoint endpoint, string request)
        {
            return "<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body><request>" + SecurityElement.Escape(request) + "</request></soap:Body></soap:Envelope>";
        }

        public string Execute(int id, string body)
        {
            return ErpServiceCaller.GetDataFromRequestString(GetEndpointById(id).Url, null, body, null);
        }

        public string Execute(int id)
        {
            return Execute(id, GetEndpointById(id).Body);
        }
    }
}
