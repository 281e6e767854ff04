// Stand-in for the Ixtetor.Vcp framework's extra properties, which no registry serves.
namespace Ixtetor.Vcp.Data;

public interface IHasExtraProperties
{
    Dictionary<string, object> ExtraProperties { get; }
}

public static class HasExtraPropertiesExtensions
{
    public static void SetProperty(this IHasExtraProperties source, string name, object value) => source.ExtraProperties[name] = value;
}
