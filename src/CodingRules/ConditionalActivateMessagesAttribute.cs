using System;

namespace PELTELOR.ElreVia.SafetyESIConverter.SK1.CodingRules
{
    /// <summary>
    /// Marks a class as belonging to the message area that its coding rules are checked for,
    /// e.g. "AP.Safety".
    /// </summary>
    [ConditionalActivateMessages("AP.Safety")]
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ConditionalActivateMessagesAttribute : Attribute
    {
        private readonly string _stArea;

        public ConditionalActivateMessagesAttribute(string stArea)
        {
            _stArea = stArea;
        }

        public string Area
        {
            get
            {
                return _stArea;
            }
        }
    }
}
