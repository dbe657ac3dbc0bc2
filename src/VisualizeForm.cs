/*
 * Implements the input dialog and debugger queries for visualizing a variable while a Visual
 * Studio debugging session is stopped. The user types a name, and Confirm resolves it through the
 * DTE debugger against the current stack frame. It normalizes the variable's name, type and value
 * into the shared VAddinServer debug info, then starts the server thread once and sends a
 * visualize command through VAddinClient. The other public methods answer later requests: the
 * member layout of a struct type, scope and pointer validity checks, and stepping. SetDTE2 must
 * run before any of these, because every lookup reads the static _theDTE.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using EnvDTE;
using EnvDTE80;
using Visualize.CommandCenter;
using Visualize.DebuggingInfo;
using Visualize.Network;

namespace Visualize
{
    /// <summary>
    /// Only one form is reachable at a time, through VFormInstance; closing, Cancel and Reset clear
    /// that reference so the next access builds a fresh form.
    /// </summary>
    public class VisualizeForm : Form
    {
        #region Singleton

        /// <summary>
        /// Singleton Pattern:There is only one VisualizeForm throughout the whole debugging phase
        /// </summary>
        private static VisualizeForm vFormInstance = null;

        /// <summary>
        /// Store the DTE2 Object. so that we can query the variable value, type etc. It is shared,
        /// so the form built after a Cancel still serves the tool's requests.
        /// </summary>
        private static EnvDTE80.DTE2 _theDTE = null;

        /// <summary>
        /// RetrieveVarInfo sets this to true for any name containing "]" or "."; init sets it back
        /// to false.
        /// </summary>
        private bool _isObjectType;     //Is current selected variable a user-defined object type

        /// <summary>
        /// Holds the raw textbox text at Confirm, stored whether or not the lookup succeeded.
        /// </summary>
        private string _userInputVarName;
        /// <summary>
        /// Holds the base name before the first "[" or "." and is set only on the bracket/dot path.
        /// A plain local name leaves the previous value in place.
        /// </summary>
        private string _curVarName;
        /// <summary>
        /// Nothing in this class reads or writes this except its property.
        /// </summary>
        private int _objectArrayDim;

        /// <summary>
        /// Every bracketed or dotted name that resolved, in order and with repeats. GetMembersInfo
        /// re-evaluates these as pointer expressions. A new instance starts with an empty list.
        /// </summary>
        private List<string> _varNameList = new List<string>();

        #endregion


        /// <summary>
        /// Creates the form on first access and again whenever the static field has been cleared.
        /// The new form has no controls until init runs, because the constructor is empty.
        /// </summary>
        public static VisualizeForm VFormInstance
        {
            get
            {
                if (vFormInstance == null)
                {
                    vFormInstance = new VisualizeForm();
                }
                return vFormInstance;
            }
        }

        private IContainer components;
        private Label lbl_visualize;
        private TextBox txtbox_inuptVarName;
        private Button btn_confirm;
        private Button btn_cancel;
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the label, textbox and the two buttons, and wires Confirm and Cancel. It also
        /// subscribes the form's own FormClosing and Load events each time it runs.
        /// </summary>
        private void InitializeComponent()
        {
            this.lbl_visualize = new Label();
            this.txtbox_inuptVarName = new TextBox();
            this.btn_confirm = new Button();
            this.btn_cancel = new Button();
            this.SuspendLayout();
            // 
            // lbl_visualize
            // 
            this.lbl_visualize.AutoSize = true;
            this.lbl_visualize.Font = new Font("Verdana", 12F, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.lbl_visualize.Location = new Point(26, 22);
            this.lbl_visualize.Name = "lbl_visualize";
            this.lbl_visualize.Size = new Size(95, 18);
            this.lbl_visualize.TabIndex = 0;
            this.lbl_visualize.Text = "Visualize :";
            // 
            // txtbox_inuptVarName
            // 
            this.txtbox_inuptVarName.Font = new Font("Verdana", 12F, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.txtbox_inuptVarName.Location = new Point(29, 61);
            this.txtbox_inuptVarName.Name = "txtbox_inuptVarName";
            this.txtbox_inuptVarName.Size = new Size(223, 27);
            this.txtbox_inuptVarName.TabIndex = 1;
            // 
            // btn_confirm
            // 
            this.btn_confirm.Font = new Font("Verdana", 12F, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.btn_confirm.Location = new Point(29, 110);
            this.btn_confirm.Name = "btn_confirm";
            this.btn_confirm.Size = new Size(92, 35);
            this.btn_confirm.TabIndex = 2;
            this.btn_confirm.Text = "Confirm";
            this.btn_confirm.UseVisualStyleBackColor = true;
            this.btn_confirm.Click += new EventHandler(this.btn_confirm_Click);
            // 
            // btn_cancel
            // 
            this.btn_cancel.Font = new Font("Verdana", 12F, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.btn_cancel.Location = new Point(160, 110);
            this.btn_cancel.Name = "btn_cancel";
            this.btn_cancel.Size = new Size(92, 35);
            this.btn_cancel.TabIndex = 3;
            this.btn_cancel.Text = "Cancel";
            this.btn_cancel.UseVisualStyleBackColor = true;
            this.btn_cancel.Click += new EventHandler(this.btn_cancel_Click);
            // 
            // VisualizeForm
            // 
            this.AutoScaleDimensions = new SizeF(6F, 12F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(284, 162);
            this.Controls.Add(this.btn_cancel);
            this.Controls.Add(this.btn_confirm);
            this.Controls.Add(this.txtbox_inuptVarName);
            this.Controls.Add(this.lbl_visualize);
            this.Name = "VisualizeForm";
            this.Text = "Input:";
            this.FormClosing += new FormClosingEventHandler(this.VisualizeForm_FormClosing);
            this.Load += new EventHandler(this.VisualizeForm_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        /// <summary>
        /// Protected, so outside code can only obtain the form through VFormInstance. It creates no
        /// controls.
        /// </summary>
        protected VisualizeForm()
        {
            //Singleton's constructor should be protected.
        }
        public void init()
        {
            // The form outlives a Confirm, so the next command replaces its controls, not adds more.
            Controls.Clear();
            InitializeComponent();
            this.Visible = true;
            _isObjectType = false;
        }

        /// <summary>
        /// The field is static, so every later instance, including one built by VFormInstance after
        /// Cancel, uses this same DTE.
        /// </summary>
        public void SetDTE2(DTE2 dte)
        {
            _theDTE = dte;
        }

        public DTE2 GetDTE2()
        {
            return _theDTE;
        }

        public bool IsObjectType
        {
            get { return _isObjectType; }
            set { _isObjectType = value; }
        }

        public string UserInputVarName
        {
            get { return _userInputVarName; }
            set { _userInputVarName = value; }
        }

        public string CurVarName
        {
            get { return _curVarName; }
            set { _curVarName = value; }
        }


        public int ObjectArrayDim
        {
            get { return _objectArrayDim; }
            set { _objectArrayDim = value; }
        }

        public void ShowDebugInfo(string info)
        {

        }

        /// <summary>
        /// Only drops the static reference; it neither closes nor disposes the current form. The
        /// DTE stays set.
        /// </summary>
        public void Reset()
        {
            vFormInstance = null;
        }

        /// <summary>
        /// Retrive the Var's information
        /// </summary>
        /// <param name="varName"></param>
        public bool RetrieveVarInfo(string varName)
        {
            DebugInfo info;

            /*String contain "]" or "." should be considered as Obj type*/
            if (varName.Contains("]") || varName.Contains("."))
            {
                // The result starts as null, so one of the branches below must assign it before
                // VarType is read.
                info = null;
                _isObjectType = true;
                SetCurVarName(varName);

                // The order of these branches matters. "grid[1][2].x" contains both "][" and ".",
                // so it must be tested first. Then "grid[1][2]" goes to the 2D handler,
                // "arr[3].item" to the 1D member handler, "arr[3]" to the 1D handler, and
                // "blocks.item._value" to AnalyzeVarName.
                if (varName.Contains("][") && varName.Contains("."))
                {
                    info = MemOf2DArrayHandler(varName);
                }
                else if (varName.Contains("]["))
                {
                    info = TwoDimArrayHandler(varName);
                }
                else if (varName.Contains("[") && varName.Contains("]") && varName.Contains("."))
                {
                    info = MemOf1DArrayHandler(varName);
                }
                else if (varName.Contains("[") && varName.Contains("]"))
                {
                    info = OneDimArrayHandler(varName);
                }
                else if (varName.Contains("."))
                {
                    info = AnalyzeVarName(varName);
                }

                // A name that was not found leaves the type unset, and the lookup fails.
                if (info.VarType == null) return false;

                // Reached only when a type was found. The name is stored unchanged, brackets and
                // dots included.
                SetVarName(varName);
                SetVarType(info.VarType);
                SetVarValue(info.VarValue);

                // Recorded so GetMembersInfo can later rebuild it as a dereferenced pointer
                // expression.
                _varNameList.Add(varName);
                return true;
            }

            // Plain names are compared exactly against the frame's locals, and the first match
            // wins. This path neither records the name in _varNameList nor changes _isObjectType.
            foreach (Expression e in _theDTE.Debugger.CurrentStackFrame.Locals)
            {
                if (e.Name == varName)
                {
                    SetVarName(e.Name);
                    SetVarType(e.Type);
                    SetVarValue(e.Value);

                    return true;
                }
            }
            MessageBox.Show("Var not found", "ERROR");
            return false;
        }

        /// <summary>
        /// "[" is checked before ".", so "arr[3].item" gives "arr", "blocks.item" gives "blocks",
        /// and "a.b[1]" gives "a.b".
        /// </summary>
        private void SetCurVarName(string varName)
        {
            if (varName.Contains("["))
            {
                _curVarName = varName.Substring(0, varName.IndexOf("["));
                return;
            }
            if (varName.Contains("."))
            {
                _curVarName = varName.Substring(0, varName.IndexOf("."));
            }
        }



        /// <summary>
        /// Basically it only handle the non array-type member. 
        /// Such as blocks.item._value
        /// </summary>
        /// <param name="varName"></param>
        /// <returns></returns>
        private DebugInfo AnalyzeVarName(string varName)
        {
            DebugInfo info = new DebugInfo();
            Expressions vars = _theDTE.Debugger.CurrentStackFrame.Locals;
            // "blocks.item._value" splits into three parts, and the walk below consumes them one
            // level at a time.
            string[] memNames = varName.Split('.');

            // If the first part is not a local, GetDataMembers shows its message and returns null.
            // The loop then never runs, and info comes back with no type.
            vars = GetDataMembers(memNames[0], _theDTE.Debugger.CurrentStackFrame.Locals);

            // Walks down one member level per step, stopping one before the end so the last name
            // can be read as a value. For "blocks.item._value": vars starts as the members of
            // blocks, i=0 moves to the members of item, and i=1 reads _value from them. For a
            // two-part name "a.b", i=0 reads b directly. A missing name ends the walk.
            for (int i = 0; vars != null && i < memNames.Length; i++) {
                if (i == memNames.Length - 2)
                {
                    string lastMemName = memNames[i + 1];
                    Expression lastMem = GetSpecificMem(lastMemName, vars);
                    if (lastMem == null) break;
                    info.VarType = lastMem.Type;
                    info.VarValue = lastMem.Value;
                    break;
                }
                string nextMemName = memNames[i + 1];
                vars = GetDataMembers(nextMemName, vars);
            }
            return info;
        }

        /// <summary>
        /// Return the dataMembers of the specified memName.
        /// </summary>
        /// <param name="targetMemName"> memName to search</param>
        /// <param name="memCollection">Corresponding Expression collection</param>
        /// <returns></returns>
        private Expressions GetDataMembers(string targetMemName, Expressions memCollection)
        {
            // Linear search by exact name that returns the first match's DataMembers. On no match
            // it shows a message box and returns null, so callers must test for null.
            foreach (Expression e in memCollection)
            {
                if (e.Name == targetMemName)
                {
                    return e.DataMembers;
                }
            }
            MessageBox.Show("Something Wrong!");
            return null;
        }

        private Expression GetSpecificMem(string targetMemName, Expressions memCollection)
        {
            // Same search as GetDataMembers, but it returns the matching expression itself so its
            // Type and Value can be read.
            foreach (Expression e in memCollection)
            {
                if (e.Name == targetMemName)
                {
                    return e;
                }
            }
            MessageBox.Show("Something Wrong!");
            return null;
        }

        private void SetVarName(string name)
        {
            VAddinServer.ServerInstance.TheDebugInfo.VarName = name;
        }

        private void SetVarType(string type)
        {
            // Rewrites the debugger's type string; the rules run in order and the first match
            // wins. A dotted type in a C# frame gets "*" appended, e.g. "System.String" gives
            // "System.String*". The caller has already ensured type is not null.
            if (_theDTE.Debugger.CurrentStackFrame.Language == LanguageType.C_SHARP && type.Contains("."))
            {
                VAddinServer.ServerInstance.TheDebugInfo.VarType = type + "*";
                return;
            }
            // Joins the first two space-separated tokens, e.g. "vector<int> *" gives
            // "vector<int>*".
            if (type.Contains("vector"))
            {
                List<string> temp = type.Split(' ').ToList();
                VAddinServer.ServerInstance.TheDebugInfo.VarType = (temp[0] + temp[1]);
                return;
            }
            // An array-of-pointers type is split on spaces, and tokens 0 and 2 are kept, e.g. "int
            // * [3]" gives "(int*)[3]*".
            if (type.Contains('*') && type.Contains('[') && type.Contains(']')) {
                List<string> temp = type.Split(' ').ToList();
                VAddinServer.ServerInstance.TheDebugInfo.VarType = "(" + temp[0] + "*)" + temp[2] + "*";
                return;
            }
            // Removes only the first space, e.g. "Node *" gives "Node*".
            if (type.Contains(' '))
            {
                int idx = type.IndexOf(' ');
                VAddinServer.ServerInstance.TheDebugInfo.VarType = type.Remove(idx, 1);
                return;
            }
            // An empty type string is reported with the marker "!BAD!" instead of being sent
            // blank.
            if (type == "")
            {
                VAddinServer.ServerInstance.TheDebugInfo.VarType = "!BAD!";
                return;
            }
            VAddinServer.ServerInstance.TheDebugInfo.VarType = type;
        }

        private void SetVarValue(string value)
        {
            // A value beginning with an all-zero address is reported as "null".
            if (value.StartsWith("0x00000000"))
            {
                VAddinServer.ServerInstance.TheDebugInfo.VarValue = "null";
                return;
            }
            // Keeps only the text before the first space, e.g. "0x0040a1b0 {next=...}" gives
            // "0x0040a1b0".
            if (value.Contains(' '))
            {
                int idx = value.IndexOf(' ');
                VAddinServer.ServerInstance.TheDebugInfo.VarValue = value.Remove(idx);
                return;
            }
            VAddinServer.ServerInstance.TheDebugInfo.VarValue = value;
        }


        /// <summary>
        /// Look up the element of a 1D array, such as arr[3]
        /// </summary>
        /// <param name="varName"></param>
        /// <returns></returns>
        private DebugInfo OneDimArrayHandler(string varName)
        {
            DebugInfo info = new DebugInfo();
            // "arr[3]" gives the base name "arr" and the index 3. Only the current frame's locals
            // are searched.
            string extractedName = varName.Substring(0, varName.IndexOf("["));
            int index1d = GetNumFromBrackets(varName);

            foreach (Expression e in _theDTE.Debugger.CurrentStackFrame.Locals)
            {
                if (e.Name == extractedName)
                {
                    foreach (Expression dataMember in e.DataMembers)
                    {
                        // Each element's Name, such as "[3]", is parsed by GetArrDecimalIndex
                        // before it is compared. If nothing matches, info keeps null fields.
                        if (GetArrDecimalIndex(dataMember.Name) == index1d)
                        {
                            info.VarType = dataMember.Type;
                            info.VarValue = dataMember.Value;
                            break;
                        }
                    }
                    break;
                }
            }
            return info;
        }

        /// <summary>
        /// Look up the member of an element of a 1D array, such as arr[3].item
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        private DebugInfo MemOf1DArrayHandler(string str)
        {
            DebugInfo info = new DebugInfo();
            string extractedName = str.Substring(0, str.IndexOf("["));
            int index1d = GetNumFromBrackets(str);
            // The member name is everything after the first dot. For "arr[3].item" that is "item",
            // matched against the element's direct members only.
            string memName = str.Substring(str.IndexOf(".") + 1);

            foreach (Expression e in _theDTE.Debugger.CurrentStackFrame.Locals)
            {
                if (e.Name == extractedName)
                {
                    foreach (Expression item in e.DataMembers)
                    {
                        if (GetArrDecimalIndex(item.Name) == index1d)
                        {
                            foreach (Expression mem in item.DataMembers)
                            {
                                if (mem.Name == memName)
                                {
                                    info.VarType = mem.Type;
                                    info.VarValue = mem.Value;
                                    break;
                                }
                            }
                            break;
                        }
                    }
                    break;
                }
            }
            return info;
        }

        /// <summary>
        /// Parses the text between the first "[" and the first "]", e.g. "arr[12]" gives 12.
        /// Convert.ToInt32 throws if that text is not a number.
        /// </summary>
        private int GetNumFromBrackets(string str)
        {
            int start = str.IndexOf("[") + 1;
            int end = str.IndexOf("]");
            str = str.Substring(start, end - start);
            return Convert.ToInt32(str);
        }
        private DebugInfo TwoDimArrayHandler(string str)
        {
            DebugInfo info = new DebugInfo();
            string extractedName = str.Substring(0, str.IndexOf("["));
            // For "grid[2][5]", start1 is 4 and end1 is 6, so the first index reads "2". The rest
            // becomes "5]", and the second index reads "5".
            int start1 = str.IndexOf("[");
            int end1 = str.IndexOf("][");
            int index1d = Convert.ToInt32(str.Substring(start1 + 1, end1 - start1 - 1));
            str = str.Substring(end1 + 2);

            end1 = str.IndexOf("]");

            int index2d = Convert.ToInt32(str.Substring(0, end1));

            // The lookup goes through GetDataMembers, so an unknown base name shows a message box
            // and returns an empty info.
            Expressions expressions = GetDataMembers(extractedName, _theDTE.Debugger.CurrentStackFrame.Locals);
            if (expressions == null) return info;

            foreach (Expression e in expressions)
            {
                // Outer members are matched against the first index, and each match's members
                // against the second.
                int index = GetArrDecimalIndex(e.Name);

                if (index.Equals(index1d))
                {
                    foreach (Expression item in e.DataMembers)
                    {
                        if (GetArrDecimalIndex(item.Name).Equals(index2d))
                        {
                            info.VarType = item.Type;
                            info.VarValue = item.Value;
                            break;
                        }
                    }
                    break;
                }
            }
            return info;
        }

        private DebugInfo MemOf2DArrayHandler(string str)
        {
            DebugInfo info = new DebugInfo();
            string extractedName = str.Substring(0, str.IndexOf("["));
            // Everything after the first dot, e.g. "grid[1][2].x" gives "x". The two indices are
            // parsed as in TwoDimArrayHandler.
            string memName = str.Substring(str.IndexOf(".") + 1);
            int start1 = str.IndexOf("[");
            int end1 = str.IndexOf("][");
            int num1d = Convert.ToInt32(str.Substring(start1 + 1, end1 - start1 - 1));
            str = str.Substring(end1 + 2);

            end1 = str.IndexOf("]");

            int num2d = Convert.ToInt32(str.Substring(0, end1));

            Expressions expressions = GetDataMembers(extractedName, _theDTE.Debugger.CurrentStackFrame.Locals);
            if (expressions == null) return info;

            foreach (Expression e in expressions)
            {
                int index = GetArrDecimalIndex(e.Name);

                if (index.Equals(num1d))
                {
                    foreach (Expression item in e.DataMembers)
                    {
                        if (GetArrDecimalIndex(item.Name).Equals(num2d))
                        {
                            foreach (Expression mem in item.DataMembers)
                            {
                                if (mem.Name == memName)
                                {
                                    info.VarType = mem.Type;
                                    info.VarValue = mem.Value;
                                    break;
                                }
                            }
                            break;
                        }
                    }
                    break;
                }
            }
            return info;
        }

        private int GetArrDecimalIndex(string arrMemName)
        {
            // Any name containing 'x' is read as hex up to "]", e.g. "[0x1a]" gives 26. Otherwise
            // the first character is dropped and the rest is read as decimal, e.g. "[7]" gives 7.
            if (arrMemName.Contains('x'))
            {
                //Hexdemial for 2d array 
                string decimalIndex = arrMemName.Substring(arrMemName.IndexOf('x') + 1);
                decimalIndex = decimalIndex.Substring(0, decimalIndex.IndexOf(']'));
                return Convert.ToInt32(decimalIndex, 16);
            }
            else
            {
                string decimalIndex = arrMemName.Substring(1);  //ignore the first character "["
                decimalIndex = decimalIndex.Substring(0, decimalIndex.IndexOf(']'));
                return Convert.ToInt32(decimalIndex);
            }
        }


        /// <summary>
        /// Builds a member-layout message for the first variable whose type starts with className,
        /// or an empty string if none does. Previously resolved names are tried first, then the
        /// current frame's locals.
        /// </summary>
        public string GetMembersInfo(string className)
        {

            string returnMsgForStruct = "";

            foreach (string varname in _varNameList)
            {
                // "list.head" becomes "*list->head", so the debugger evaluates the pointed-to
                // object. Bracketed names keep their brackets.
                string exprName = varname.Replace(".", "->");
                exprName = "*" + exprName;

                // VFormInstance reads the same static DTE, but it creates a new form if the static
                // field has been cleared.
                Expression expr = VFormInstance.GetDTE2().Debugger.GetExpression(exprName, true, -1);
                if (expr.IsValidValue && expr.Type.StartsWith(className))
                {
                    Expressions vars = expr.DataMembers;
                    // Array types take a separate route. That route writes the count into the
                    // message but not into MemberNumber.
                    if (expr.Type.Contains("["))
                    {
                        return StructArrayRefHandler(returnMsgForStruct, expr.Type, vars);
                    }

                    // The count is stored on the shared debug info and also leads the message. For
                    // two members the message looks like "2 ", then, per member, the VARNAME tag,
                    // name, VARTYPE tag and type, each followed by a space.
                    VAddinServer.ServerInstance.TheDebugInfo.MemberNumber = vars.Count;
                    returnMsgForStruct = returnMsgForStruct + VAddinServer.ServerInstance.TheDebugInfo.MemberNumber + " ";
                    returnMsgForStruct = composeMsgForStruct(returnMsgForStruct, vars);

                    //If we have valid global var , then we shouldn't go further
                    //Common sense: we can't define duplicate name in global and local environment.
                    return returnMsgForStruct;
                }
            }

            foreach (Expression expr in _theDTE.Debugger.CurrentStackFrame.Locals)
            {

                // This is a prefix match, so className "Node" also accepts a type such as
                // "NodeList".
                if (expr.Type.StartsWith(className))
                {
                    Expressions vars = expr.DataMembers;
                    if (expr.Type.Contains("["))
                    {
                        return StructArrayRefHandler(returnMsgForStruct, expr.Type, vars);
                    }

                    VAddinServer.ServerInstance.TheDebugInfo.MemberNumber = vars.Count;
                    returnMsgForStruct = returnMsgForStruct + VAddinServer.ServerInstance.TheDebugInfo.MemberNumber + " ";
                    returnMsgForStruct = composeMsgForStruct(returnMsgForStruct, vars);
                    return returnMsgForStruct;
                }
            }

            return returnMsgForStruct;
        }



        /// <summary>
        /// The number of "[" characters in the type chooses the layout: "Node [4]" has one and is
        /// treated as 1D; more than one is treated as 2D.
        /// </summary>
        private string StructArrayRefHandler(string returnMsgForStruct, string typeStr, Expressions vars)
        {
            //Whether its a member of 2d-array of struct
            int numOfLeftBracket = 0;
            for (int i = 0; i < typeStr.Length; i++)
            {
                if (typeStr[i].Equals('['))
                    numOfLeftBracket++;
            }

            if (numOfLeftBracket.Equals(1))  //1d array of struct
            {
                foreach (Expression expr in vars)
                {
                    // Only the first element whose name contains "0x0" is read, and its members
                    // serve as the layout. If none matches, the message is returned unchanged.
                    if (expr.Name.Contains("0x0"))  //pointr array
                    {
                        returnMsgForStruct = returnMsgForStruct + expr.DataMembers.Count + " ";
                        returnMsgForStruct = composeMsgForStruct(returnMsgForStruct, expr.DataMembers);
                        break;
                    }
                }
            }
            else //2d array of struct => vars[][x0] , type TYPE[NxN]
            {
                foreach (Expression expr in vars)
                {
                    // The 2D case descends two levels, taking the first "0x0"-named entry at each
                    // level before reading its members.
                    if (expr.Name.Contains("0x0"))
                    {
                        foreach (Expression item in expr.DataMembers)
                        {
                            if (item.Name.Contains("0x0"))
                            {
                                returnMsgForStruct = returnMsgForStruct + item.DataMembers.Count + " ";
                                returnMsgForStruct = composeMsgForStruct(returnMsgForStruct, item.DataMembers);
                                break;
                            }
                        }
                        break;
                    }
                }
            }
            return returnMsgForStruct;
        }

        /// <summary>
        /// Appends, for every member in order, the VARNAME tag and name, then the VARTYPE tag and
        /// adjusted type, each followed by a space.
        /// </summary>
        private string composeMsgForStruct(string returnString, Expressions vars)
        {
            foreach (Expression e in vars)
            {
                returnString += XdivaTag.VARNAME + " ";
                returnString = returnString + e.Name + " ";
                returnString += XdivaTag.VARTYPE + " ";
                returnString = returnString + ModifyType(e.Type) + " ";
            }
            return returnString;
        }

        /// <summary>
        /// Applies only the C# dotted-type rule and the first-space removal from SetVarType.
        /// Vector, pointer-array and empty types pass through unchanged apart from those two rules.
        /// </summary>
        private string ModifyType(string type)
        {
            if (_theDTE.Debugger.CurrentStackFrame.Language == LanguageType.C_SHARP && type.Contains("."))
            {
                return (type + "*");
            }
            if (type.Contains(' '))
            {
                int idx = type.IndexOf(' ');
                return type.Remove(idx, 1);
            }
            return type;
        }


        /// <summary>
        /// Change the executable line , by using step, step into etc command.
        /// Because that when user change the input srcFile or the variable , they may
        /// want to expect the corresponding code will be highlighted in Editor.
        /// </summary>
        /// <param name="whichCmd"></param>
        public void ShiftCurrentExeLocation(string whichCmd)
        {
            // Each command tag maps to one debugger step that waits for the step to finish. An
            // unknown tag steps nothing but still runs the mode check below.
            if (whichCmd.StartsWith("<STEP>"))
                _theDTE.Debugger.StepInto(true);
            else if (whichCmd.StartsWith("<NEXT>"))
                _theDTE.Debugger.StepOver(true);
            else if (whichCmd.StartsWith("<CONT>"))
                _theDTE.Debugger.RunToCursor(true);

            // The mode is compared by its enum name. If the debugger is still in break mode, the
            // client is asked to send an update; otherwise the form closes, and FormClosing clears
            // the singleton.
            if (_theDTE.Debugger.CurrentMode.ToString() == "dbgBreakMode")
            {
                VAddinClient.ClientInstance.SendUpdateCmd();
            }
            else
            {
                Close();
            }
        }

        /// <summary>
        /// Returns the strings "true" or "false". Any name with "[" counts as in scope without a
        /// check. A dotted name is compared whole against local names, so "a.b" gives "false".
        /// </summary>
        public string ScopeHandler(string varName)
        {
            if (varName.Contains("["))
            {
                return "true";
            }
            foreach (Expression e in _theDTE.Debugger.CurrentStackFrame.Locals)
            {
                if (e.Name == varName)
                {
                    return "true";
                }
            }
            return "false";
        }


        private void StartClientAndServer()
        {

            // The lookup runs before the connection check, so the shared debug info is filled even
            // when no connection exists.
            bool isQueried = RetrieveVarInfo(txtbox_inuptVarName.Text);
            _userInputVarName = txtbox_inuptVarName.Text;
            // Without a connection the client is reset and the form stays visible, so the user can
            // try again.
            if (!VAddinClient.ClientInstance.CisConnect)
            {
                VAddinClient.ClientInstance.Reset();
                MessageBox.Show("Can't Connect to xDIVA. xDIVA Started?");
                return;
            }
            if (isQueried)
            {
                // The static flag is set right after the listening thread starts, which keeps
                // later Confirms from starting a second server thread.
                if (!VAddinClient.DivaIsConnected)
                {
                    System.Threading.Thread serverThread = new System.Threading.Thread(new System.Threading.ThreadStart(VAddinServer.ServerInstance.WaitForConnection));
                    serverThread.Start();
                    VAddinClient.DivaIsConnected = true;
                }
                VAddinClient.ClientInstance.SendVisualizeCmd();
                // The form is hidden, not closed, so the same instance keeps serving later
                // requests.
                this.Visible = false;
            }
        }

        private void btn_confirm_Click(object sender, EventArgs e)
        {
            // While the static lock flag is set, Confirm queries nothing and only shows a message.
            if (!VAddinServer.DivaSocketSyncLocked)
            {
                StartClientAndServer();
            }
            else
            {
                MessageBox.Show("The socket is locked, \nplease try again later...");
            }

        }

        private void btn_cancel_Click(object sender, EventArgs e)
        {
            this.Visible = false;
            vFormInstance = null;
            // The old form is released, not left hidden.
            Close();
        }

        private void VisualizeForm_Load(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Every close path (Cancel, ShiftCurrentExeLocation, or the window's close box) clears the
        /// singleton, so the next VFormInstance builds a new form.
        /// </summary>
        private void VisualizeForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            this.Visible = false;
            vFormInstance = null;
        }

        /// <summary>
        /// Evaluates the dereferenced expression, e.g. "p" becomes "*p". It returns "1" when the
        /// debugger reports a valid value, and "0" otherwise.
        /// </summary>
        public string checkRefValue(string refs)
        {
            refs = "*" + refs;
            Expression expr = _theDTE.Debugger.GetExpression(refs, true, -1);

            if (expr.IsValidValue)
            {
                return "1";
            }
            else
            {
                return "0";
            }
        }
    }
}
