/*
 * Returns the text of an enum value's DescriptionAttribute, or its ToString() when it has none.
 */
using System.Linq;

namespace Core.Extensions;

public static class EnumExtensions
{
    public static string GetDescription(this System.Enum value)
    {
        var description = GetAttributes<System.ComponentModel.DescriptionAttribute>(value).SingleOrDefault();

        if (description != null)
        {
            return description.Description;
        }

        return value.ToString();
    }

    private static TAttribute[] GetAttributes<TAttribute>(System.Enum value) where TAttribute : System.Attribute
    {
        var type = value.GetType();
        var name = System.Enum.GetName(type, value);
        // GetName returns null for a value with no single named member, such as a combination of
        // flags or an undefined number; such values get no attributes and fall back to ToString().
        return name == null ? new TAttribute[0] : (TAttribute[])System.Attribute.GetCustomAttributes(type.GetField(name), typeof(TAttribute));
    }
}
