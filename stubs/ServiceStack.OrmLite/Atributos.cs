// Stand-in for the ServiceStack.OrmLite / ServiceStack.DataAnnotations attributes (the package is not served).
using System;

namespace ServiceStack.DataAnnotations
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property)]
    public class AliasAttribute : Attribute
    {
        public string Name { get; set; }

        public AliasAttribute(string name)
        {
            Name = name;
        }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class AutoIncrementAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class PrimaryKeyAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class DefaultAttribute : Attribute
    {
        public Type DefaultType { get; set; }
        public string DefaultValue { get; set; }

        /// <summary>
        /// Only the (Type, string) constructor exists in this stub, whereas ServiceStack's
        /// DefaultAttribute can also be given a plain int, double or string.
        /// </summary>
        public DefaultAttribute(Type defaultType, string defaultValue)
        {
            DefaultType = defaultType;
            DefaultValue = defaultValue;
        }
    }
}

namespace ServiceStack.OrmLite
{
    [AttributeUsage(AttributeTargets.Class)]
    public class SchemaAttribute : Attribute
    {
        public string Name { get; set; }

        public SchemaAttribute(string name)
        {
            Name = name;
        }
    }
}
