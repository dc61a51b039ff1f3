using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace Cytebex.Shared.IoTService.Handlers;

/// <summary>
///   Desired property handler of the cloud data: applies the desired values that differ from the app's data
/// </summary>
public class CloudDataPropertyHandler : DesiredPropertyHandler
{
    private static readonly IContractResolver ContractResolver = JsonSerializer.CreateDefault().ContractResolver;

    /// <summary>
    ///   Copies each non-null desired value that differs from the current data onto it, property by property
    ///   within the objects that both hold; desired properties the data does not name are left aside.
    /// </summary>
    /// <param name="desired">The desired properties, named as the data is serialised.</param>
    /// <param name="currentData">The current data.</param>
    /// <returns>Whether a value changed.</returns>
    public bool Apply(JObject desired, object currentData)
    {
        if (ContractResolver.ResolveContract(currentData.GetType()) is not JsonObjectContract contract)
        {
            return false;
        }

        var changed = false;
        var differences = new List<PropertyInfo>();
        foreach (var desiredProperty in desired.Properties().Where(p => p.Value.Type != JTokenType.Null))
        {
            var name = contract.Properties.GetClosestMatchProperty(desiredProperty.Name)?.UnderlyingName;
            var property = name == null ? null : currentData.GetType().GetProperty(name);
            if (property?.CanWrite != true)
            {
                continue;
            }

            var currentValue = property.GetValue(currentData);
            if (desiredProperty.Value is JObject inner && currentValue != null && ContractResolver.ResolveContract(property.PropertyType) is JsonObjectContract)
            {
                changed |= Apply(inner, currentValue);
            }
            else if (currentValue == null || !JToken.DeepEquals(desiredProperty.Value, JToken.FromObject(currentValue)))
            {
                differences.Add(property);
            }
        }

        if (differences.Count > 0)
        {
            HandleDifferences(desired.ToObject(currentData.GetType()), currentData, differences);
        }

        return changed || differences.Count > 0;
    }
}
