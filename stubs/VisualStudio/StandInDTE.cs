// A stand-in for Visual Studio's automation object: only the debugger works, every other member
// throws, since the add-in calls nothing else.
using System;
using EnvDTE;
using EnvDTE80;

namespace Visualize.Stubs
{
    public class StandInDTE : DTE2
    {
        private StandInDebugger _debugger;

        public StandInDTE(string sessionFile)
        {
            _debugger = new StandInDebugger(sessionFile);
        }

        /// <summary>
        /// Only Debugger works here. Every other member throws NotImplementedException, unlike
        /// Visual Studio, whose automation object returns its real windows, documents, commands and
        /// settings.
        /// </summary>
        public Debugger Debugger
        {
            get { return _debugger; }
        }

        public string Name => throw new NotImplementedException();
        public string FileName => throw new NotImplementedException();
        public string Version => throw new NotImplementedException();
        public object CommandBars => throw new NotImplementedException();
        public Windows Windows => throw new NotImplementedException();
        public Events Events => throw new NotImplementedException();
        public AddIns AddIns => throw new NotImplementedException();
        public Window MainWindow => throw new NotImplementedException();
        public Window ActiveWindow => throw new NotImplementedException();
        public vsDisplay DisplayMode { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public Solution Solution => throw new NotImplementedException();
        /// <summary>
        /// Commands throws here, unlike Visual Studio. Connect reads it only when connected in
        /// UI-setup mode, and Host never uses that mode because it connects in after-startup mode.
        /// </summary>
        public Commands Commands => throw new NotImplementedException();
        public Properties get_Properties(string Category, string Page) => throw new NotImplementedException();
        public SelectedItems SelectedItems => throw new NotImplementedException();
        public string CommandLineArguments => throw new NotImplementedException();
        public bool get_IsOpenFile(string ViewKind, string FileName) => throw new NotImplementedException();
        public DTE DTE => throw new NotImplementedException();
        public int LocaleID => throw new NotImplementedException();
        public WindowConfigurations WindowConfigurations => throw new NotImplementedException();
        public Documents Documents => throw new NotImplementedException();
        public Document ActiveDocument => throw new NotImplementedException();
        public Globals Globals => throw new NotImplementedException();
        public StatusBar StatusBar => throw new NotImplementedException();
        public string FullName => throw new NotImplementedException();
        public bool UserControl { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public ObjectExtenders ObjectExtenders => throw new NotImplementedException();
        public Find Find => throw new NotImplementedException();
        public vsIDEMode Mode => throw new NotImplementedException();
        public ItemOperations ItemOperations => throw new NotImplementedException();
        public UndoContext UndoContext => throw new NotImplementedException();
        public Macros Macros => throw new NotImplementedException();
        public object ActiveSolutionProjects => throw new NotImplementedException();
        public DTE MacrosIDE => throw new NotImplementedException();
        public string RegistryRoot => throw new NotImplementedException();
        public DTE Application => throw new NotImplementedException();
        public ContextAttributes ContextAttributes => throw new NotImplementedException();
        public SourceControl SourceControl => throw new NotImplementedException();
        public bool SuppressUI { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public string Edition => throw new NotImplementedException();
        public ToolWindows ToolWindows => throw new NotImplementedException();
        public void Quit() => throw new NotImplementedException();
        public object GetObject(string Name) => throw new NotImplementedException();
        public Window OpenFile(string ViewKind, string FileName) => throw new NotImplementedException();
        public void ExecuteCommand(string CommandName, string CommandArgs) => throw new NotImplementedException();
        public wizardResult LaunchWizard(string VSZFile, ref object[] ContextParams) => throw new NotImplementedException();
        public string SatelliteDllPath(string Path, string Name) => throw new NotImplementedException();
        public uint GetThemeColor(vsThemeColors Element) => throw new NotImplementedException();
    }
}
