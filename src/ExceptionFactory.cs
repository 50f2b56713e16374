/*
 * Holds the ESI file path, device name and module ident of one conversion and turns failures into
 * exceptions that carry them. Callers either ask for an argument exception through CreateArgEx or
 * call Assert, which throws ESI2SDDAppException when its condition is false. Both kinds of
 * exception build their message through CreateExceptionMessage.
 */
using PELTELOR.ElreVia.SafetyESIConverter.SK1.CodingRules;

namespace PELTELOR.ElreVia.SafetyESIConverter.SK1
{
    [ConditionalActivateMessages("AP.Safety")]
    internal class ExceptionFactory
    {
        private string _stNativeDesc = string.Empty;
        private string _stDeviceName = string.Empty;
        private string _stModuleIdent = string.Empty;
        
        /// <summary>
        /// The fields are set before the null checks, which run in the order file, device name,
        /// module ident. An exception for a later argument therefore still reports the earlier
        /// ones, and a null value reaches the message builder, which replaces it before formatting.
        /// </summary>
        internal ExceptionFactory(string stNativeDesc, string stDeviceName, string stModuleIdent)
        {
            _stNativeDesc = stNativeDesc;
            _stDeviceName = stDeviceName;
            _stModuleIdent = stModuleIdent;

            if (stNativeDesc == null)
            {
                throw this.CreateArgEx("stNativeDesc");
            }
            if (stDeviceName == null)
            {
                throw this.CreateArgEx("stDeviceName");
            }
            if (stModuleIdent == null)
            {
                throw this.CreateArgEx("stModuleIdent");
            }
        }

        internal ESI2SDDArgException CreateArgEx(string paramName)
        {
            return new ESI2SDDArgException(_stNativeDesc, _stDeviceName, _stModuleIdent, ErrorID.InvalidParameter, paramName);
        }

        /// <summary>
        /// Null context strings are replaced before formatting. The four ESI error IDs use the
        /// device-description template with the module ident, the ID's name, the ID itself, the
        /// detail name, the device name and the file. All other IDs, including unknown ones through
        /// default, use the internal-error template, which leaves out the module ident and the
        /// ErrorDetail.
        /// </summary>
        internal static string CreateExceptionMessage(string stNativeDesc, string stDeviceName,string stModuleIdent, ErrorID errorID, ErrorDetail errorDetail)
        {
            if (stNativeDesc == null)
            {
                stNativeDesc = string.Empty;
            }
            else
            {
                TestHelper.DoNothingButRespectCodingRules();
            }

            if (stDeviceName == null)
            {
                stDeviceName = string.Empty;
            }
            else
            {
                TestHelper.DoNothingButRespectCodingRules();
            }

            if (stModuleIdent == null)
            {
                stModuleIdent = string.Empty;
            }
            else
            {
                TestHelper.DoNothingButRespectCodingRules();
            }

            
            string stMessage = null;

            switch (errorID)
            {
                case ErrorID.ESICrcError:
                case ErrorID.ESIChannelError:
                case ErrorID.ESIXmlError:
                case ErrorID.ESITelegramLengthError:
                    stMessage = string.Format(
                        PELTELOR.ElreVia.SafetyESIConverter.SK1.Strings.ErrorMessageDevDesc,
                        stModuleIdent,
                        errorID.ToString(),
                        errorID,
                        errorDetail.ToString(),
                        stDeviceName,
                        stNativeDesc);
                    break;

                case ErrorID.Undefined:
                case ErrorID.InvalidParameter:
                case ErrorID.FileCreateError:
                case ErrorID.FileDeleteError:
                case ErrorID.XMLError:
                default:
                    stMessage = string.Format(
                        PELTELOR.ElreVia.SafetyESIConverter.SK1.Strings.ErrorMessageInternalError,
                        errorID,
                        stDeviceName,
                        stNativeDesc);
                    break;
            }

            return stMessage;
        }

        /// <summary>
        /// Throws with this factory's context when the condition is false, and returns without
        /// effect otherwise.
        /// </summary>
        internal void Assert(bool bCondition, ErrorID errorID, ErrorDetail errorDetail)
        {
            if (!bCondition)
            {
                throw new ESI2SDDAppException(_stNativeDesc, _stDeviceName, _stModuleIdent, errorID, errorDetail);
            }
        }
    }
}
