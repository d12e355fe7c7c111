using System;

namespace synchronizer.Models.Export
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class ExportAs : Attribute
    {
        public readonly Type ExportedType;

        public ExportAs(Type type)
        {
            ExportedType = type;
        }
    }
}
