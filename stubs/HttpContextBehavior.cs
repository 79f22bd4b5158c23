// Stand-in for what IIS does under aspNetCompatibilityEnabled and Mono's WCF does not:
// sets HttpContext.Current to the request's HttpContext for each call to an operation.
// Registered in Web.config as the service behavior extension "httpContext".
namespace DRAVILIN.WebService
{
    using System;
    using System.Collections.ObjectModel;
    using System.Reflection;
    using System.ServiceModel;
    using System.ServiceModel.Channels;
    using System.ServiceModel.Configuration;
    using System.ServiceModel.Description;
    using System.ServiceModel.Dispatcher;
    using System.Web;

    public class HttpContextBehavior : BehaviorExtensionElement, IServiceBehavior, ICallContextInitializer
    {
        private const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        public override Type BehaviorType => typeof(HttpContextBehavior);

        protected override object CreateBehavior() => new HttpContextBehavior();

        public void ApplyDispatchBehavior(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
            foreach (ChannelDispatcher channelDispatcher in serviceHostBase.ChannelDispatchers)
                foreach (EndpointDispatcher endpoint in channelDispatcher.Endpoints)
                    foreach (DispatchOperation operation in endpoint.DispatchRuntime.Operations)
                        operation.CallContextInitializers.Add(this);
        }

        /// <summary>
        /// This sets only HttpContext.Current, and only for the operation call; under IIS's ASP.NET
        /// compatibility mode the request also passes through the ASP.NET pipeline and its modules.
        /// </summary>
        public object BeforeInvoke(InstanceContext instanceContext, IClientChannel channel, Message message)
        {
            // Mono's HttpRequestContext.Context.Source is the request's HttpContext
            object requestContext = OperationContext.Current.RequestContext;
            object context = requestContext.GetType().GetProperty("Context", Members).GetValue(requestContext);
            HttpContext.Current = (HttpContext)context.GetType().GetProperty("Source", Members).GetValue(context);
            return null;
        }

        public void AfterInvoke(object correlationState)
        {
            HttpContext.Current = null;
        }

        public void AddBindingParameters(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase, Collection<ServiceEndpoint> endpoints, BindingParameterCollection bindingParameters)
        {
        }

        public void Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
        }
    }
}
