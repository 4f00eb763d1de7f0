/*
 * Reads the SupportNewEC flag and the Win/Fn support state, then runs either the window or one
 * typed command, chosen by its first argument and the count of arguments after it. Each handled
 * command returns 0; anything unmatched prints the usage on stderr and returns 1.
 */
using Microsoft.Win32;
using OmApSvcBroker.CS;
using System;
using System.Windows.Forms;

namespace OmApSvcBroker
{
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            // A missing key or value gives an empty or default string, and anything but the exact
            // text "1" means false; the three-argument Registry.GetValue needs the full
            // HKEY_LOCAL_MACHINE path.
            MainWindow.bool_SupportNewEC = Convert.ToString(Registry.GetValue(MainWindow.str__GeneralSetting_registry, "SupportNewEC", "0")) == "1";
            bool winAndFnKeyChange = WinAndFnChange.IsSupport_WinAndFnKeyChange_Function(out _);

            // The key joins the verb with the number of values after it: "WMI WLAN 1" gives "WMI
            // 2", "WMI WLAN 1 5" gives "WMI 3", and no arguments give "" for the window, so a
            // known verb with the wrong count falls through to the usage.
            switch (args.Length == 0 ? "" : args[0] + " " + (args.Length - 1))
            {
                case "":
                    Application.Run(new MainWindow());
                    return 0;
                case "WinFn 0":
                    Console.WriteLine("WinAndFnKeyChange=" + winAndFnKeyChange);
                    Console.WriteLine("bios_ChangeKey=" + WinAndFnChange.bios_ChangeKey);
                    Console.WriteLine("isSupport_QC3=" + WinAndFnChange.isSupport_QC3);
                    Console.WriteLine("isSupport_Tile=" + WinAndFnChange.isSupport_Tile);
                    Console.WriteLine("status_Tile=" + WinAndFnChange.status_Tile);
                    Console.WriteLine("isSupport_New_GPU_Switch=" + WinAndFnChange.isSupport_New_GPU_Switch);
                    Console.WriteLine("isSupport_UMA_Switch=" + WinAndFnChange.isSupport_UMA_Switch);
                    Console.WriteLine("isSupport_Discrete_Switch=" + WinAndFnChange.isSupport_Discrete_Switch);
                    Console.WriteLine("currentGPU_Switch_Status=" + WinAndFnChange.currentGPU_Switch_Status);
                    Console.WriteLine("isSupport_USB_Power_Change=" + WinAndFnChange.isSupport_USB_Power_Change);
                    return 0;
                case "WinFn 1":
                    // Only the exact value "1" turns the setting on; "0" or any other text turns
                    // it off.
                    WinAndFnChange.Set_EC_Mem_Flag_Of_WinAndFnKeyChange(args[1] == "1");
                    return 0;
                case "Tile 1":
                    WinAndFnChange.Set_BIOS_Flag_Of_Tile(args[1] == "1");
                    return 0;
                case "GPU 1":
                    WinAndFnChange.Set_BIOS_Flag_Of_New_GPU_Switch(int.Parse(args[1]));
                    return 0;
                case "USB 1":
                    WinAndFnChange.Set_EC_Mem_Flag_Of_USB_PowerChange(args[1] == "1");
                    return 0;
                case "QC 1":
                    WinAndFnChange.Set_QC_Function(args[1] == "1");
                    return 0;
                case "WMI 2":
                case "WMI 3":
                    // Enum.Parse takes the ControlType member name, such as WLAN, and throws for
                    // an unknown name; the optional fourth argument defaults to 0.
                    WMIEvent.SetWMIValue((WMIEvent.ControlType)Enum.Parse(typeof(WMIEvent.ControlType), args[1]), args[2] == "1", args.Length > 3 ? int.Parse(args[3]) : 0);
                    return 0;
                case "LoadWMI 2":
                    Console.WriteLine(WMIEvent.LoadWMIValue(args[1], int.Parse(args[2])));
                    return 0;
            }
            Console.Error.WriteLine("usage: OmApSvcBroker.exe [WinFn [0|1] | Tile 0|1 | GPU 0|1|2 | USB 0|1 | QC 0|1 | WMI <ControlType> 0|1 [value] | LoadWMI <MSI_Device|MSI_System|MSI_Software|MSI_Power> <index>]");
            return 1;
        }
    }
}
