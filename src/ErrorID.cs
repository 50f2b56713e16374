namespace PELTELOR.ElreVia.SafetyESIConverter.SK1
{
    /// <summary>
    /// The kind of error that a conversion ended with; its name and number are in the message.
    /// </summary>
    internal enum ErrorID
    {
        Undefined,
        InvalidParameter,
        FileCreateError,
        FileDeleteError,
        XMLError,
        ESICrcError,
        ESIChannelError,
        ESIXmlError,
        ESITelegramLengthError
    }
}
