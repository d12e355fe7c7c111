namespace synchronizer.Domain.Entity
{
    public static class MappingMode
    {
        public const int ID = FieldMapping.MAPPING_MODE_WITHOUT_CONVERSION;
    }

    public enum FieldMappingMode
    {
        Values = FieldMapping.MAPPING_MODE_VALUEMAP
    }
}
