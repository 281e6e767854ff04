// Stand-in for the Ixtetor.Vcp framework's dependency markers, which no registry serves. The modules register
// their services themselves, so nothing scans for these.
namespace Ixtetor.Vcp.DependencyInjection;

public interface ITransientDependency;

[AttributeUsage(AttributeTargets.Class)]
public class DependencyAttribute : Attribute
{
    public bool TryRegister { get; set; }
}
