// Stand-in for the Dynamics 365 host: CrmHost.exe <records.xml> <message> <record url>
// loads the records into an in-memory organisation and runs CascadeEntityDeleteWorkflow through WorkflowInvoker.
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Workflow;
using System;
using System.Activities;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;

namespace CrmHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.Error.WriteLine("usage: CrmHost.exe <records.xml> <message> <record url>");
                return 2;
            }

            try
            {
                Run(XDocument.Load(args[0]).Root, args[1], args[2], Console.Out);
                return 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                return 1;
            }
        }

        // Runs the workflow as the host does; an exception that escapes it is the host's to report
        public static void Run(XElement records, string message, string recordUrl, TextWriter trace)
        {
            var service = new OrganizationService(records);
            // Only MessageName and UserId are set; PrimaryEntityName, PrimaryEntityId and the rest
            // stay empty, unlike the platform, which fills them for the triggering record.
            var context = new WorkflowContext { MessageName = message, UserId = Guid.NewGuid() };
            var tracing = new TracingService(trace);

            var invoker = new WorkflowInvoker(new global::CascadeEntityDeleteWorkflow.CascadeEntityDeleteWorkflow());
            invoker.Extensions.Add<IWorkflowContext>(() => context);
            invoker.Extensions.Add<IOrganizationServiceFactory>(() => new OrganizationServiceFactory(service));
            invoker.Extensions.Add<ITracingService>(() => tracing);
            invoker.Invoke(new Dictionary<string, object> { { "SourceEntity", recordUrl } });
        }
    }

    public class OrganizationServiceFactory : IOrganizationServiceFactory
    {
        private readonly IOrganizationService service;

        public OrganizationServiceFactory(IOrganizationService service)
        {
            this.service = service;
        }

        /// <summary>
        /// userId is ignored and one shared service returned, where the platform gives a service
        /// that acts as that user, or as the system for null.
        /// </summary>
        public IOrganizationService CreateOrganizationService(Guid? userId)
        {
            return service;
        }
    }

    public class TracingService : ITracingService
    {
        private readonly TextWriter output;

        public TracingService(TextWriter output)
        {
            this.output = output;
        }

        public void Trace(string format, params object[] args)
        {
            output.WriteLine(args == null || args.Length == 0 ? format : string.Format(format, args));
        }
    }

    public class WorkflowContext : IWorkflowContext
    {
        public string MessageName { get; set; }
        public Guid UserId { get; set; }
        public string StageName { get; set; }
        public int WorkflowCategory { get; set; }
        public int WorkflowMode { get; set; }
        public IWorkflowContext ParentContext { get; set; }
        public int Mode { get; set; }
        public int IsolationMode { get; set; }
        public int Depth { get; set; }
        public string PrimaryEntityName { get; set; }
        public Guid? RequestId { get; set; }
        public string SecondaryEntityName { get; set; }
        public ParameterCollection InputParameters { get; } = new ParameterCollection();
        public ParameterCollection OutputParameters { get; } = new ParameterCollection();
        public ParameterCollection SharedVariables { get; } = new ParameterCollection();
        public Guid InitiatingUserId { get; set; }
        public Guid BusinessUnitId { get; set; }
        public Guid OrganizationId { get; set; }
        public string OrganizationName { get; set; }
        public Guid PrimaryEntityId { get; set; }
        public EntityImageCollection PreEntityImages { get; } = new EntityImageCollection();
        public EntityImageCollection PostEntityImages { get; } = new EntityImageCollection();
        public EntityReference OwningExtension { get; set; }
        public Guid CorrelationId { get; set; }
        public bool IsExecutingOffline { get; set; }
        public bool IsOfflinePlayback { get; set; }
        public bool IsInTransaction { get; set; }
        public Guid OperationId { get; set; }
        public DateTime OperationCreatedOn { get; set; }
    }
}
