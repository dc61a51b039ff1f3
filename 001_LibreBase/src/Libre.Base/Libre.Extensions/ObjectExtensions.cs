namespace Cytebex.Core.Extensions;

public static class ObjectExtensions
{
    /// <summary>
    /// The object's public properties as "Name=Value, ..."
    /// </summary>
    public static string PropertyList(this object value)
    {
        return string.Join(", ", value.GetType().GetProperties()
            .Where(property => property.CanRead && property.GetIndexParameters().Length == 0)
            .Select(property => $"{property.Name}={property.GetValue(value)}"));
    }
}
