/*
 * Defines two language labels and a mutable record of one variable's name, type, value and member
 * count, which VAddinServer reads back when it builds replies.
 */
namespace Visualize.DebuggingInfo
{
    class LanguageType
    {
        public const string C_PLUS_PLUS = "C++";
        public const string C_SHARP = "C#";
        public LanguageType() { }
    }

    /// <summary>
    /// Plain get/set holder with no checks: the strings stay null until set and MemberNumber starts
    /// at 0.
    /// </summary>
    class DebugInfo
    {
        // Debug info
        private string _varName;
        private string _varType;
        private string _varValue;
        private int _memberNumber;

        // Properties
        public string VarName
        {
            get { return _varName; }
            set { _varName = value; }
        }

        public string VarType
        {
            get { return _varType; }
            set { _varType = value; }
        }

        public string VarValue
        {
            get { return _varValue; }
            set { _varValue = value; }
        }

        public int MemberNumber
        {
            get { return _memberNumber; }
            set { _memberNumber = value; }
        }
    }
}
