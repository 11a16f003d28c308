/*
 * Client-side WCF helpers. One reads an enum member's StringValue text; the other is a proxy that
 * builds a ChannelFactory from a named configuration endpoint and attaches one object that is both
 * an endpoint behavior and a message inspector. The inspector keeps the same dictionary the proxy
 * exposes, so headers added to MessageHeaderValues after construction still go out on later calls.
 */
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using PELTANIX.VUE.ProcessEngine;

namespace PELTANIX.Service.Extensions
{
    public static class EnumExtensions
    {
        /// <summary>
        /// The StringValue text of the enum member, as StringEnum.GetStringValue gives it.
        /// </summary>
        public static string GetStringValue(this Enum value)
        {
            return StringEnum.GetStringValue(value);
        }
    }

    /// <summary>
    /// A WCF channel for TContract built from the named client endpoint in the configuration, at
    /// the given address. Every entry of MessageHeaderValues goes out as a SOAP header on every
    /// call.
    /// </summary>
    public class DynamicProxy<TContract>
    {
        private readonly ChannelFactory<TContract> factory;
        private TContract client;

        public DynamicProxy(string endpointConfigurationName, string address, SecurityToken token)
        {
            // This dictionary must exist before the behavior is built, because the behavior keeps
            // a reference to this same instance.
            MessageHeaderValues = new Dictionary<string, string>();
            factory = new ChannelFactory<TContract>(endpointConfigurationName, new EndpointAddress(address));
            // Behaviors take effect only if added before the factory opens, which happens at the
            // first CreateChannel through Client.
            factory.Endpoint.Behaviors.Add(new MessageHeaderBehavior(MessageHeaderValues));
        }

        public Dictionary<string, string> MessageHeaderValues { get; private set; }

        public TContract Client
        {
            get
            {
                // The channel is created once, on first access, and the same object is returned
                // for every later call.
                if (client == null)
                {
                    client = factory.CreateChannel();
                }
                return client;
            }
        }

        private class MessageHeaderBehavior : IEndpointBehavior, IClientMessageInspector
        {
            private readonly Dictionary<string, string> headerValues;

            public MessageHeaderBehavior(Dictionary<string, string> headerValues)
            {
                this.headerValues = headerValues;
            }

            public object BeforeSendRequest(ref Message request, IClientChannel channel)
            {
                foreach (KeyValuePair<string, string> header in headerValues)
                {
                    // Each header is an element in the empty namespace holding the value as a
                    // string. For example, key VUE with value 1 adds an element VUE holding 1,
                    // which a receiver finds by name with an empty namespace.
                    request.Headers.Add(MessageHeader.CreateHeader(header.Key, string.Empty, header.Value));
                }
                // No correlation state is needed, since AfterReceiveReply does nothing.
                return null;
            }

            public void AfterReceiveReply(ref Message reply, object correlationState) { }

            public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
            {
                // Registering itself as the inspector here is what makes BeforeSendRequest run for
                // every request on channels from this factory.
                clientRuntime.MessageInspectors.Add(this);
            }

            public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters) { }

            public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher) { }

            public void Validate(ServiceEndpoint endpoint) { }
        }
    }
}
