using System;

using PELTELOR.ElreVia.SafetyESIConverter.SK1.CodingRules;

namespace PELTELOR.ElreVia.SafetyESIConverter.SK1
{
    /// <summary>
    /// ESI2SDDArgException derives from ArgumentException and 
    /// creates an exception that contains more specific information 
    /// related to a detected error than the former.
    /// </summary>
    [ConditionalActivateMessages("AP.Safety")]
    internal class ESI2SDDArgException : ArgumentException
    {
        private ErrorID _errorID;

        private string _stNativeDesc = string.Empty;
        private string _stDeviceName = string.Empty;
        private string _stModuleIdent = string.Empty;

        /// <summary>
        /// The message is built from the factory's template with ErrorDetail.None, and paramName
        /// names the argument that failed.
        /// </summary>
        internal ESI2SDDArgException(string stNativeDesc, string stDeviceName, string stModuleIdent, ErrorID errorID, string paramName)
            : base(ExceptionFactory.CreateExceptionMessage(stNativeDesc, stDeviceName, stModuleIdent, errorID, ErrorDetail.None), paramName)
        {
            _stNativeDesc = stNativeDesc;
            _stDeviceName = stDeviceName;
            _stModuleIdent = stModuleIdent;
            _errorID = errorID;
        }
    }

    /// <summary>
    /// ESI2SDDAppException derives from ApplicationException and 
    /// creates an exception that contains more specific information 
    /// related to a detected error than the former.
    /// </summary>
    [ConditionalActivateMessages("AP.Safety")]
    internal class ESI2SDDAppException : ApplicationException
    {
        private ErrorID _errorID;
        private ErrorDetail _errorDetail;

        private string _stNativeDesc = string.Empty;
        private string _stDeviceName = string.Empty;
        private string _stModuleIdent = string.Empty;

        /// <summary>
        /// The message is built by ExceptionFactory.CreateExceptionMessage from the same values
        /// that are stored in the fields.
        /// </summary>
        internal ESI2SDDAppException(string stNativeDesc, string stDeviceName, string stModuleIdent, ErrorID errorID, ErrorDetail errorDetail)
            : base(ExceptionFactory.CreateExceptionMessage(stNativeDesc, stDeviceName, stModuleIdent, errorID, errorDetail))
        {
            _stNativeDesc = stNativeDesc;
            _stDeviceName = stDeviceName;
            _stModuleIdent = stModuleIdent;
            _errorID = errorID;
            _errorDetail = errorDetail;
        }
    }
}
