/*
 * Adds CORS headers to the replies of a WCF endpoint. The behavior is attached either in code or
 * through CustomHeaderBehaviorElement in behaviorExtensions config. Only the dispatch side acts:
 * it registers a message inspector that is given the header set from CorsHeaders. The binding,
 * client and validation hooks are left empty, so client endpoints are unchanged.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.ServiceModel.Channels;
using System.ServiceModel.Configuration;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;

namespace DM.Service.WCF
{
    /// <summary>
    /// Endpoint behavior that installs CustomHeaderMessageInspector, so every reply carries the
    /// CORS headers.
    /// </summary>
    public class CustomHeaderBehavior : IEndpointBehavior
    {
        /// <summary>
        /// Returns a new dictionary on each call. The headers allow any origin, the three listed
        /// methods and the User-Name request header.
        /// </summary>
        public static Dictionary<string, string> CorsHeaders()
        {
            return new Dictionary<string, string>
            {
                { "Access-Control-Allow-Origin", "*" },
                { "Access-Control-Allow-Methods", "GET, POST, OPTIONS" },
                { "Access-Control-Allow-Headers", "Content-Type, Accept, User-Name" }
            };
        }

        public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters) { }

        public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime) { }

        public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
        {
            // Called when the host builds this endpoint's dispatcher, so each endpoint gets its
            // own inspector with its own header dictionary.
            endpointDispatcher.DispatchRuntime.MessageInspectors.Add(new CustomHeaderMessageInspector(CorsHeaders()));
        }

        public void Validate(ServiceEndpoint endpoint) { }
    }

    /// <summary>The config element (behaviorExtensions) of CustomHeaderBehavior.</summary>
    public class CustomHeaderBehaviorElement : BehaviorExtensionElement
    {
        /// <summary>
        /// WCF uses BehaviorType to check the extension and calls CreateBehavior for each use of
        /// the element in config.
        /// </summary>
        public override Type BehaviorType { get { return typeof(CustomHeaderBehavior); } }

        protected override object CreateBehavior()
        {
            return new CustomHeaderBehavior();
        }
    }
}
