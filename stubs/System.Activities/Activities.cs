// Stand-in for the WF4 runtime (System.Activities), which Mono lacks: the framework's names and
// signatures for only what the workflow and its host call. A WorkflowInvoker runs a CodeActivity directly.
using System.Activities.Hosting;
using System.Collections.Generic;

namespace System.Activities
{
    public abstract class Activity
    {
    }

    public abstract class CodeActivity : Activity
    {
        protected CodeActivity()
        {
        }

        protected abstract void Execute(CodeActivityContext context);

        internal void Run(CodeActivityContext context)
        {
            Execute(context);
        }
    }

    public class ActivityContext
    {
        private readonly WorkflowInstanceExtensionManager extensions;

        internal ActivityContext(WorkflowInstanceExtensionManager extensions)
        {
            this.extensions = extensions;
        }

        public T GetExtension<T>() where T : class
        {
            return extensions.Get<T>();
        }
    }

    public sealed class CodeActivityContext : ActivityContext
    {
        internal CodeActivityContext(WorkflowInstanceExtensionManager extensions) : base(extensions)
        {
        }
    }

    public abstract class Argument
    {
    }

    public abstract class InArgument : Argument
    {
    }

    public sealed class InArgument<T> : InArgument
    {
        private readonly T value;

        public InArgument(T constant)
        {
            value = constant;
        }

        /// <summary>
        /// The context is ignored and the constructor's constant returned, unlike WF4, which reads
        /// the argument's value from the running instance through the context.
        /// </summary>
        public T Get(ActivityContext context)
        {
            return value;
        }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class RequiredArgumentAttribute : Attribute
    {
    }

    public sealed class WorkflowInvoker
    {
        private readonly Activity workflow;

        public WorkflowInvoker(Activity workflow)
        {
            this.workflow = workflow;
            Extensions = new WorkflowInstanceExtensionManager();
        }

        public WorkflowInstanceExtensionManager Extensions { get; }

        /// <summary>
        /// RequiredArgument is not enforced and the returned outputs are always empty, unlike WF4,
        /// which rejects missing required arguments and returns out-argument values.
        /// </summary>
        public IDictionary<string, object> Invoke(IDictionary<string, object> inputs)
        {
            foreach (var input in inputs)
            {
                var property = workflow.GetType().GetProperty(input.Key);
                if (property == null || !typeof(InArgument).IsAssignableFrom(property.PropertyType))
                    throw new ArgumentException("No in-argument " + input.Key);
                property.SetValue(workflow, Activator.CreateInstance(property.PropertyType, input.Value));
            }

            ((CodeActivity)workflow).Run(new CodeActivityContext(Extensions));
            return new Dictionary<string, object>();
        }
    }
}

namespace System.Activities.Hosting
{
    public class WorkflowInstanceExtensionManager
    {
        private readonly Dictionary<Type, Func<object>> providers = new Dictionary<Type, Func<object>>();

        public void Add<T>(Func<T> extensionCreationFunction) where T : class
        {
            providers[typeof(T)] = extensionCreationFunction;
        }

        internal T Get<T>() where T : class
        {
            return providers.TryGetValue(typeof(T), out Func<object> provider) ? (T)provider() : null;
        }
    }
}
