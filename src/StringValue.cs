using System;

namespace PELTANIX.VUE.ProcessEngine
{
    /// <summary>
    /// Text attached to an enum member. StringEnum.GetStringValue reads it back.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class StringValue : Attribute
    {
        public StringValue(string value)
        {
            Value = value;
        }

        public string Value { get; private set; }
    }
}
