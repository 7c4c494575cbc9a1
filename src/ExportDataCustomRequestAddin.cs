/*
 * Runs a data integration activity whose destination is an XML provider, wraps its output in the
 * configured request XML template and sends the result either to a preconfigured endpoint or to a
 * web service URL with a security key. Run drives the flow. RunJob executes the job. SendXml
 * builds the request through GetRequest and GetLastSubNode and dispatches it through GetResponse.
 * ProcessTaskResult turns the job outcome and any caught error message into mails, log entries and
 * the task's return value. Run reduces every exception to its message, so failures surface as
 * mails and a false result rather than as thrown errors.
 */
using Dynamicweb.Content.Files;
using Dynamicweb.Content.Files.Information;
using Dynamicweb.Core;
using Dynamicweb.Core.Helpers;
using Dynamicweb.DataIntegration.EndpointManagement;
using Dynamicweb.DataIntegration.Integration;
using Dynamicweb.DataIntegration.Integration.ERPIntegration;
using Dynamicweb.DataIntegration.Integration.Notifications.Integration;
using Dynamicweb.Extensibility.AddIns;
using Dynamicweb.Extensibility.Editors;
using Dynamicweb.Extensibility.Notifications;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;

namespace Dynamicweb.DataIntegration.ScheduledTaskAddIns.ExportDataCustomRequestAddin
{
    [AddInName("Dynamicweb.DataIntegration.ScheduledTaskAddIns.ExportDataCustomRequestAddin"), AddInLabel("Export data with custom request add-in"),
    AddInDescription("Export data with custom request add-in"),
     AddInIgnore(false)]
    public class ExportDataCustomRequestAddin : BatchIntegrationScheduledTaskAddin, IDropDownOptions
    {
        /// <summary>
        /// Created once in the constructor and shared by GetOptions, which lists endpoints for the
        /// drop-down, and by GetResponseFromEndpoint, which looks up and executes the chosen one.
        /// </summary>
        EndpointService EndpointService;

        public ExportDataCustomRequestAddin()
        {
            this.EndpointService = new EndpointService();
        }

        [AddInParameter("Preconfigured endpoint"), AddInParameterEditor(typeof(DropDownParameterEditor), "HideParameters=Web_service_URL,Security_key;NewGUI=true")]
        public string Endpoint { get; set; }

        [AddInParameter("Web service URL"), AddInParameterEditor(typeof(TextParameterEditor), "inputClass=NewUIinput;")]
        public string WebServiceURI { get; set; }

        [AddInParameter("Security key"), AddInParameterEditor(typeof(TextParameterEditor), "inputClass=NewUIinput;")]
        public string SecurityKey { get; set; }

        [AddInParameter("Request XML"), AddInParameterEditor(typeof(TextParameterEditor), "inputClass=NewUIinput;infoText=When Preconfigured endpoint is selected: This parameter only works with standard Dynamicweb codeunit service Endpoint")]
        public string RequestXML { get; set; }

        [AddInParameter("Export activity"), AddInParameterEditor(typeof(DropDownParameterEditor), "NewGUI=true;")]
        public string ExportActivity { get; set; }

        [AddInParameter("Export activity settings"), AddInParameterEditor(typeof(TextParameterEditor), "inputClass=NewUIinput;")]
        public string ExportActivitySettings { get; set; }

        public override bool Run()
        {
            SetupLogging();
            // Both flags start true, so a run that never reaches the job, such as one with no
            // export activity selected, ends as a success.
            bool taskSucceded = true; string error = null; bool jobSucceded = true; string jobLogFileFullPath = "";
            try
            {
                CheckAccessToDataIntegrationModule();
                // With no export activity selected, nothing is exported or sent, and
                // ProcessTaskResult still mails "completed successfully".
                if (!String.IsNullOrEmpty(ExportActivity))
                {
                    // Each ';' in the activity name becomes '--', and the timestamp follows the
                    // name with no separator. FFFFFFF drops trailing zero fractions, so the name
                    // length can vary between runs.
                    string jobLogFileName = ExportActivity.Replace(";", "--") + DateTime.Now.ToString("yyyyMMdd-HHmmssFFFFFFF") + ".log";
                    jobLogFileFullPath = SystemInformation.MapPath("/Files/System/Log/DataIntegration/" + jobLogFileName);

                    string filesFolderName = FilesAndFolders.GetFilesFolderName();
                    // The job definition is read from the activity name plus ".xml" in the jobs
                    // folder. Job receives only the log file name, not its full path.
                    Job job = new Job(SystemInformation.MapPath("/Files/" + filesFolderName + "/Integration/jobs/") + ExportActivity + ".xml", System.IO.Path.GetFileName(jobLogFileFullPath));
                    jobSucceded = RunJob(job, jobLogFileFullPath, filesFolderName);

                    if (jobSucceded)
                    {
                        // The cast holds because RunJob rejects any other destination type before
                        // the job runs.
                        string outputXml = ((Providers.XmlProvider.XmlProvider)job.Destination).ReadOutputFile();
                        if (!string.IsNullOrEmpty(outputXml))
                        {
                            SendXml(outputXml);
                        }
                        else
                        {
                            // Reaching this line leaves jobSucceded true, so ProcessTaskResult
                            // sends only the error mail and not the activity log mail.
                            throw new Exception("Xml returned from the data integration activity: '" + ExportActivity + "' is empty");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }
            finally
            {
                // Result processing needs the error message captured by the catch above and the
                // jobSucceded value reached before any exception.
                ProcessTaskResult(jobSucceded, jobLogFileFullPath, error, ref taskSucceded);
            }
            WriteTaskResultToLog(taskSucceded);
            return taskSucceded;
        }

        private bool RunJob(Job job, string jobLogFileFullPath, string filesFolderName)
        {
            // This check sits outside the try below, so its exception goes to Run's catch with
            // jobSucceded still true and no finished notification is sent.
            if (!(job.Destination is Providers.XmlProvider.XmlProvider))
            {
                throw new Exception("Destination Provider in the '" + ExportActivity + "' activity is not XmlProvider");
            }

            bool success;
            try
            {
                job.Destination.WorkingDirectory = SystemInformation.MapPath("/Files/");
                // The trailing slash is added here, so filesFolderName itself is passed without
                // one.
                job.Destination.FilesFolderName = filesFolderName + "/";
                job.Source.WorkingDirectory = SystemInformation.MapPath("/Files/");
                job.Source.FilesFolderName = filesFolderName + "/";

                success = job.Run();
            }
            catch (Exception ex)
            {
                success = false;
                // The message is appended with a timestamp. ProcessTaskResult later reads this
                // file into the failure mail.
                TextFileHelper.WriteTextFile(DateTime.Now.ToString() + ": Error occured: " + ex.Message + Environment.NewLine, jobLogFileFullPath, true);
            }

            // The first argument is a failure flag, hence the negation. The notification is sent
            // for both a failed and a successful run.
            NotificationManager.Notify("DWN_INTEGRATION_JOBFINISHED", new JobFinishedIntegrationArgs(!success, jobLogFileFullPath, job));
            return success;
        }

        private string SendXml(string xml)
        {
            // The settings text goes through ExpandValue before GetRequest parses it into
            // attributes.
            string requestXML = GetRequest(xml, ExpandValue(ExportActivitySettings));

            if (LogRequestAndResponse)
            {
                Logger.Log("Request: " + requestXML + ".");
            }

            // A failure in the remote call is logged inside GetResponse* and thrown on, so it fails
            // the task.
            string responseXML = GetResponse(requestXML);

            if (LogRequestAndResponse)
            {
                Logger.Log("Response: " + responseXML + ".");
            }

            return responseXML;
        }

        private string GetRequest(string xml, string settings)
        {
            var requestDoc = new XmlDocument();
            // With no resolver, external DTDs or entities referenced by the template or the data
            // are not fetched while loading.
            requestDoc.XmlResolver = null;
            requestDoc.LoadXml(RequestXML);

            var dataDoc = new XmlDocument();
            dataDoc.XmlResolver = null;
            dataDoc.LoadXml(xml);

            if (!String.IsNullOrEmpty(settings))
            {
                // Settings are space-separated name=value pairs split at the first '='. For
                // example, mode="full" lang=en sets mode to full and lang to en on the template
                // root. A quoted value cannot hold a space, because the split on spaces happens
                // first. Tokens without '=' are ignored.
                foreach (var setting in settings.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (setting.Contains("="))
                    {
                        var keyValue = setting.Split(new[] { '=' }, 2);
                        string attributeName = keyValue[0];
                        string attributeValue = keyValue[1].Trim(new char[] { '"' });

                        // An attribute that already exists in the template is overwritten, so the
                        // setting wins over the template's value.
                        if (!requestDoc.DocumentElement.HasAttribute(attributeName))
                        {
                            XmlAttribute attribute = requestDoc.CreateAttribute(attributeName);
                            attribute.Value = attributeValue;
                            requestDoc.DocumentElement.Attributes.Append(attribute);
                        }
                        else
                        {
                            requestDoc.DocumentElement.Attributes[attributeName].Value = attributeValue;
                        }
                    }
                }
            }

            var lastSubNode = GetLastSubNode(requestDoc.DocumentElement);
            // The query matches table elements under a tables element at any depth. Each match is
            // placed as a sibling under the target node, without its tables wrapper.
            var tableNodes = dataDoc.SelectNodes("//tables/table");
            if (tableNodes != null && tableNodes.Count > 0)
            {
                foreach (XmlNode tableNode in tableNodes)
                {
                    // ImportNode makes a deep copy owned by requestDoc. AppendChild would reject a
                    // node that still belongs to dataDoc.
                    lastSubNode.AppendChild(requestDoc.ImportNode(tableNode, true));
                }
            }
            else
            {
                // When the output has no tables/table structure, the whole output root is placed
                // into the template.
                lastSubNode.AppendChild(requestDoc.ImportNode(dataDoc.DocumentElement, true));
            }

            return requestDoc.OuterXml;
        }

        /// <summary>
        /// Follows the first child at each level while it is an element and returns the deepest one;
        /// that node receives the data. For a template
        /// &lt;Request&gt;&lt;Body&gt;&lt;Data/&gt;&lt;/Body&gt;&lt;/Request&gt; the data goes into
        /// &lt;Data&gt;. Only first children are followed, so later siblings are never targets.
        /// </summary>
        private XmlNode GetLastSubNode(XmlNode parent)
        {
            if (parent != null)
            {
                // LoadXml keeps the default of dropping insignificant whitespace, so indentation
                // does not stop the descent. A comment or text first child does, and then the
                // current element receives the data.
                if (parent.FirstChild is XmlElement)
                {
                    return GetLastSubNode(parent.FirstChild);
                }
                return parent;
            }
            return null;
        }

        private void ProcessTaskResult(bool jobSucceded, string jobLogFileFullPath, string error, ref bool taskSucceded)
        {
            if (!jobSucceded)
            {
                string message = error;
                // When the log file exists, its full text replaces the caught error in this mail.
                // The error is still mailed separately below.
                if (File.Exists(jobLogFileFullPath))
                {
                    message = File.ReadAllText(jobLogFileFullPath, Encoding.UTF8);
                }
                // A failed job that also set an error produces two error mails: this one and the
                // one below.
                SendMail("ActivityLog:" + Environment.NewLine + message, MessageType.Error);
                taskSucceded = false;
            }

            // This check is separate from the job check. Only a task with neither a failed job nor
            // an error sends the "completed successfully" mail.
            if (!string.IsNullOrEmpty(error))
            {
                taskSucceded = false;
                SendMail(error, MessageType.Error);
            }
            else if (jobSucceded)
            {
                SendMail("Scheduled task completed successfully");
            }

            // The log is copied even when no activity ran, in which case the path is empty.
            AddFileContentToLog(new List<string> { jobLogFileFullPath });
            if (!String.IsNullOrEmpty(error))
            {
                Logger.Log(error);
            }
        }

        public Hashtable GetOptions(string name)
        {
            Hashtable list = new Hashtable();
            switch (name)
            {
                case "Export activity":
                    foreach (var item in GetActivitiesList())
                    {
                        // Hashtable.Add throws on a duplicate key, so a repeated activity name
                        // would fail the whole options call.
                        list.Add(item, item);
                    }
                    break;
                case "Preconfigured endpoint":
                    foreach (var item in EndpointService.GetEndpoints())
                    {
                        // The key is the endpoint id as text. That key is what the Endpoint
                        // property stores and what GetResponseFromEndpoint converts back to a
                        // number.
                        list.Add(item.Id.ToString(), item.Name);
                    }
                    break;
                default:
                    break;
            }

            return list;
        }

        private string GetResponse(string request)
        {
            // A selected endpoint takes precedence, so the web service URL and security key are
            // used only when no endpoint is chosen.
            if (!String.IsNullOrEmpty(Endpoint))
            {
                return GetResponseFromEndpoint(request, Endpoint);
            }

            return GetResponseFromDynamicwebService(request);
        }

        private string GetResponseFromDynamicwebService(string request)
        {
            if (LogRequestAndResponse)
            {
                Logger.Log(String.Format("Request: {0}.", request));
            }
            string responseXML = null;
            try
            {
                // Any exception is logged here and rethrown with its stack intact. Run's catch
                // then turns it into the task error mail.
                responseXML = ErpServiceCaller.GetDataFromRequestString(WebServiceURI, SecurityKey, request, Logger);
            }
            catch (Exception ex)
            {
                Logger.Log(String.Format("Error occured when sending request to remote system: {0}", ex.Message));
                throw;
            }

            if (LogRequestAndResponse)
            {
                Logger.Log(String.Format("Response: {0}.", responseXML));
            }

            return responseXML;
        }

        private string GetResponseFromEndpoint(string request, string endpointId)
        {
            string responseXML = null;
            // The lookup uses the Endpoint property. The endpointId parameter carries the same
            // value from GetResponse and appears only in the not-found message.
            var endpoint = EndpointService.GetEndpointById(Converter.ToInt32(Endpoint));
            if (endpoint != null)
            {
                endpoint.Body = EndpointService.GetDynamicwebServiceSoapBody(endpoint, request);

                if (LogRequestAndResponse)
                {
                    Logger.Log(String.Format("Request: {0}.", request));
                }
                try
                {
                    // Only Dynamicweb service endpoints receive the request in the call itself.
                    // Other endpoints are executed by id alone, with the request passed only
                    // through endpoint.Body set above.
                    if (EndpointService.IsDynamicwebServiceEndpoint(endpoint))
                    {
                        responseXML = EndpointService.Execute(endpoint.Id, EndpointService.GetDynamicwebServiceSoapBody(endpoint, request));
                    }
                    else
                    {
                        responseXML = EndpointService.Execute(endpoint.Id);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Log(String.Format("Error occured when executing endpoint {0}: {1}", endpoint.Id, ex.Message));
                    throw;
                }

                if (LogRequestAndResponse)
                {
                    Logger.Log(String.Format("Response: {0}.", responseXML));
                }
            }
            else
            {
                // This exception reaches Run's catch, so a missing endpoint fails the task through
                // the error mail.
                throw new Exception("Endpoint with Id: " + endpointId + " does not exist");
            }

            return responseXML;
        }
    }
}
