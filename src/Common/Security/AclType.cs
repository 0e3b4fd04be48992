using System.Reflection;

namespace Talrenia.Common.Security
{
    public enum AclType
    {
        None,
        ReadOnly,
        ReadWrite
    }

    /// <summary>
    /// Marks a property with the access level a form gives it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class AclAttribute : Attribute
    {
        public AclType Level { get; }

        public AclAttribute(AclType level)
        {
            Level = level;
        }
    }

    public static class AclExtensions
    {
        /// <summary>
        /// The level of the property's AclAttribute, None where it has none.
        /// </summary>
        public static AclType AclAccessLevel(this PropertyInfo property)
        {
            return property.GetCustomAttribute<AclAttribute>(true)?.Level ?? AclType.None;
        }
    }
}
