// A stand-in for Visual Studio, the add-in's host: it reads the add-in's registration file, makes
// the class it names, connects it to the stand-in DTE and runs its command, as the host would.
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using System.Xml;
using EnvDTE;
using Extensibility;

namespace Visualize.Stubs
{
    public static class Host
    {
        /// <summary>
        /// Loads the add-in on the paused session of the given file and runs its command.
        /// </summary>
        public static StandInDTE Start(string sessionFile)
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            XmlDocument addIn = new XmlDocument();
            addIn.Load(Path.Combine(dir, "Visualize.AddIn"));
            string assembly = addIn.GetElementsByTagName("Assembly")[0].InnerText;
            string className = addIn.GetElementsByTagName("FullClassName")[0].InnerText;
            object instance = Assembly.LoadFrom(Path.Combine(dir, assembly)).CreateInstance(className);

            StandInDTE dte = new StandInDTE(sessionFile);
            Array custom = new object[0];
            ((IDTExtensibility2)instance).OnConnection(dte, ext_ConnectMode.ext_cm_AfterStartup, null, ref custom);
            object varIn = null;
            object varOut = null;
            bool handled = false;
            ((IDTCommandTarget)instance).Exec(className + ".Visualize", vsCommandExecOption.vsCommandExecOptionDoDefault, ref varIn, ref varOut, ref handled);
            return dte;
        }

        [STAThread]
        public static void Main(string[] args)
        {
            Start(args[0]);
            Application.Run();
        }
    }
}
