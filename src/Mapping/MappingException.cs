/*
 * Exception that carries the FieldMapping it concerns, set once in the constructor.
 */
namespace synchronizer.Mapping
{
    using System;
    using Domain.Entity;

    public class MappingException : Exception
    {
        public FieldMapping Mapping { get; private set; }

        public MappingException(string text, FieldMapping mapping)
            : base(text)
        {
            Mapping = mapping;
        }
    }
}
