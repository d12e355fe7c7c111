/*
 * Defines a class-only attribute, usable once per class, that records one Type passed to its
 * constructor.
 */
using System;

namespace synchronizer.Models.Export
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class ExportAsAttribute : Attribute
    {
        public readonly Type ExportedType;

        public ExportAsAttribute(Type type)
        {
            // The argument is stored without checks, so a null type is kept as null.
            ExportedType = type;
        }
    }
}
