/*
 * Attribute naming the entity type a class maps to, plus an optional mapper class and function
 * name.
 */
using System;

namespace AldeFen.Common.Attributes
{
    public class MapsToAttribute : Attribute
    {
        public Type EntityType { get; set; }
        public Type MapperClass { get; set; }
        public string MapperFunc { get; set; }

        public MapsToAttribute(Type t)
        {
            EntityType = t;
        }
    }
}
