/*
 * Carries the organisation service, fixed at construction, alongside the execution context,
 * request id and tracing service that callers assign later.
 */
using Microsoft.Xrm.Sdk;
using System;

namespace CascadeEntityDeleteWorkflow
{
    public class PluginData
    {
        public PluginData(IOrganizationService service)
        {
            Service = service;
        }

        public IOrganizationService Service { get; }

        public IExecutionContext ExecutionContext { get; set; }

        public Guid localRequestID { get; set; }

        public ITracingService ITracing { get; set; }
    }
}
