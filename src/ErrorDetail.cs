/*
 * Lists the specific defects a failed conversion can report. The tests find these names in
 * exception messages, such as NoSafetyModule for an ident no module has, and UnknownDataType or
 * DataTypeNotFound for broken entries and profiles.
 */
namespace PELTELOR.ElreVia.SafetyESIConverter.SK1
{
    /// <summary>
    /// What exactly was wrong with the device description; named in the message.
    /// </summary>
    internal enum ErrorDetail
    {
        /// <summary>
        /// Listed first, so it is the enum's default value 0.
        /// </summary>
        None,
        NoSafetyModule,
        MissingXmlNode,
        MissingXmlAttribute,
        MissingXmlChildNodes,
        InvalidBooleanLiteral,
        InvalidBitLenFormat,
        InvalidEnumInfo,
        InvalidEnumFormat,
        InvalidHexFormat,
        TxOrRxPdoMissingSubIndex,
        TxOrRxPdoInvalidEntryBitLength,
        UnresolvedStructChannel,
        MissingSubIndex,
        InvalidConnectionParamLength,
        MissingConnectionParameter,
        InvalidEntryLength,
        MissingDataType,
        UnexpectedDataType,
        EmptyEnum,
        InvalidSubItemInfo,
        UnsupportedSubItemInfo,
        InvalidMinMax,
        InvalidDefaultValue,
        DataTypeLengthMismatch,
        UnknownDataType,
        MissingDataTypesElement,
        DataTypeNotFound
    }
}
