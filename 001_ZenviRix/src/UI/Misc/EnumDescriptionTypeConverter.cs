/*
 * Converts enum values to display strings. The DescriptionAttribute text on the enum member is
 * used as a key into the localized resources. If no translation is found, the raw description is
 * returned and a warning is logged. Members without a description fall back to their name, and
 * conversions to any type other than string go to the base EnumConverter.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using NLog;

namespace ZenviRix.UI.Misc;

public class EnumDescriptionTypeConverter : EnumConverter
{
    public EnumDescriptionTypeConverter(Type type) : base(type)
    {
    }

    public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
    {
        if (destinationType != typeof(string))
        {
            return base.ConvertTo(context, culture, value, destinationType);
        }

        // The field is looked up by the value's ToString name, so a value with no matching member,
        // such as an undefined number, gives null here and converts to an empty string.
        var fi = value?.GetType().GetField(value.ToString() ?? string.Empty);
        if (fi == null)
        {
            return string.Empty;
        }

        var attributes = fi.GetCustomAttributes(typeof(DescriptionAttribute), false);

        // Example: a member with no DescriptionAttribute, or with an empty description, returns
        // its member name unchanged.
        if (!attributes.Any() || string.IsNullOrEmpty(((DescriptionAttribute)attributes[0]).Description))
        {
            if (value == null)
            {
                return null;
            }
            return value.ToString();
        }

        var enumDescription = ((DescriptionAttribute)attributes[0]).Description;
        if (string.IsNullOrEmpty(enumDescription))
        {
            if (value == null)
            {
                return null;
            }
            return value.ToString();
        }

        // The description text is itself the resource key, so localizing a member means adding a
        // resource entry whose name equals that description.
        var translation = Properties.Resources.ResourceManager.GetString(enumDescription);
        if (!string.IsNullOrEmpty(translation))
        {
            return translation;
        }

        _logger.Warn($"Enum description not localized: {value}", value.ToString() ?? "Unknown");
        return enumDescription;
    }

    private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
}
