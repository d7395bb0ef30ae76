/*
 * Sends one document file to the remote rule-checking service and parses its JSON reply into a
 * SchematronCheckResult. The file's raw bytes and the template id go in a CdaInfo object. That
 * object is serialised to JSON with the data-contract serializer and posted as the request body.
 * The reply is read with Newtonsoft.Json.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using Torvirix.Rp.Schematron;
using Newtonsoft.Json;

namespace Torvirix.CDAValidation.ValidationLibrary {
    public class ValidationService {

        private static string url = System.Configuration.ConfigurationManager.AppSettings["ValidationServiceUrl"] ?? "https://cda-checker.example/ValidationService/Api/CheckCDA";

        /// <summary>
        /// Reading the file and writing the request body happen outside the try, so errors there
        /// reach the caller. Anything thrown after that, including a non-OK status, results in
        /// null.
        /// </summary>
        public static SchematronCheckResult ValidateCdaUsingValidationService(string cdaFile, string templateid)
        {
            SchematronCheckResult res = null;

            CdaInfo cdainfo = new CdaInfo();
            cdainfo.cdaData = File.ReadAllBytes(cdaFile);
            cdainfo.templateId = templateid;

            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.ContentType = "application/json; charset=utf-8";

            var serializer = new DataContractJsonSerializer(cdainfo.GetType());
            MemoryStream stream = new MemoryStream();
            serializer.WriteObject(stream, cdainfo);
            string json = Encoding.UTF8.GetString(stream.ToArray());

            var streamWriter = new StreamWriter(request.GetRequestStream());
            streamWriter.Write(json);
            streamWriter.Close();
            try {
                using (var httpResponse = (HttpWebResponse)request.GetResponse()) {
                    if (httpResponse.StatusCode != HttpStatusCode.OK)
                    {
                        throw new Exception(String.Format(
                        "Server error (HTTP {0}: {1}).",
                        httpResponse.StatusCode,
                        httpResponse.StatusDescription));
                    }
                    var streamReader = new StreamReader(httpResponse.GetResponseStream());
                    var result = streamReader.ReadToEnd();
                    res = JsonConvert.DeserializeObject<SchematronCheckResult>(result);
                }
            } catch (Exception) {
            }

            return res;
        }
    }

    /// <summary>
    /// Property names become the JSON keys cdaData and templateId, because the attributes set no
    /// Name.
    /// </summary>
    [DataContractAttribute]
    public class CdaInfo {
        [DataMemberAttribute]
        public byte[] cdaData { get; set; }

        [DataMemberAttribute]
        public string templateId { get; set; }

    }
}
