/*
 * A window whose open span brackets one WhisperMode object, made when the form loads and released
 * when it closes; its static fields hold registry paths and flags that the rest of the program
 * reads.
 */
using OmApSvcBroker.CS;
using System.Windows.Forms;

namespace OmApSvcBroker
{
    public class MainWindow : Form
    {
        public static string str_Series = "MSI Center";
        public static string str__GeneralSetting_registry = @"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\MSI\" + str_Series + @"\Component\Base Module\GeneralSetting";
        public static string str__UserScenario_registry = @"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\MSI\" + str_Series + @"\Component\Base Module\User Scenario";
        /// <summary>
        /// Set by Program.Main from the SupportNewEC registry value before any command or the
        /// window runs.
        /// </summary>
        public static bool bool_SupportNewEC = false;
        public static bool NamedPipeClientLib_Connected = false;

        WhisperMode whisperMode;

        public MainWindow()
        {
            Text = "OmApSvcBroker";
            Load += (sender, e) => whisperMode = new WhisperMode();
            FormClosed += (sender, e) => whisperMode.Release();
        }
    }
}
