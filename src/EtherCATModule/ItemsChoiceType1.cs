namespace PELTELOR.ElreVia.SafetyESIConverter.SK1.EtherCATModule
{
    /// <summary>
    /// Names the kind of each value in ObjectInfoType.Items, index for index.
    /// </summary>
    internal enum ItemsChoiceType1
    {
        MinData,
        MaxData,
        DefaultData,
        MinValue,
        MaxValue,
        DefaultValue,
        DefaultString,
        SubItem
    }
}
