/*
 * Builds Newtonsoft.Json contracts that leave out any property marked with either library's
 * JsonIgnore, ForeignKey or InverseProperty; members that are not properties keep the default
 * contract.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Reflection;

namespace Merlin.Helpers
{
    public class IgnoreForeignKeyResolver : DefaultContractResolver
    {
         //忽略某些非id关联的外键字段
        protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
        {
            var prop = base.CreateProperty(member, memberSerialization);
            if (member is PropertyInfo property)
            {
                // The attribute checks run once, when the contract is built; each serialization
                // only reads the stored result.
                var shouldSerialize = !property.GetCustomAttributes<System.Text.Json.Serialization.JsonIgnoreAttribute>().Any();
                shouldSerialize = shouldSerialize && !property.GetCustomAttributes<Newtonsoft.Json.JsonIgnoreAttribute>().Any();
                shouldSerialize = shouldSerialize && !property.GetCustomAttributes<ForeignKeyAttribute>().Any();
                shouldSerialize = shouldSerialize && !property.GetCustomAttributes<InversePropertyAttribute>().Any();

                // This assignment replaces any predicate the base resolver set for the property.
                prop.ShouldSerialize = obj => shouldSerialize;
            }
            return prop;
        }
    }
}
