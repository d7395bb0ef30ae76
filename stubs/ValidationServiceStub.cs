/*
 * STAND-IN for the remote CDA validation service that ValidationService posts to. A small
 * HttpListener service on this machine: it takes the {cdaData, templateId} JSON request, writes the
 * CDA to a temporary file, runs the Schematron check of TEMPLATE\VALDN\<templateId>.sch in the
 * template package folder it was started with, and answers the SchematronCheckResult as JSON. A
 * request it cannot decode, or an unknown template id, gets an error status.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torvirix.Rp.Schematron;

namespace Torvirix.Stubs
{
    public class ValidationServiceStub : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _templatePackage;

        /// <param name="prefix">For example http://localhost:8085/ValidationService/Api/CheckCDA/</param>
        /// <param name="templatePackage">The root folder of a template package.</param>
        public ValidationServiceStub(string prefix, string templatePackage)
        {
            _listener.Prefixes.Add(prefix);
            _templatePackage = templatePackage;
        }

        public void Start()
        {
            _listener.Start();
            _listener.BeginGetContext(Accept, null);
        }

        // Requests are taken asynchronously: no thread of this service stays blocked after Dispose.
        private void Accept(IAsyncResult result)
        {
            try
            {
                var context = _listener.EndGetContext(result);
                _listener.BeginGetContext(Accept, null);
                Handle(context);
            }
            catch (Exception)
            {
            }
        }

        private void Handle(HttpListenerContext context)
        {
            var status = HttpStatusCode.OK;
            var answer = "";
            var cdaFile = Path.GetTempFileName();
            try
            {
                var request = JObject.Parse(new StreamReader(context.Request.InputStream).ReadToEnd());
                var templateId = (string)request["templateId"];
                var ruleFile = templateId + ".sch";
                if (templateId == null || templateId.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
                    !File.Exists(Path.Combine(_templatePackage, "TEMPLATE", "VALDN", ruleFile)))
                {
                    status = HttpStatusCode.NotFound;
                    answer = "Unknown template id";
                }
                else
                {
                    File.WriteAllBytes(cdaFile, request["cdaData"].Select(b => (byte)b).ToArray());
                    answer = JsonConvert.SerializeObject(SchematronChecker.CheckFromFile(_templatePackage, ruleFile, cdaFile, false));
                }
            }
            catch (Exception ex)
            {
                status = HttpStatusCode.BadRequest;
                answer = ex.Message;
            }
            finally
            {
                File.Delete(cdaFile);
            }

            var bytes = Encoding.UTF8.GetBytes(answer);
            context.Response.StatusCode = (int)status;
            context.Response.KeepAlive = false;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
