/*
 * Extension helpers for three jobs: deciding which OS types are supported, reading an assembly's
 * version, and registering the Autofac components keyed by OsType. The keys used in both
 * registrations are exactly the five types IsSupported accepts. Debian and Ubuntu map to the
 * apt-based managers, and Rhel, CentOs and Fedora map to the dnf-based ones. Unknown has no key.
 */
using Agent.Common.Services.DependencyManagers;
using Autofac;
using Brinefen.Agent.DataModels.Interfaces.SystemInformation.Contracts;

namespace Agent.Common.Extensions;

public static class OsTypeExtensions
{
    public static bool IsSupported(this OsType osType) =>
        osType is OsType.Ubuntu or OsType.Debian or OsType.Rhel or OsType.CentOs or OsType.Fedora;
}

public static class TypeExtensions
{
    /// <summary>
    /// Returns an empty string when the assembly carries no version.
    /// </summary>
    public static string GetApplicationVersion(this Type type) => type.Assembly.GetName().Version?.ToString() ?? string.Empty;
}

public static class ContainerBuilderExtensions
{
    public static void RegisterPackageManagers(this ContainerBuilder builder)
    {
        // AsSelf is what lets DebianDependencyManager take AptPackageManager directly.
        // SingleInstance means that concrete registration and both keys share one instance.
        builder.RegisterType<AptPackageManager>().AsSelf().Keyed<IPackageManager>(OsType.Debian).Keyed<IPackageManager>(OsType.Ubuntu).SingleInstance();
        builder.RegisterType<DnfPackageManager>().AsSelf().Keyed<IPackageManager>(OsType.Rhel).Keyed<IPackageManager>(OsType.CentOs)
            .Keyed<IPackageManager>(OsType.Fedora).SingleInstance();
    }

    public static void RegisterDependencyManagers(this ContainerBuilder builder)
    {
        builder.RegisterType<DebianDependencyManager>().Keyed<IDependencyManager>(OsType.Debian).Keyed<IDependencyManager>(OsType.Ubuntu).SingleInstance();
        builder.RegisterType<RhelDependencyManager>().Keyed<IDependencyManager>(OsType.Rhel).Keyed<IDependencyManager>(OsType.CentOs)
            .Keyed<IDependencyManager>(OsType.Fedora).SingleInstance();
        // The resolver gets the keyed dependency managers through IIndex, so it needs the two
        // registrations above.
        builder.RegisterType<DependencyManagerResolver>().As<IDependencyManagerResolver>().SingleInstance();
    }
}
