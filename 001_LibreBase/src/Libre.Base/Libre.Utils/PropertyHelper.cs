namespace Cytebex.Core.Utils;

public static class PropertyHelper
{
    /// <summary>
    /// Sets the named property of <paramref name="target"/> and calls <paramref name="onChanged"/> only when the value changed
    /// </summary>
    public static void SetProperty(object target, string propName, object value, Action onChanged = null)
    {
        var property = target.GetType().GetProperty(propName);
        if (Equals(property.GetValue(target), value))
        {
            return;
        }

        property.SetValue(target, value);
        onChanged?.Invoke();
    }
}
