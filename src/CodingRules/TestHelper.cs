namespace PELTELOR.ElreVia.SafetyESIConverter.SK1.CodingRules
{
    /// <summary>
    /// Lets a test change data while the converter runs. Nothing outside the tests implements it.
    /// </summary>
    public interface IDataManipulationManager
    {
        object ManipulateIncomingObject(object value, string id);
    }

    [ConditionalActivateMessages("AP.Safety")]
    public static class TestHelper
    {
        private static IDataManipulationManager _dataManipulationManager;

        /// <summary>
        /// Null unless a test sets it.
        /// </summary>
        public static IDataManipulationManager DataManipulationManager
        {
            get
            {
                return _dataManipulationManager;
            }
            set
            {
                _dataManipulationManager = value;
            }
        }

        /// <summary>
        /// Called by every else-branch with nothing to do, as the coding rules ask for one.
        /// </summary>
        public static void DoNothingButRespectCodingRules()
        {
        }
    }
}
