namespace RecordImporter.Enums
{
    /// <summary>
    /// The kinds of property values the converters tell apart.
    /// </summary>
    public enum PropertyValueType
    {
        Unknown,
        StringType,
        IntegerType,
        DateTimeType,
        CollectionType
    }
}
