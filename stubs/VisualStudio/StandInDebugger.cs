// A stand-in for Visual Studio's debugger, paused in the program of a session file: its frames are
// the break locations that stepping reaches in turn, and expressions are read from their locals.
// Only what the add-in calls works; every other member throws.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using EnvDTE;

namespace Visualize.Stubs
{
    public class StandInDebugger : Debugger
    {
        private List<StandInStackFrame> _frames = new List<StandInStackFrame>();
        private int _current = 0;

        /// <summary>
        /// Reads "frame LANGUAGE" headers, each followed by its locals as "name | type | value",
        /// members two spaces deeper than their owner.
        /// </summary>
        public StandInDebugger(string sessionFile)
        {
            List<StandInExpressions> levels = new List<StandInExpressions>();
            foreach (string line in File.ReadAllLines(sessionFile))
            {
                if (line.Trim() == "" || line.StartsWith("#"))
                {
                    continue;
                }
                if (line.StartsWith("frame "))
                {
                    _frames.Add(new StandInStackFrame(line.Substring(6).Trim()));
                    levels = new List<StandInExpressions> { _frames[_frames.Count - 1].Locals };
                    continue;
                }
                int depth = (line.Length - line.TrimStart().Length) / 2;
                string[] fields = line.Trim().Split(new char[] { '|' }, 3);
                StandInExpression local = new StandInExpression(fields[0].Trim(), fields[1].Trim(), fields[2].Trim(), true);
                levels[depth].Add(local);
                levels.RemoveRange(depth + 1, levels.Count - depth - 1);
                levels.Add(local.Members);
            }
        }

        public StackFrame CurrentStackFrame
        {
            get { return _current < _frames.Count ? _frames[_current] : null; }
            // Setting the frame throws here, unlike Visual Studio, which switches the current
            // frame.
            set { throw new NotImplementedException(); }
        }

        public dbgDebugMode CurrentMode
        {
            get { return _current < _frames.Count ? dbgDebugMode.dbgBreakMode : dbgDebugMode.dbgDesignMode; }
        }

        /// <summary>
        /// Each step only moves to the next frame of the session file and ignores
        /// WaitForBreakOrEnd, where Visual Studio runs the debugged program. Past the last frame,
        /// CurrentStackFrame gives null and CurrentMode gives design mode.
        /// </summary>
        public void StepInto(bool WaitForBreakOrEnd) { _current++; }

        public void StepOver(bool WaitForBreakOrEnd) { _current++; }

        public void RunToCursor(bool WaitForBreakOrEnd) { _current++; }

        /// <summary>
        /// Evaluates a path such as "*head->next", "*arr[1]->x" or "*grid[1][0]" over the locals;
        /// a leading "*" dereferences a pointer that is not null.
        /// </summary>
        public Expression GetExpression(string ExpressionText, bool UseAutoExpandRules, int Timeout)
        {
            // UseAutoExpandRules and Timeout are ignored, and only names, members, indexes and one
            // leading "*" are understood, whereas Visual Studio evaluates full expressions. A path
            // that is not found gives IsValidValue false with an empty Type and Value.
            StandInExpression invalid = new StandInExpression(ExpressionText, "", "", false);
            string path = ExpressionText.TrimStart('*').Replace("->", ".").Replace("[", ".[");
            StandInExpressions scope = _frames[_current].Locals;
            StandInExpression found = null;
            foreach (string part in path.Split('.'))
            {
                found = scope.Find(part);
                if (found == null)
                {
                    return invalid;
                }
                scope = found.Members;
            }
            if (!ExpressionText.StartsWith("*"))
            {
                return found;
            }
            if (!found.Type.EndsWith("*") || found.Value.StartsWith("0x00000000"))
            {
                return invalid;
            }
            return new StandInExpression(ExpressionText, found.Type.TrimEnd('*').TrimEnd(), found.Value, true, found.Members);
        }

        public Breakpoints Breakpoints => throw new NotImplementedException();
        public Languages Languages => throw new NotImplementedException();
        public Process CurrentProcess { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public Program CurrentProgram { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public Thread CurrentThread { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public bool HexDisplayMode { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public bool HexInputMode { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public dbgEventReason LastBreakReason => throw new NotImplementedException();
        public Breakpoint BreakpointLastHit => throw new NotImplementedException();
        public Breakpoints AllBreakpointsLastHit => throw new NotImplementedException();
        public Processes DebuggedProcesses => throw new NotImplementedException();
        public Processes LocalProcesses => throw new NotImplementedException();
        public DTE DTE => throw new NotImplementedException();
        public DTE Parent => throw new NotImplementedException();
        public void DetachAll() => throw new NotImplementedException();
        public void StepOut(bool WaitForBreakOrEnd) => throw new NotImplementedException();
        public void Go(bool WaitForBreakOrEnd) => throw new NotImplementedException();
        public void Break(bool WaitForBreakMode) => throw new NotImplementedException();
        public void Stop(bool WaitForDesignMode) => throw new NotImplementedException();
        public void SetNextStatement() => throw new NotImplementedException();
        public void ExecuteStatement(string Statement, int Timeout, bool TreatAsExpression) => throw new NotImplementedException();
        public void TerminateAll() => throw new NotImplementedException();
    }

    public class StandInStackFrame : StackFrame
    {
        private string _language;
        private StandInExpressions _locals = new StandInExpressions();

        public StandInStackFrame(string language)
        {
            _language = language;
        }

        public string Language
        {
            get { return _language; }
        }

        public StandInExpressions Locals
        {
            get { return _locals; }
        }

        Expressions StackFrame.Locals
        {
            get { return _locals; }
        }

        /// <summary>
        /// Only Language and Locals work. FunctionName and the other members throw, where Visual
        /// Studio returns the frame's details.
        /// </summary>
        public string FunctionName => throw new NotImplementedException();
        public string ReturnType => throw new NotImplementedException();
        public Expressions Arguments => throw new NotImplementedException();
        public string Module => throw new NotImplementedException();
        public DTE DTE => throw new NotImplementedException();
        public Thread Parent => throw new NotImplementedException();
        public StackFrames Collection => throw new NotImplementedException();
    }

    public class StandInExpression : Expression
    {
        private string _name;
        private string _type;
        private string _value;
        private bool _isValidValue;
        private StandInExpressions _members;

        public StandInExpression(string name, string type, string value, bool isValidValue, StandInExpressions members = null)
        {
            _name = name;
            _type = type;
            _value = value;
            _isValidValue = isValidValue;
            _members = members ?? new StandInExpressions();
        }

        public string Name
        {
            get { return _name; }
        }

        public string Type
        {
            get { return _type; }
        }

        public string Value
        {
            get { return _value; }
            // Assigning a value throws here, unlike Visual Studio, which writes it into the
            // debugged program.
            set { throw new NotImplementedException(); }
        }

        public bool IsValidValue
        {
            get { return _isValidValue; }
        }

        public StandInExpressions Members
        {
            get { return _members; }
        }

        public Expressions DataMembers
        {
            get { return _members; }
        }

        public DTE DTE => throw new NotImplementedException();
        public Debugger Parent => throw new NotImplementedException();
        public Expressions Collection => throw new NotImplementedException();
    }

    public class StandInExpressions : Expressions
    {
        private List<StandInExpression> _items = new List<StandInExpression>();

        public int Count
        {
            get { return _items.Count; }
        }

        public void Add(StandInExpression item)
        {
            _items.Add(item);
        }

        public IEnumerator GetEnumerator()
        {
            return _items.GetEnumerator();
        }

        /// <summary>
        /// The item of this name; an index such as "[1]" also finds an element named "[0x00000001]".
        /// </summary>
        public StandInExpression Find(string name)
        {
            foreach (StandInExpression item in _items)
            {
                if (item.Name == name || (name.StartsWith("[") && item.Name.StartsWith("[") && Index(item.Name) == Index(name)))
                {
                    return item;
                }
            }
            return null;
        }

        private static int Index(string name)
        {
            string digits = name.Trim('[', ']');
            return digits.StartsWith("0x") ? Convert.ToInt32(digits.Substring(2), 16) : Convert.ToInt32(digits);
        }

        public DTE DTE => throw new NotImplementedException();
        public Debugger Parent => throw new NotImplementedException();
        /// <summary>
        /// Item throws here, so callers can only enumerate, unlike Visual Studio, which returns the
        /// indexed member.
        /// </summary>
        public Expression Item(object index) => throw new NotImplementedException();
    }
}
