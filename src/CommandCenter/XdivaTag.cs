/*
 * Holds constant marker strings that VAddinServer puts in front of each field of its replies to
 * xDiva, plus lower-case command words; the class keeps no state and its constructor does nothing.
 */
namespace Visualize.CommandCenter
{
    class XdivaTag
    {
        public const string VARNAME = "<VARNAME>";
        public const string VARTYPE = "<VARTYPE>";
        public const string CLASSNAME = "<CLASSNAME>";
        public const string ATTQUN = "<ATTQUN>";
        public const string VALUE = "<VALUE>";
        public const string ADDR = "<ADDR>";
        public const string ERROR = "<ERROR>";
        public const string VISUALIZE = "visualize";
        public const string UNFOLD = "unfold";
        public const string FOLD = "fold";
        public const string UPDATE = "update";

        public XdivaTag() { }
    }
}
