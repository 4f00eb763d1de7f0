namespace OmApSvcBroker.Plugin
{
    class PlugIn
    {
        // WMI 2.0 control codes: each is the EC register of its setting
        internal enum ControlCode_PlugIn : byte
        {
            Key_WMI_Turn_On_Off = 0x2A,
            WebCam_Volume_Mute_Key_Setting = 0x2E,
            Customization_Tile_Setting = 0xBD,
            USB_Charge_Change_Setting = 0xBE,
            Customization_Win_Fn_Setting = 0xBF,
            SCM_PIN_Key_Installation_Setting = 0xD7,
            Graphic_Switch_And_ShiftingSpeed_Setting = 0xF2
        }
    }
}
