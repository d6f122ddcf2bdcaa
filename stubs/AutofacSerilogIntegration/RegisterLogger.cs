// Stand-in for the AutofacSerilogIntegration package, which no registry here serves:
// only ContainerBuilder.RegisterLogger, which makes Serilog's ILogger injectable.
using Autofac;
using Autofac.Core;
using Autofac.Core.Registration;
using Autofac.Core.Resolving.Pipeline;
using Serilog;

namespace AutofacSerilogIntegration;

public static class ContainerBuilderExtensions
{
    /// <summary>Registers Serilog's ILogger, given to each component as Log.ForContext of its type.</summary>
    /// <param name="autowireProperties">Also set the components' settable ILogger properties.</param>
    public static void RegisterLogger(this ContainerBuilder builder, bool autowireProperties = false) =>
        builder.RegisterModule(new LoggerModule(autowireProperties));

    private sealed class LoggerModule(bool autowireProperties) : Module
    {
        protected override void Load(ContainerBuilder builder) => builder.Register(_ => Log.Logger).As<ILogger>();

        protected override void AttachToComponentRegistration(IComponentRegistryBuilder componentRegistry, IComponentRegistration registration)
        {
            var type = registration.Activator.LimitType;
            registration.PipelineBuilding += (_, pipeline) => pipeline.Use(PipelinePhase.ParameterSelection, (context, next) =>
            {
                context.ChangeParameters(context.Parameters.Append(new TypedParameter(typeof(ILogger), Log.ForContext(type))));
                next(context);
                if (autowireProperties && context.Instance != null)
                {
                    foreach (var property in type.GetProperties().Where(p => p.PropertyType == typeof(ILogger) && p.CanWrite))
                    {
                        property.SetValue(context.Instance, Log.ForContext(type));
                    }
                }
            });
        }
    }
}
