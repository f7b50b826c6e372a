/*
 * Builds the tag-to-type map the deserializer needs by creating one instance of every concrete
 * NBCompactRecord type and reading its Tag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common;

namespace Serialization.NBCompact
{
    public static class NBCompactTypeMapBuilder
    {
        public static IReadOnlyDictionary<long,Type> GenerateTypeMap(IEnumerable<Type> types)
        {
           var map = new Dictionary<long,Type>();
           foreach( var type in types.Where(t=>typeof(NBCompactRecord).IsAssignableFrom(t)).Where(t=>!t.IsAbstract) )
           {
                // Each type needs a public parameterless constructor, because the tag is only
                // available on an instance.
                var instance = (NBCompactRecord)Activator.CreateInstance(type);
                // Two types with the same tag make Dictionary.Add throw ArgumentException.
                map.Add(instance.Tag,type);
           }
           return map;
        }

        public static IReadOnlyDictionary<long,Type> GenerateTypeMap(ITypeSet typeset)
        {
            return GenerateTypeMap(typeset.GetTypes());
        }
        
    }
}
