// Stand-in for the Genoa plugin common library's REST provider (Torritix.Genoa.Agent.Plugin.Common.GenoaRestProvider):
// sends requests to the Genoa service whose base URL the GENOA_SERVICE_URL setting gives.
using System;
using System.Collections.Generic;
using RestSharp;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Interfaces;

namespace Torritix.Genoa.Agent.Plugin.Common.Interfaces
{
    public interface IGenoaRestProvider
    {
        IRestResponse ExecuteRequest(string api, object body, Method method, Dictionary<string, string> headers, ref List<string> files);
    }
}

namespace Torritix.Genoa.Agent.Plugin.Common.GenoaRestProvider
{
    using Torritix.Genoa.Agent.Plugin.Common.Interfaces;

    public sealed class GenoaRestProvider : IGenoaRestProvider
    {
        public const string ServiceUrlSetting = "GENOA_SERVICE_URL";
        private readonly ILog _log;

        public GenoaRestProvider(IAgent agent, ILog log)
        {
            _log = log;
        }

        /// <summary>
        /// Sends a request to the service's api: each file as a multipart part, the body as JSON when given.
        /// </summary>
        public IRestResponse ExecuteRequest(string api, object body, Method method, Dictionary<string, string> headers, ref List<string> files)
        {
            string baseUrl = Environment.GetEnvironmentVariable(ServiceUrlSetting) ?? "http://127.0.0.1:5080";
            RestRequest request = new(api, method);
            foreach (var header in headers ?? new Dictionary<string, string>())
            {
                request.AddHeader(header.Key, header.Value);
            }
            foreach (string file in files)
            {
                request.AddFile("file", file);
            }
            if (body != null)
            {
                request.AddJsonBody(body);
            }

            IRestResponse response = new RestClient(baseUrl).Execute(request);
            _log.Info($"{method} {baseUrl}/{api} with {files.Count} file(s): {(int)response.StatusCode} {response.ErrorMessage}");
            return response;
        }
    }
}
