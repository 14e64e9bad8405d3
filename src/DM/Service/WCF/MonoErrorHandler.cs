using System;
using System.Net;
using System.Runtime.Serialization.Json;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Dispatcher;

namespace DM.Service.WCF
{
    /// <summary>
    /// Under Mono the web behavior answers only a missing endpoint; any other exception of an
    /// operation becomes a SOAP fault that Mono cannot write, and the process dies. This handler
    /// answers it as an HTTP 400 with the exception detail in JSON, as the service does on Windows
    /// with includeExceptionDetailInFaults.
    /// </summary>
    public class MonoErrorHandler : IErrorHandler
    {
        public bool HandleError(Exception error)
        {
            return false;
        }

        public void ProvideFault(Exception error, MessageVersion version, ref Message fault)
        {
            if (fault != null)
                return;
            fault = Message.CreateMessage(version, null, new ExceptionDetail(error), new DataContractJsonSerializer(typeof(ExceptionDetail)));
            fault.Properties.Add(WebBodyFormatMessageProperty.Name, new WebBodyFormatMessageProperty(WebContentFormat.Json));
            var response = new HttpResponseMessageProperty { StatusCode = HttpStatusCode.BadRequest };
            response.Headers[HttpResponseHeader.ContentType] = "application/json";
            fault.Properties.Add(HttpResponseMessageProperty.Name, response);
        }
    }
}
