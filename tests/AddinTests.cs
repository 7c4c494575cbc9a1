/*
 * Checks the export add-in end to end against the stub platform. A local HttpListener plays the
 * web service and records what it receives. Console output is captured because the stub logger and
 * mail write there. The add-in's private steps are reached through reflection, so their exceptions
 * arrive wrapped in TargetInvocationException. Tests run one at a time because each one changes
 * the process-wide current directory and Console.Out.
 */
using Dynamicweb.Core;
using Dynamicweb.DataIntegration.Integration;
using Dynamicweb.DataIntegration.Integration.Notifications.Integration;
using Dynamicweb.DataIntegration.Providers.XmlProvider;
using Dynamicweb.DataIntegration.ScheduledTaskAddIns.ExportDataCustomRequestAddin;
using Dynamicweb.Extensibility.Notifications;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    // Each test works in a copy of example/site as the current directory; behind the licence check it
    // calls the add-in's private steps in the order Run() joins them.
    public class AddinTests : IDisposable
    {
        private readonly string previousDirectory = Directory.GetCurrentDirectory();
        private readonly TextWriter previousOutput = Console.Out;
        private readonly StringWriter output = new StringWriter();
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own empty temporary
        /// folder.
        /// </summary>
        private readonly string site = Directory.CreateTempSubdirectory().FullName;
        private readonly ExportDataCustomRequestAddin addin;
        private HttpListener listener;
        private string received;
        private string receivedKey;

        public AddinTests()
        {
            // The site folder sits next to the test assembly. Each file keeps its path relative to
            // that folder, so Files/... paths resolve the same way in the copy.
            string source = Path.Combine(AppContext.BaseDirectory, "site");
            foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                string target = Path.Combine(site, Path.GetRelativePath(source, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            Directory.SetCurrentDirectory(site);
            Console.SetOut(output);
            addin = new ExportDataCustomRequestAddin();
            // Creates the logger that every later step writes to. Without it, the first log call
            // would meet a null Logger.
            Call("SetupLogging");
        }

        public void Dispose()
        {
            if (listener != null)
            {
                // Closing makes the pending GetContext in the background loop throw, which ends
                // that task.
                listener.Close();
            }
            Console.SetOut(previousOutput);
            Directory.SetCurrentDirectory(previousDirectory);
            // Runs only after leaving the folder, since Windows can't delete a process's current
            // directory.
            Directory.Delete(site, true);
        }

        private object Call(string name, params object[] arguments)
        {
            // Looks up a non-public instance method by name alone, so an overloaded name would
            // throw AmbiguousMatchException. Invoke wraps exceptions thrown inside, and it writes
            // ref or out values back into the arguments array.
            return addin.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(addin, arguments);
        }

        // Answers every request with the answer, keeping the last request's body and security key.
        private string Listen(string answer)
        {
            // Port 0 lets the system pick a free port. The port is released again so HttpListener
            // can take it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            // Serves requests one at a time until the listener is stopped or closed. Each request
            // overwrites received and receivedKey.
            Task.Run(() =>
            {
                while (true)
                {
                    HttpListenerContext context = listener.GetContext();
                    receivedKey = context.Request.Headers["SecurityKey"];
                    received = new StreamReader(context.Request.InputStream).ReadToEnd();
                    context.Response.OutputStream.Write(Encoding.UTF8.GetBytes(answer));
                    context.Response.Close();
                }
            });
            return url;
        }

        /// <summary>
        /// For activity "Orders" this reads Files/Files/Integration/jobs/Orders.xml, the folder the
        /// activity list scans, and logs to Files/System/Log/DataIntegration/Orders.log in the site
        /// copy.
        /// </summary>
        private Job CreateJob(string activity, out string jobLog)
        {
            addin.ExportActivity = activity;
            jobLog = SystemInformation.MapPath("/Files/System/Log/DataIntegration/" + activity + ".log");
            return new Job(SystemInformation.MapPath("/Files/Files/Integration/jobs/") + activity + ".xml", Path.GetFileName(jobLog));
        }

        private string Export(string activity)
        {
            string jobLog;
            Job job = CreateJob(activity, out jobLog);
            Assert.True((bool)Call("RunJob", job, jobLog, "Files"));
            return ((XmlProvider)job.Destination).ReadOutputFile();
        }

        private void WriteJob(string activity, string sourceFile, string destinationType)
        {
            // Both file paths are relative to the providers' files folder. The destination is
            // always Integration/export/out.xml, and the source always uses the XmlProvider type.
            File.WriteAllText("Files/Files/Integration/jobs/" + activity + ".xml", "<job><source type=\"Dynamicweb.DataIntegration.Providers.XmlProvider.XmlProvider\" file=\"Integration/" + sourceFile + "\" /><destination type=\"" + destinationType + "\" file=\"Integration/export/out.xml\" /></job>");
        }

        [Fact]
        public void DropDownsListTheSiteActivitiesAndEndpoints()
        {
            // Activities are the job file names without extension, so this expects Orders.xml to
            // be the only job in the site copy.
            Assert.Equal(new[] { "Orders" }, addin.GetOptions("Export activity").Keys.Cast<string>());
            var endpoints = addin.GetOptions("Preconfigured endpoint");
            Assert.Equal(2, endpoints.Count);
            Assert.Equal("ERP service", endpoints["1"]);
            Assert.Equal("Archive", endpoints["2"]);
            Assert.Empty(addin.GetOptions("Security key"));
        }

        [Fact]
        public void RunFromTheStartIsRefusedByTheLicenceCheck()
        {
            // The stub's licence check always throws, so Run must return false, which gives exit
            // code 1. The drop-down listing printed before Run still appears.
            Assert.Equal(1, Example.Program.Main(new[] { "Export activity=Orders", "Log request and response=true" }));
            Assert.Contains("Export activity: Orders = Orders", output.ToString());
            Assert.Contains("Mail (Error): The Data Integration module is not licensed", output.ToString());
        }

        [Fact]
        public void WebServiceGetsTheExportWrappedInTheRequestXml()
        {
            addin.WebServiceURI = Listen("<Answer/>");
            addin.SecurityKey = "secret";
            addin.RequestXML = "<Request type=\"old\"><Body><Data/></Body><Footer/></Request>";
            // Expected trace: type=export replaces the template's type="old", mode="full" loses
            // its quotes, and the bare flag adds no attribute.
            addin.ExportActivitySettings = "type=export mode=\"full\" flag";

            string xml = Export("Orders");
            Assert.Equal("<Answer/>", Call("SendXml", xml));

            Assert.Equal("secret", receivedKey);
            var request = new XmlDocument();
            request.LoadXml(received);
            Assert.Equal("type=export mode=full", String.Join(" ", request.DocumentElement.Attributes.Cast<XmlAttribute>().Select(a => a.Name + "=" + a.Value)));
            // The exported Orders and OrderLines tables are expected inside the template's
            // Body/Data element.
            Assert.Equal(new[] { "Orders", "OrderLines" }, request.SelectNodes("/Request/Body/Data/table").Cast<XmlElement>().Select(t => t.GetAttribute("tableName")));

            listener.Stop();
            // With nothing listening the HTTP call fails, and the failure reaches the test wrapped
            // by Invoke.
            Assert.Throws<TargetInvocationException>(() => Call("SendXml", xml));
        }

        [Fact]
        public void PreconfiguredEndpointsGetTheSoapRequestOrTheirStoredBody()
        {
            string url = Listen("<Answer/>");
            // Replaces the site's endpoints. Id 1 is a DynamicwebService endpoint, and id 2 is a
            // plain endpoint whose stored body is <Ping/>, escaped inside the attribute. Both
            // point at the local listener.
            File.WriteAllText("Files/System/Integration/Endpoints.xml", "<endpoints><endpoint id=\"1\" name=\"ERP\" url=\"" + url + "\" type=\"DynamicwebService\" /><endpoint id=\"2\" name=\"Archive\" url=\"" + url + "\" body=\"&lt;Ping/&gt;\" /></endpoints>");
            addin.RequestXML = "<Request/>";
            string xml = Export("Orders");

            addin.Endpoint = "1";
            Assert.Equal("<Answer/>", Call("SendXml", xml));
            var soap = new XmlDocument();
            soap.LoadXml(received);
            var namespaces = new XmlNamespaceManager(soap.NameTable);
            namespaces.AddNamespace("soap", "http://schemas.xmlsoap.org/soap/envelope/");
            // InnerText undoes the escaping inside the SOAP body, so the request is compared as
            // raw XML. With the template <Request/>, the tables go straight under Request.
            Assert.StartsWith("<Request><table tableName=\"Orders\">", soap.SelectSingleNode("/soap:Envelope/soap:Body/request", namespaces).InnerText);

            addin.Endpoint = "2";
            Assert.Equal("<Answer/>", Call("SendXml", xml));
            // A plain endpoint sends its stored body instead of the export.
            Assert.Equal("<Ping/>", received);

            addin.Endpoint = "3";
            Assert.Equal("Endpoint with Id: 3 does not exist", Assert.Throws<TargetInvocationException>(() => Call("SendXml", xml)).InnerException.Message);
            listener.Stop();
            addin.Endpoint = "2";
            Assert.Throws<TargetInvocationException>(() => Call("SendXml", xml));
        }

        [Fact]
        public void MissingSourceFailsTheJobAndMailsItsLog()
        {
            WriteJob("Broken", "none.xml", "Dynamicweb.DataIntegration.Providers.XmlProvider.XmlProvider");
            JobFinishedIntegrationArgs finished = null;
            // The notification event is static, so the handler is removed right after the run to
            // keep it out of other tests.
            Action<string, NotificationArgs> handler = (name, args) => finished = (JobFinishedIntegrationArgs)args;
            NotificationManager.Notified += handler;
            string jobLog;
            Job job = CreateJob("Broken", out jobLog);
            // Copying the missing source fails. RunJob must catch this, return false, log "Error
            // occured: " and announce a failed finished job.
            Assert.False((bool)Call("RunJob", job, jobLog, "Files"));
            NotificationManager.Notified -= handler;
            string log = File.ReadAllText(jobLog);
            Assert.Contains("Error occured: ", log);
            Assert.True(finished.Failed);

            // The fourth argument is a by-reference result. It is passed in as true and is
            // expected to come back false.
            object[] arguments = { false, jobLog, null, true };
            Call("ProcessTaskResult", arguments);
            Assert.False((bool)arguments[3]);
            // The failure mail carries the job log's full text after an ActivityLog: line.
            Assert.Contains("Mail (Error): ActivityLog:" + Environment.NewLine + log, output.ToString());
            Assert.DoesNotContain("completed successfully", output.ToString());
        }

        [Fact]
        public void DestinationOtherThanXmlProviderIsRefused()
        {
            WriteJob("Other", "orders.xml", "Some.Other.Provider");
            string jobLog;
            Job job = CreateJob("Other", out jobLog);
            // Here RunJob throws instead of returning false, and the message names the activity.
            var error = Assert.Throws<TargetInvocationException>(() => Call("RunJob", job, jobLog, "Files"));
            Assert.Equal("Destination Provider in the 'Other' activity is not XmlProvider", error.InnerException.Message);
        }

        [Fact]
        public void ExportWithoutTablesIsPlacedWhole()
        {
            addin.RequestXML = "<Request><Data/></Request>";
            // With null as the second argument, an export without table elements goes whole into
            // Data.
            Assert.Equal("<Request><Data><Orders><Order /></Orders></Data></Request>", Call("GetRequest", "<Orders><Order /></Orders>", null));
        }
    }
}
