/*
 * Chooses how the WCF web encoder reads a request body from a substring match on its content type.
 * JSON types map to Json; octet-stream, HTML and XML map to Raw; any other type maps to Raw on
 * Mono and to Default elsewhere.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.ServiceModel.Channels;

namespace DM.Service.WCFExtensions
{
    public class RestRawContentTypeMapper : WebContentTypeMapper
    {
        public override WebContentFormat GetMessageFormatForContentType(string contentType)
        {
            Trace.WriteLine(contentType);
            // Matching is by substring and is case-sensitive, so "application/json; charset=utf-8"
            // still counts as JSON.
            if (contentType.Contains("text/json") || contentType.Contains("application/json"))
            {
                return WebContentFormat.Json;
            }
            else if (contentType.Contains("application/octet-stream") || contentType.Contains("text/html") || contentType.Contains("application/xml"))
            {
                return WebContentFormat.Raw;
            }
            else
            {
                // Mono's encoder fails on Default; Windows then takes other types (text/plain) as Raw.
                if (Type.GetType("Mono.Runtime") != null)
                    return WebContentFormat.Raw;
                return WebContentFormat.Default;
            }
        }
    }
}
