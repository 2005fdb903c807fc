/*
 * An enum TypeConverter that shows each member as its Description text and maps that text back to
 * the member. A member without a Description, or a conversion to a type other than string, is left
 * to EnumConverter's name-based conversion.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;

namespace IQDevice
{
    /// <summary>
    /// Shows an enum member as its [Description] text and reads that text back.
    /// </summary>
    public class EnumToStringUsingDescription : EnumConverter
    {
        public EnumToStringUsingDescription(Type type) : base(type) { }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            if (destinationType == typeof(string) && value != null)
            {
                // The member's field is looked up by name so that its attributes can be read.
                FieldInfo field = EnumType.GetField(Enum.GetName(EnumType, value));
                DescriptionAttribute attr = field == null ? null : (DescriptionAttribute)Attribute.GetCustomAttribute(field, typeof(DescriptionAttribute));
                if (attr != null) return attr.Description;
            }
            return base.ConvertTo(context, culture, value, destinationType);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            if (value is string)
            {
                foreach (FieldInfo field in EnumType.GetFields(BindingFlags.Public | BindingFlags.Static))
                {
                    DescriptionAttribute attr = (DescriptionAttribute)Attribute.GetCustomAttribute(field, typeof(DescriptionAttribute));
                    // The match is exact and case-sensitive, and the first member with that text
                    // wins. A text that matches no Description falls through to the base class,
                    // which parses member names.
                    if (attr != null && attr.Description == (string)value) return field.GetValue(null);
                }
            }
            return base.ConvertFrom(context, culture, value);
        }
    }
}
