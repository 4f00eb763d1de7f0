/*
 * Reads and writes Win/Fn swap, tile, GPU switch and USB-power settings kept in three places.
 * These are a firmware variable read into a 4096-byte buffer, a memory address reached through
 * NativeNamedPipeClient, and, when MainWindow.bool_SupportNewEC is set, WMI2 data blocks.
 * IsSupport_WinAndFnKeyChange_Function fills the static support flags from the variable's bytes
 * and decides isNewWinFnKeyFunction, so Set_EC_Mem_Flag_Of_WinAndFnKeyChange relies on it having
 * run first. WMIEvent.SetWMIValue writes device bits through WMI2, or otherwise sends query
 * strings over a named pipe, with LoadWMIValue reading values back the same way.
 */
using NamedPipeClientLib;
using MSIWMIACPI2;
using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.Threading;


namespace OmApSvcBroker.CS
{
    internal class WinAndFnChange
    {
        /// <summary>
        /// Address passed to the pipe read and write calls. Bit 4 of its low byte is the Win/Fn
        /// flag this class reads and writes.
        /// </summary>
        const UInt32 Flag_Of_WinAndFnKeyChange = 0xFC0008BF;
        static private bool isChangeKey = false;
        /// <summary>
        /// Starts true. It is cleared when the variable is empty or reading it throws, which sends
        /// Set_EC_Mem_Flag_Of_WinAndFnKeyChange to its plain memory-bit branch.
        /// </summary>
        static private bool isNewWinFnKeyFunction = true;
        /// <summary>
        /// Set when variable byte 0 and the inverted memory flag disagree. It reverses which memory
        /// bit the setter writes for the same requested direction.
        /// </summary>
        public static bool bios_ChangeKey = false;
        /// <summary>
        /// These support flags are filled from the variable bytes by
        /// IsSupport_WinAndFnKeyChange_Function. This class only ever sets them to true, so
        /// repeated calls keep earlier true values.
        /// </summary>
        internal static bool isSupport_QC3 = false;
        internal static bool isSupport_Tile = false;
        internal static bool status_Tile = false;
        /// <summary>
        /// Taken from bit 3 of the WMI2 USB block by Get_EC_Mem_Flag_Of_USB_PowerSupportAndStatus.
        /// </summary>
        internal static bool isSupport_USB_Power_Change = false;
        internal static bool isSupport_New_GPU_Switch = false;
        internal static bool isSupport_UMA_Switch = false;
        /// <summary>
        /// Two-bit GPU mode from bits 2 and 3 of variable byte 5, range 0 to 3.
        /// </summary>
        internal static int currentGPU_Switch_Status = 0;
        internal static bool isSupport_Discrete_Switch = false;

        /// <summary>
        /// Fills box with the variable's bytes and returns a size. Callers here always pass a
        /// 4096-byte buffer and hand that size back unchanged to SetUEFIVariableEx.
        /// </summary>
        [DllImport("UEFIVaribleDll.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetUEFIVariableEx(string name, string guid, byte[] box);

        [DllImport("UEFIVaribleDll.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool SetUEFIVariableEx(string name, string guid, byte[] box, int len);

        /// <summary>
        /// Returns whether the Win/Fn swap is on, and also outputs it in currentValue. Byte 0
        /// nonzero gives false and zero gives true; bios_ChangeKey marks a mismatch with the
        /// inverted memory flag. Example: byte 0 = 1 and memory bit 4 = 0 gives currentValue false
        /// against an inverted flag of true, so bios_ChangeKey becomes true.
        /// </summary>
        internal static bool IsSupport_WinAndFnKeyChange_Function(out bool currentValue)
        {

            // Runs before the variable read, so with bool_SupportNewEC the USB support flag and
            // the USBsup/USBstatus registry values are refreshed whichever branch below returns.
            Get_EC_Mem_Flag_Of_USB_PowerSupportAndStatus();

            try
            {
                byte[] data = new byte[4096];
                int size = GetUEFIVariableEx("MsiDCVarData", "{DD96BAAF-145E-4F56-B1CF-193256298E99}", data);
                // A size of zero falls back to the inverted memory flag alone and turns off the
                // variable path for the setter.
                if (size == 0)
                {
                    currentValue = !Get_EC_Mem_Flag_Of_WinAndFnKeyChange();
                    isNewWinFnKeyFunction = false;
                    return currentValue;
                }

                if (data[0] != 0)
                {
                    currentValue = false;
                    if (currentValue != !Get_EC_Mem_Flag_Of_WinAndFnKeyChange())
                    {
                        bios_ChangeKey = true;
                    }
                }
                else
                {
                    currentValue = true;
                    if (currentValue != !Get_EC_Mem_Flag_Of_WinAndFnKeyChange())
                    {
                        bios_ChangeKey = true;
                    }
                }

                // Byte 1 is set to 1 once and written back, so later calls skip this write.
                // Passing size writes back the same number of bytes that were read.
                if (data[1] == 0)
                {
                    data[1] = 1;
                    SetUEFIVariableEx("MsiDCVarData", "{DD96BAAF-145E-4F56-B1CF-193256298E99}", data, size);
                }

                if (data[2] != 0)
                {
                    isSupport_QC3 = true;
                }

                // Byte 4 decoding: 0 means no tile support and leaves status_Tile untouched. 2
                // means off, and any other nonzero value means on; Set_BIOS_Flag_Of_Tile writes 3
                // for on.
                if (data[4] != 0)
                {
                    isSupport_Tile = true;
                    if (data[4] == 2)
                    {
                        status_Tile = false;
                    }
                    else
                    {
                        status_Tile = true;
                    }
                }

                // Byte 5 is a bit field: 0x10 and 0x20 are the two switch flags, 0x40 clear means
                // discrete switching is supported, and bits 2 and 3 hold the current mode.
                // Example: 0x38 sets both flags, marks discrete as supported, and gives (0x38 &
                // 0x0C) >> 2 = 2.
                if(data[5] != 0)
                {                    
                    byte gpu_functions_byte = data[5];
                    
                    if((gpu_functions_byte & 0b00010000) == 0b00010000) // 0x10
                    {
                        isSupport_New_GPU_Switch = true;
                    }

                    if ((gpu_functions_byte & 0b00100000) == 0b00100000) // 0x20
                    {
                        isSupport_UMA_Switch = true;
                    }

                    if ((gpu_functions_byte & 0b01000000) == 0) // 0x40
                    {
                        isSupport_Discrete_Switch = true;
                    }

                    currentGPU_Switch_Status = ((gpu_functions_byte & 0b00001100) >> 2);
                }

                if (isChangeKey)
                {
                    currentValue = !currentValue;
                }
            }
            catch
            {
                // Any exception, such as a missing native library, falls back the same way as an
                // empty variable.
                currentValue = !Get_EC_Mem_Flag_Of_WinAndFnKeyChange();
                isNewWinFnKeyFunction = false;
                return currentValue;
            }            
            
            return currentValue;
        }



        /// <summary>
        /// Returns bit 4 of the Win/Fn setting. With bool_SupportNewEC it reads the WMI2 block
        /// first; if that read reports failure, it falls through to the memory read.
        /// </summary>
        internal static bool Get_EC_Mem_Flag_Of_WinAndFnKeyChange()
        {
            if (MainWindow.bool_SupportNewEC)
            {
                bool ret = false;
                // ret false means the WMI2 read failed, and buffer is then not touched.
                var buffer = NativeNamedPipeClient.WMI2.Get_Data((byte)Plugin.PlugIn.ControlCode_PlugIn.Customization_Win_Fn_Setting, out ret);
                if (ret)
                {
                    return buffer[0].GetBit(4);
                }
            }
            //檢查EC Mem
            BitArray bits = new BitArray(MSI_App_Service_ReadMemory(Flag_Of_WinAndFnKeyChange) ?? new byte[4]);//讀出該regsiter
            return bits[4];//回傳第5個bit的值
        }



        /// <summary>
        /// Writes the Win/Fn swap. On the variable path it rewrites bytes 0 and 1 and derives the
        /// memory bit, with bios_ChangeKey inverting that bit relative to byte 0. Example:
        /// isChangeLoacation false, bios_ChangeKey false and memory byte 0x05 give data[0] = 1 and
        /// new byte 0x05 | 0x10 = 0x15.
        /// </summary>
        internal static void Set_EC_Mem_Flag_Of_WinAndFnKeyChange(bool isChangeLoacation = false)
        {

            // Starts as four zero bytes, used as they are on the WMI2 path. Otherwise the memory
            // read replaces it, and a failed read (null) returns before anything is written.
            byte[] buffer = BitConverter.GetBytes(0);
            if (!MainWindow.bool_SupportNewEC)
                buffer = MSI_App_Service_ReadMemory(Flag_Of_WinAndFnKeyChange);//讀出該regsiter
            if (buffer == null)
                return;


            if (isNewWinFnKeyFunction)
            {
                byte[] data = new byte[4096];
                // The variable is re-read so that every byte except 0 and 1 is written back as
                // found.
                int size = GetUEFIVariableEx("MsiDCVarData", "{DD96BAAF-145E-4F56-B1CF-193256298E99}", data);
                int newbyte = buffer[0];
                int newValue = 0;
                if (isChangeLoacation == false)
                {
                    if (isChangeKey)
                    {
                        data[0] = 0;
                        newValue = newbyte & 0b11101111;
                    }
                    else
                    {
                        data[0] = 1;
                        if (bios_ChangeKey)
                        {
                            newValue = newbyte & 0b11101111;
                        }
                        else
                        {
                            newValue = newbyte | 0b00010000;
                        }
                    }
                    data[1] = 1;
                    SetUEFIVariableEx("MsiDCVarData", "{DD96BAAF-145E-4F56-B1CF-193256298E99}", data, size);
                }
                else
                {
                    if (isChangeKey)
                    {
                        data[0] = 1;
                        newValue = newbyte | 0b00010000;
                    }
                    else
                    {
                        data[0] = 0;
                        if (bios_ChangeKey)
                        {
                            newValue = newbyte | 0b00010000;
                        }
                        else
                        {
                            newValue = newbyte & 0b11101111;
                        }
                    }
                    data[1] = 1;
                    SetUEFIVariableEx("MsiDCVarData", "{DD96BAAF-145E-4F56-B1CF-193256298E99}", data, size);
                }
                // Memory is written only when bool_SupportNewEC is false. On the WMI2 path the
                // computed newValue is not written anywhere; only the variable is updated.
                if (!MainWindow.bool_SupportNewEC)
                {
                    // Only the low byte is replaced; the other three bytes of the value read are
                    // written back with it as one UInt32. Example: read 0x12345605 with new low
                    // byte 0x15 writes 0x12345615.
                    buffer[0] = BitConverter.GetBytes(newValue)[0];
                    MSI_App_Service_WriteMemory(Flag_Of_WinAndFnKeyChange, BitConverter.ToUInt32(buffer, 0));
                }
            }
            else
            {
                // Without the variable path, false sets bit 4 and true clears it, with the other
                // bits kept.
                int newbyte = buffer[0];
                int newValue = 0;
                if (isChangeLoacation == false)
                {
                    newValue = newbyte | 0b00010000;
                }
                else
                {
                    newValue = newbyte & 0b11101111;
                }
                if (!MainWindow.bool_SupportNewEC)
                {
                    buffer[0] = BitConverter.GetBytes(newValue)[0];
                    MSI_App_Service_WriteMemory(Flag_Of_WinAndFnKeyChange, BitConverter.ToUInt32(buffer, 0));
                }
            }
        }

        /// <summary>
        /// Writes byte 4 as 3 for true and 2 for false, matching the decoding in
        /// IsSupport_WinAndFnKeyChange_Function. The other bytes are written back as read.
        /// </summary>
        internal static void Set_BIOS_Flag_Of_Tile(bool isChangeValue = false)
        {

            byte[] data = new byte[4096];
            int size = GetUEFIVariableEx("MsiDCVarData", "{DD96BAAF-145E-4F56-B1CF-193256298E99}", data);
            if (isChangeValue)
            {
                data[4] = 3;
            }
            else
            {
                data[4] = 2;
            }
            SetUEFIVariableEx("MsiDCVarData", "{DD96BAAF-145E-4F56-B1CF-193256298E99}", data, size);
        }

        /// <summary>
        /// Replaces only the low two bits of byte 5 with mode 0, 1 or 2, keeping the flag bits and
        /// status bits 2 and 3. Any other mode leaves byte 5 as it was but still rewrites the
        /// variable. Example: 0x38 with mode 1 gives (0x38 &amp; 0xFC) | 1 = 0x39.
        /// </summary>
        internal static void Set_BIOS_Flag_Of_New_GPU_Switch(int mode = 0)
        {
            byte[] data = new byte[4096];
            int size = GetUEFIVariableEx("MsiDCVarData", "{DD96BAAF-145E-4F56-B1CF-193256298E99}", data);
            switch (mode)
            {
                case 0:
                    {
                        byte gpu_functions = data[5];
                        int newValue = 0;

                        newValue = gpu_functions & 0b11111100;
                        data[5] = (byte)newValue;
                        
                        break;
                    }
                case 1:
                    {
                        byte gpu_functions = data[5];
                        int newValue = 0;

                        newValue = gpu_functions & 0b11111100;
                        newValue = newValue | 0b00000001;
                        data[5] = (byte)newValue;
                        
                        break;
                    }
                case 2:
                    {
                        byte gpu_functions = data[5];
                        int newValue = 0;

                        newValue = gpu_functions & 0b11111100;
                        newValue = newValue | 0b00000010;
                        data[5] = (byte)newValue;
                        
                        break;
                    }
            }
            SetUEFIVariableEx("MsiDCVarData", "{DD96BAAF-145E-4F56-B1CF-193256298E99}", data, size);
            
        }

        /// <summary>
        /// Returns the 32-bit value at the address as BitConverter bytes. It makes one read plus up
        /// to three retries a second apart, since t++ &lt; 3 allows t = 0, 1 and 2. It returns null
        /// when the connection flag stays false or a call throws, and callers treat null as
        /// failure.
        /// </summary>
        private static byte[] MSI_App_Service_ReadMemory(UInt64 EcRamAddress)
        {
            UInt32 readRamData;
            Boolean bPipeConnect = false;
            // The connect result is ignored here; only the out flag from ReadMemory decides
            // success.
            NativeNamedPipeClient.ConnectNamedPipeServer(IntPtr.Zero);
            try
            {
                readRamData = NativeNamedPipeClient.ReadMemory(EcRamAddress, out bPipeConnect);
                int t = 0;

                while (!bPipeConnect && t++ < 3)
                {
                    Thread.Sleep(1000);
                    readRamData = NativeNamedPipeClient.ReadMemory(EcRamAddress, out bPipeConnect);
                }
                if (!bPipeConnect)
                    return null;
            }

            catch
            {
                return null;
            }

            return (BitConverter.GetBytes(readRamData));

        }

        /// <summary>
        /// Makes up to four write attempts, one second apart. The final result and any exception
        /// are discarded, so callers get no indication of success.
        /// </summary>
        public static void MSI_App_Service_WriteMemory(UInt64 EcRamAddress, UInt32 value)
        {
            NativeNamedPipeClient.ConnectNamedPipeServer(IntPtr.Zero);
            try
            {
                bool bPipeConnect = NativeNamedPipeClient.WriteMemory(EcRamAddress, value);           

                int t = 0;
                while (!bPipeConnect && t++ < 3)
                {
                    Thread.Sleep(1000);
                    bPipeConnect = NativeNamedPipeClient.WriteMemory(EcRamAddress, value);
                }


            }
            catch
            {
            }

        }

        /// <summary>
        /// Retries only once, after one second, and returns that second value whatever its
        /// connection flag. After an exception it waits two seconds and tries once more. It throws
        /// InvalidOperationException only when that last attempt also throws.
        /// </summary>
        public static UInt32 MSI_App_Service_ReadMemoryEC(UInt64 ECRam)
        {
            Boolean bPipeConnect = false;
            NativeNamedPipeClient.ConnectNamedPipeServer(IntPtr.Zero);
            try
            {
                UInt32 readRamData = NativeNamedPipeClient.ReadMemory(ECRam, out bPipeConnect);

                if (!bPipeConnect)
                {
                    Thread.Sleep(1000);
                    return NativeNamedPipeClient.ReadMemory(ECRam, out bPipeConnect);
                }
                else
                {
                    return readRamData;
                }

            }
            catch
            {
                try
                {
                    Thread.Sleep(2000);
                    return NativeNamedPipeClient.ReadMemory(ECRam, out bPipeConnect);
                }
                catch
                {

                }
            }
            throw new InvalidOperationException("EC memory read failed");


        }


        /// <summary>
        /// Read-modify-write of bit 0 at the given address: true sets it and false clears it,
        /// keeping the other bits. Example: 0x06 with true gives 0x07. A read that throws leaves
        /// this method before any write.
        /// </summary>
        internal static void Set_QC_Function(bool isChangeValue)
        {
            UInt32 ECData = MSI_App_Service_ReadMemoryEC(0xFC00082C);

            ECData = isChangeValue ? ECData | 0x01 : ECData & ~1u;
            MSI_App_Service_WriteMemory(0xFC00082C, ECData);
        }

        /// <summary>
        /// Acts only with bool_SupportNewEC. It makes up to two WMI2 reads, reconnecting before
        /// each and waiting a second after a failure. On the first success it mirrors bit 3 to
        /// USBsup and the support flag and bit 5 to USBstatus, then returns; if both reads fail,
        /// nothing changes.
        /// </summary>
        internal static void Get_EC_Mem_Flag_Of_USB_PowerSupportAndStatus()
        {
            if (MainWindow.bool_SupportNewEC)
            {
                for (int i = 0; i <= 1; ++i)
                {
                    bool ret = false;
                    NativeNamedPipeClient.ConnectNamedPipeServer(IntPtr.Zero);
                    var buffer = NativeNamedPipeClient.WMI2.Get_Data((byte)Plugin.PlugIn.ControlCode_PlugIn.USB_Charge_Change_Setting, out ret);
                    if (ret)
                    {
                        Cfunction.SetRegister(MainWindow.str__GeneralSetting_registry, "USBsup", buffer[0].GetBit(3) ? "1" : "0");
                        Cfunction.SetRegister(MainWindow.str__GeneralSetting_registry, "USBstatus", buffer[0].GetBit(5) ? "1" : "0");
                        isSupport_USB_Power_Change = buffer[0].GetBit(3);
                        return ;
                    }
                    else
                    {
                        SpinWait.SpinUntil(() => false, 1000);
                    }
                }
            }
        }

        internal static void Set_EC_Mem_Flag_Of_USB_PowerChange(bool isChangeLoacation)
        {
            // New EC
            for (int i = 0; i <= 1; ++i)
            {
                bool ret = false;
                NativeNamedPipeClient.ConnectNamedPipeServer(IntPtr.Zero);
                var buffer = NativeNamedPipeClient.WMI2.Get_Data((byte)Plugin.PlugIn.ControlCode_PlugIn.USB_Charge_Change_Setting, out ret);
                if (ret)
                {
                    buffer[0] = buffer[0].SetBit(5, isChangeLoacation);
                    NativeNamedPipeClient.WMI2.Set_Data((byte)Plugin.PlugIn.ControlCode_PlugIn.USB_Charge_Change_Setting, buffer);
                }
                else
                {
                    SpinWait.SpinUntil(() => false, 1000);
                }
            }
            byte[] data = new byte[4096];
            int size = GetUEFIVariableEx("MsiDCVarData", "{DD96BAAF-145E-4F56-B1CF-193256298E99}", data);
            // The variable update is skipped when the read reports size 0.
            if (size != 0)
            {
                if (isChangeLoacation)
                {
                    // OR with 1 sets bit 0, and AND with 254 clears it, leaving bits 1 to 7 of
                    // byte 3 as read.
                    data[3] = (byte)(data[3] | 1);
                }
                else
                {
                    data[3] = (byte)(data[3] & 254);
                }

                SetUEFIVariableEx("MsiDCVarData", "{DD96BAAF-145E-4F56-B1CF-193256298E99}", data, size);
            }
        }
    }

    public class WMIEvent
    {
      
        /// <summary>
        /// Members after the first take consecutive values, so OSD_mic_vol_100 is 18. Inserting a
        /// member in the middle shifts every later value.
        /// </summary>
        public enum Type_OSD
        {
            OSD_Bluetooth_on = 0,
            OSD_Bluetooth_off,
            OSD_Touchpad_on,
            OSD_Touchpad_off,
            OSD_Microphone_on,
            OSD_Microphone_off,
            OSD_Webcam_on,
            OSD_Webcam_off,
            OSD_Wlan_on,
            OSD_Wlan_off,
            OSD_fnlock_on,
            OSD_fnlock_off,
            OSD_PD_on,
            OSD_Webcam_lock,
            OSD_Fnkey,
            OSD_mic_vol_0,
            OSD_mic_vol_30,
            OSD_mic_vol_60,
            OSD_mic_vol_100,
        }
        /// <summary>
        /// Every member has an explicit hex code, so member order does not affect the values.
        /// </summary>
        public enum WMIEventCode
        {
            TurnOnCameraAP = 0x0003,
            MicrophoneMute = 0x0019,
            Graphics_switch = 0x0035,
            ScreenRotate = 0x0039,
            MonitorOff_New = 0x004B,
            Bluetooth = 0x0056,
            Webcam = 0x0057,
            Wifi = 0x005F,
            USBDeviceAbnormal = 0x0064,
            UserDefine = 0x006F,
            UserDefine2 = 0x007F,
            DeviceKey = 0x0046,
            ShiftingSpeed = 0x001D,
            ECO = 0x0079,
            FnLock = 0x005C,
            PD_on = 0x0013,
            OnlineBrocasting = 0x002C,
            MediaPlayer = 0x0017,
            Webcam_lock = 0x000F,
            TabletMode_recover = 0x007B,
            TabletMode_off = 0x0073,
            MonitorOff_ModernStandby = 0x0007,
            FnKeyPress = 0x000B
        }
    
        /// <summary>
        /// Selects the block and bit in SetWMIValue, and the two paths handle different members.
        /// WinFn, Tile and MonitorOff_ModernStandby are handled only with WMI2. WebCam,
        /// Graphics_switch and S5_Wakeup_time are handled only over the pipe. AirPlaneMode and
        /// ShiftingSpeed are handled by neither.
        /// </summary>
        public enum ControlType
        {
            AirPlaneMode,
            WebCam,
            WLAN,
            BlueTooth,
            SCM_Install,
            Graphics_switch,
            S5_Wakeup_time,
            Microphone,
            VolumeMute,
            WinFn,
            ShiftingSpeed,
            Tile,
            MonitorOff_ModernStandby
        }

        /// <summary>
        /// With bool_SupportNewEC it does a read-modify-write of one bit in a WMI2 block. Otherwise
        /// it reads the current value over the pipe, changes one bit and sends a set expression.
        /// int_value is only logged, and members the chosen path does not handle do nothing.
        /// </summary>
        public static void SetWMIValue(ControlType CT, bool OnOff, int int_value = 0, int retry = 0)
        {
            if (MainWindow.bool_SupportNewEC)
            {
                try
                {
                    bool ret = false;
                    // Connects once and records the result in
                    // MainWindow.NamedPipeClientLib_Connected; later calls skip connecting while
                    // it stays true.
                    if (!MainWindow.NamedPipeClientLib_Connected)
                    {
                        MainWindow.NamedPipeClientLib_Connected = NativeNamedPipeClient.ConnectNamedPipeServer(IntPtr.Zero);
                    }

                    switch(CT)
                    {
                        // Each case reads a block, changes one bit of its first byte and writes
                        // the whole buffer back. If the read reports failure, nothing is written
                        // and the exception retry below does not apply.
                        case ControlType.WLAN:
                            {
                                var buffer = NativeNamedPipeClient.WMI2.Get_Data((byte)Plugin.PlugIn.ControlCode_PlugIn.Key_WMI_Turn_On_Off, out ret);
                                if (ret)
                                {
                                    buffer[0] = buffer[0].SetBit(3, OnOff);
                                    NativeNamedPipeClient.WMI2.Set_Data((byte)Plugin.PlugIn.ControlCode_PlugIn.Key_WMI_Turn_On_Off, buffer);
                                }
                                break;
                            }
                        case ControlType.BlueTooth:
                            {
                                var buffer = NativeNamedPipeClient.WMI2.Get_Data((byte)Plugin.PlugIn.ControlCode_PlugIn.Key_WMI_Turn_On_Off, out ret);
                                if (ret)
                                {
                                    buffer[0] = buffer[0].SetBit(0, OnOff);
                                    NativeNamedPipeClient.WMI2.Set_Data((byte)Plugin.PlugIn.ControlCode_PlugIn.Key_WMI_Turn_On_Off, buffer);
                                }
                                break;
                            }
                        case ControlType.SCM_Install:
                            {
                                var buffer = NativeNamedPipeClient.WMI2.Get_Data((byte)Plugin.PlugIn.ControlCode_PlugIn.SCM_PIN_Key_Installation_Setting, out ret);
                                if (ret)
                                {
                                    buffer[0] = buffer[0].SetBit(0, OnOff);
                                    NativeNamedPipeClient.WMI2.Set_Data((byte)Plugin.PlugIn.ControlCode_PlugIn.SCM_PIN_Key_Installation_Setting, buffer);
                                }
                                break;
                            }
                        case ControlType.Microphone:
                            {
                                var buffer = NativeNamedPipeClient.WMI2.Get_Data((byte)Plugin.PlugIn.ControlCode_PlugIn.WebCam_Volume_Mute_Key_Setting, out ret);
                                if (ret)
                                {
                                    buffer[0] = buffer[0].SetBit(1, OnOff);
                                    NativeNamedPipeClient.WMI2.Set_Data((byte)Plugin.PlugIn.ControlCode_PlugIn.WebCam_Volume_Mute_Key_Setting, buffer);
                                }
                                break;
                            }
                        case ControlType.VolumeMute:
                            {
                                var buffer = NativeNamedPipeClient.WMI2.Get_Data((byte)Plugin.PlugIn.ControlCode_PlugIn.Graphic_Switch_And_ShiftingSpeed_Setting, out ret);
                                if (ret)
                                {
                                    buffer[0] = buffer[0].SetBit(1, OnOff);              
                                    NativeNamedPipeClient.WMI2.Set_Data((byte)Plugin.PlugIn.ControlCode_PlugIn.Graphic_Switch_And_ShiftingSpeed_Setting, buffer);
                                }
                                break;
                            }
                        case ControlType.WinFn:
                            {
                                var buffer = NativeNamedPipeClient.WMI2.Get_Data((byte)Plugin.PlugIn.ControlCode_PlugIn.Customization_Win_Fn_Setting, out ret);
                                if (ret)
                                {
                                    buffer[0] = buffer[0].SetBit(4, OnOff);
                                    NativeNamedPipeClient.WMI2.Set_Data((byte)Plugin.PlugIn.ControlCode_PlugIn.Customization_Win_Fn_Setting, buffer);
                                }
                                break;
                            }
                        case ControlType.Tile:
                            {
                                var buffer = NativeNamedPipeClient.WMI2.Get_Data((byte)Plugin.PlugIn.ControlCode_PlugIn.Customization_Tile_Setting, out ret);
                                if (ret)
                                {
                                    buffer[0] = buffer[0].SetBit(1, OnOff);
                                    NativeNamedPipeClient.WMI2.Set_Data((byte)Plugin.PlugIn.ControlCode_PlugIn.Customization_Tile_Setting, buffer);
                                }
                                break;
                            }
                        case ControlType.MonitorOff_ModernStandby:
                            {
                                var buffer = NativeNamedPipeClient.WMI2.Get_Data((byte)Plugin.PlugIn.ControlCode_PlugIn.SCM_PIN_Key_Installation_Setting, out ret);
                                if (ret)
                                {
                                    // Bit 2 is always set to true here; OnOff is not used in this
                                    // case.
                                    buffer[0] = buffer[0].SetBit(2, true);
                                    NativeNamedPipeClient.WMI2.Set_Data((byte)Plugin.PlugIn.ControlCode_PlugIn.SCM_PIN_Key_Installation_Setting, buffer);
                                }
                                break;
                            }
                    }



                }
                catch (Exception ex)
                {
                    Cfunction.Log("[Error] WMI 2.0 Exception: " + ex.Message);
                    Thread.Sleep(40);
                    Cfunction.Log("Reset status: " + CT.ToString() + "," + OnOff.ToString() + "," + int_value.ToString());
                    // On an exception it logs, waits 40 ms and calls itself with retry + 1.
                    // Retries 0 through 3 allow at most four attempts in total.
                    if (retry < 3)
                        SetWMIValue(CT, OnOff, int_value, retry + 1);
                }
            }
            else
            {
                // value, index and WMIClass feed the set expression. An empty WMIClass after the
                // switch means no value was read or the member is not handled, and then nothing is
                // sent.
                int value = 0;
                int index = -1;
                string WMIClass = "";
                switch (CT)
                {
                    case ControlType.WebCam:
                        index = 0;
                        WMIClass = "";
                        // Makes up to ten reads, each after a 50 ms wait, with -1 from
                        // LoadWMIValue marking failure. Bit 0x02 is set or cleared and the other
                        // bits kept: 0x05 with on gives 0x07, and 0x07 with off gives 0x05.
                        for (int t = 0; t <= 9; ++t)
                        {
                            SpinWait.SpinUntil(() => false, 50);
                            value = LoadWMIValue("MSI_Device", index);
                            if (value != -1)
                            {
                                WMIClass = "Device";
                                value = OnOff ? value | 0x02 : value & 0xFD; 
                                break;
                            }
                            else
                            {
                                Cfunction.Log("Get WebCam value error count: " + t);
                            }
                        }
                        break;
                    case ControlType.WLAN:
                        index = 0;
                        WMIClass = "";
                        for (int t = 0; t <= 9; ++t)
                        {
                            SpinWait.SpinUntil(() => false, 50);
                            value = LoadWMIValue("MSI_Device", index);
                            if (value != -1)
                            {
                                WMIClass = "Device";
                                value = OnOff ? value | 0x08 : value & 0xF7;
                                break;
                            }
                            else
                            {
                                Cfunction.Log("Get WLAN value error count: " + t);
                            }
                        }
                        break;
                    case ControlType.BlueTooth:
                        index = 0;
                        WMIClass = "";
                        for (int t = 0; t <= 9; ++t)
                        {
                            SpinWait.SpinUntil(() => false, 50);
                            value = LoadWMIValue("MSI_Device", index);
                            if (value != -1)
                            {
                                WMIClass = "Device";
                                value = OnOff ? value | 0x01 : value & 0xFE;
                                break;
                            }
                            else
                            {
                                Cfunction.Log("[WMI 1.0] Get BlueTooth value error count: " + t);
                            }
                        }
                        break;
                    case ControlType.SCM_Install:
                        index = 0;
                        WMIClass = "";
                        for (int t = 0; t <= 9; ++t)
                        {
                            SpinWait.SpinUntil(() => false, 50);
                            value = LoadWMIValue("MSI_Software", index);
                            if (value != -1)
                            {
                                WMIClass = "Software";
                                // Off clears the whole value to 0 rather than a single bit; on
                                // sets bit 0.
                                value = OnOff ? value | 0x01 : value & 0x00;
                                break;
                            }
                            else
                            {
                                Cfunction.Log("[WMI 1.0] Get SCM Install value error count: " + t);
                            }
                        }
                        break;
                    case ControlType.Graphics_switch:
                        index = 4;
                        WMIClass = "";
                        for (int t = 0; t <= 9; ++t)
                        {
                            SpinWait.SpinUntil(() => false, 50);
                            value = LoadWMIValue("MSI_System", index);
                            if (value != -1)
                            {
                                WMIClass = "System";
                                // The low two bits are forced to 01 whatever OnOff is, so 0x0E
                                // becomes 0x0D.
                                value = value & 0xFC;
                                value = value | 0x01;
                                break;
                            }
                            else
                            {
                                Cfunction.Log("[WMI 1.0] Get Graphics switch value error count: " + t);
                            }
                        }
                        break;
                    case ControlType.S5_Wakeup_time:
                        // No read happens here: value 2 is always sent to System index 2.
                        index = 2;
                        WMIClass = "System";
                        value = 2;
                        break;
                    case ControlType.Microphone:
                        index = 2;
                        WMIClass = "";
                        for (int t = 0; t <= 9; ++t)
                        {
                            SpinWait.SpinUntil(() => false, 50);
                            value = LoadWMIValue("MSI_Device", index);
                            if (value != -1)
                            {
                                WMIClass = "Device";
                                value = OnOff ? value | 0x04 : value & 0xFB;
                                break;
                            }
                            else
                            {
                                Cfunction.Log("[WMI 1.0] Get Microphone value error count: " + t);
                            }
                        }
                        break;
                    case ControlType.VolumeMute:
                        index = 3;
                        WMIClass = "";
                        for (int t = 0; t <= 9; ++t)
                        {
                            SpinWait.SpinUntil(() => false, 50);
                            value = LoadWMIValue("MSI_Device", index);
                            if (value != -1)
                            {
                                WMIClass = "Device";
                                value = OnOff ? value | 0x04 : value & 0xFB;
                                break;
                            }
                            else
                            {
                                Cfunction.Log("[WMI 1.0] Get Volume Mute value error count: " + t);
                            }
                        }
                        break;
                }
                try
                {
                    if (WMIClass != "")
                    {
                        UInt32 numBytesRead = default;
                        // The set expression joins the namespace, "S", the class, its short name,
                        // the index and the value. For example, class Device, index 0 and value 7
                        // end in ":Device:0:7".
                        string WQLExpression = "root\\WMI:S:MSI_" + WMIClass + ":" + WMIClass + ":" + index + ":" + value;
                        IntPtr buffer_expression = Marshal.StringToHGlobalAnsi(WQLExpression);
                        IntPtr message = Marshal.AllocHGlobal(360);
                        // The reply buffer is not read. The length adds one for the terminating
                        // null that StringToHGlobalAnsi appends, and both buffers are freed after
                        // the call.
                        NativeMethods.CallNamedPipe(@"\\.\pipe\simple", buffer_expression, (UInt32)(WQLExpression.Length + 1), message, 360, out numBytesRead, 0);
                        Marshal.FreeHGlobal(buffer_expression);
                        Marshal.FreeHGlobal(message);
                    }
                }
                catch (Exception ex)
                {
                    Cfunction.Log("[Error] SetWMIValue 1.0 Exception: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Sends a "Q" expression for the class and index over the pipe and parses the ANSI reply
        /// as an int. It returns -1 when the pipe call fails or the reply is not an integer. An
        /// unrecognised class name sends an empty expression. A caught exception is logged, and the
        /// result stays -1.
        /// </summary>
        public static int LoadWMIValue(string WMIClass, int index)
        {
            int _returnNum = -1;
            
            try
            {
                UInt32 numBytesRead;
                string WQLExpression = "";

                if (WMIClass == "MSI_Device")
                {
                    WQLExpression = "root\\WMI:Q:MSI_Device:Device:" + index;
                }
                else if (WMIClass == "MSI_System")
                {
                    WQLExpression = "root\\WMI:Q:MSI_System:System:" + index;
                }
                else if (WMIClass == "MSI_Software")
                {
                    WQLExpression = "root\\WMI:Q:MSI_Software:Software:" + index;
                }
                else if (WMIClass == "MSI_Power")
                {
                    WQLExpression = "root\\WMI:Q:MSI_Power:Power:" + index;
                }

                // create unmanaged string pointer
                IntPtr buffer_expression = Marshal.StringToHGlobalAnsi(WQLExpression);
                // create message buffer
                IntPtr message = Marshal.AllocHGlobal(360);
                // The 360-byte buffer receives the reply, which PtrToStringAnsi reads up to its
                // first null. Both branches free the two buffers before returning.
                if (NativeMethods.CallNamedPipe(@"\\.\pipe\simple", buffer_expression, (UInt32)(WQLExpression.Length + 1), message, 360, out numBytesRead, 0))
                {
                    // read result from unmanaged buffer              
                    string text = Marshal.PtrToStringAnsi(message);
                    // free unmanaged memory
                    Marshal.FreeHGlobal(buffer_expression);
                    Marshal.FreeHGlobal(message);
                    int readvalue = 0;
                    // Example: a reply of "5" returns 5, while a non-numeric reply returns -1, the
                    // same marker as a failed pipe call.
                    if (Int32.TryParse(text, out readvalue))
                        _returnNum = readvalue;
                    else
                        return -1;
                }
                else
                {
                    Marshal.FreeHGlobal(buffer_expression);
                    Marshal.FreeHGlobal(message);
                    return -1;
                }
            }
            catch (Exception ex)
            {
                Cfunction.Log("[Error] LoadWMIValue 1.0 Exception: " + ex.Message);
            }
            return _returnNum;
        }

    }
}
