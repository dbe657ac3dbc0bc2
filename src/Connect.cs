/*
 * Hooks the add-in into the host's extension and command interfaces. On connection it keeps the
 * host's automation object and add-in handle, and during UI setup it registers a Visualize button.
 * QueryStatus reports that command as supported and enabled so the host lets it run. Exec then
 * hands the automation object to the shared dialog and initializes it.
 */
using System;
using EnvDTE;
using EnvDTE80;
using Extensibility;

namespace Visualize
{
    /// <summary>
    /// The class that Visualize.AddIn names: the host connects it, then runs its command
    /// Visualize.Connect.Visualize, which opens the dialog.
    /// </summary>
    public class Connect : IDTExtensibility2, IDTCommandTarget
    {
        /// <summary>
        /// QueryStatus and Exec both compare against this full name. The short name "Visualize"
        /// given to AddNamedCommand2 is qualified by the add-in's class name, and Host builds the
        /// same text, so the two must stay in step.
        /// </summary>
        private const string CommandName = "Visualize.Connect.Visualize";

        private DTE2 _applicationObject;
        private AddIn _addInInstance;

        public void OnConnection(object application, ext_ConnectMode connectMode, object addInInst, ref Array custom)
        {
            _applicationObject = (DTE2)application;
            _addInInstance = (AddIn)addInInst;
            // Registration happens only in UI-setup mode, so a normal connection does not add the
            // command again.
            if (connectMode == ext_ConnectMode.ext_cm_UISetup)
            {
                object[] contextGUIDS = new object[] { };
                Commands2 commands = (Commands2)_applicationObject.Commands;
                commands.AddNamedCommand2(_addInInstance, "Visualize", "Visualize", "Visualize a variable", true, 59, ref contextGUIDS,
                    (int)(vsCommandStatus.vsCommandStatusSupported | vsCommandStatus.vsCommandStatusEnabled),
                    (int)vsCommandStyle.vsCommandStylePictAndText, vsCommandControlType.vsCommandControlTypeButton);
            }
        }

        public void OnDisconnection(ext_DisconnectMode disconnectMode, ref Array custom) { }

        public void OnAddInsUpdate(ref Array custom) { }

        public void OnStartupComplete(ref Array custom) { }

        public void OnBeginShutdown(ref Array custom) { }

        public void QueryStatus(string commandName, vsCommandStatusTextWanted neededText, ref vsCommandStatus status, ref object commandText)
        {
            if (commandName == CommandName)
            {
                status = vsCommandStatus.vsCommandStatusSupported | vsCommandStatus.vsCommandStatusEnabled;
            }
        }

        public void Exec(string commandName, vsCommandExecOption executeOption, ref object varIn, ref object varOut, ref bool handled)
        {
            // Any other command name leaves handled false, so the host treats the command as not
            // ours.
            handled = false;
            if (commandName == CommandName)
            {
                VisualizeForm.VFormInstance.SetDTE2(_applicationObject);
                VisualizeForm.VFormInstance.init();
                handled = true;
            }
        }
    }
}
