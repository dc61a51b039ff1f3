using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Cytebex.Core.Logging;

namespace Cytebex.Shared.IoTService.Handlers;

/// <summary>
///   Desired Property handler
/// </summary>
public abstract class DesiredPropertyHandler
{
    /// <summary>
    /// Logs the current and new values of each differing property.
    /// </summary>
    /// <param name="newData">The new data.</param>
    /// <param name="currentData">The current data.</param>
    /// <param name="differences">The differing properties.</param>
    protected static void LogDifferences(object newData, object currentData, List<KeyValuePair<Type, PropertyInfo>> differences)
    {
        // Only the PropertyInfo of each pair is used and the Type key is ignored. Null values are
        // logged as the text "null".
        foreach (var propertyInfo in differences)
        {
            var property = propertyInfo.Value;
            object currentValue = property.GetValue(currentData) != null ? property.GetValue(currentData) : "null";
            object newValue = property.GetValue(newData) != null ? property.GetValue(newData) : "null";
            LogGlobalParameter(property, currentValue, newValue);
        }
    }

    /// <summary>
    ///   Copies each non-null new value onto the current data and logs the current and new values of the property
    /// </summary>
    /// <param name="newData">The new data.</param>
    /// <param name="currentData">The current data.</param>
    /// <param name="differences">The differing properties.</param>
    protected static void HandleDifferences(object newData, object currentData, List<PropertyInfo> differences)
    {
        foreach (var property in differences)
        {
            object currentValue = property.GetValue(currentData) != null ? property.GetValue(currentData) : "null";
            object newValue = property.GetValue(newData) != null ? property.GetValue(newData) : "null";
            // A null new value is skipped, so an absent desired property never clears the current
            // value and is not logged.
            if (property.GetValue(newData) != null)
            {
                // Because of the check above, newValue here is the real value and never the "null"
                // placeholder.
                property.SetValue(currentData, newValue);
                LogGlobalParameter(property, currentValue, newValue);
            }
        }
    }

    /// <summary>
    /// Logs the global parameter.
    /// </summary>
    /// <param name="property">The property.</param>
    /// <param name="currentValue">The current value.</param>
    /// <param name="newValue">The new value.</param>
    public static void LogGlobalParameter(PropertyInfo property, object currentValue, object newValue)
    {
        // Only the exact type Dictionary<string, string> matches. For example, a dictionary
        // holding a=1 and b=2 is logged as "{a:1, b:2}", and a null one as "null".
        if (property.PropertyType.Equals(typeof(Dictionary<string, string>)))
        {
            Dictionary<string, string> currentDictData = currentValue as Dictionary<string, string>;
            string currentDictDataList = currentDictData == null ? "null" : "{" + string.Join(", ", currentDictData.Select(kvp => kvp.Key + ":" + kvp.Value)) + "}";

            Dictionary<string, string> newDictData = newValue as Dictionary<string, string>;
            string newDictDataList = newDictData == null ? "null" : "{" + string.Join(", ", newDictData.Select(kvp => kvp.Key + ":" + kvp.Value)) + "}";

            Log.Verify(LogEnum.C1506, nameof(LogGlobalParameter), property?.Name, currentDictDataList, newDictDataList);
        }
        else
        {
            // Other types are passed to the log unchanged, so their own ToString decides the text.
            Log.Verify(LogEnum.C1506, nameof(LogGlobalParameter), property.Name, currentValue, newValue);
        }
    }
}
