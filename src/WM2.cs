namespace OmApSvcBroker.CS
{
    // Whisper Mode 2.0 levels of the GPU driver (GInf2.dll)
    enum WM2
    {
        /// <summary>
        /// Implicit values: Level0 is 0, Level1 is 1, Level2 is 2.
        /// </summary>
        Level0,
        Level1,
        Level2
    }
}
