using System;

namespace AldeFen.Common.Attributes
{
    /// <summary>
    /// Holds the display text of an enum member; EnumValues reads it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class StringValueAttribute : Attribute
    {
        public string StringValue { get; protected set; }

        public StringValueAttribute(string value)
        {
            StringValue = value;
        }
    }
}
