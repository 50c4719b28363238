namespace QuasaTec.Service.Device
{
    /// <summary>
    /// What the settings control hands its host when the user changes a setting.
    /// </summary>
    public delegate void SensitivityXChangedEventHandler(double sensitivity);
    public delegate void SensitivityYChangedEventHandler(double sensitivity);
    public delegate void DirectionXChangedEventHandler(bool isInverted);
    public delegate void DirectionYChangedEventHandler(bool isInverted);
    public delegate void SwitchOnOffChangedEventHandler(bool isOn);
    public delegate void AuxiliaryModeSelectionChangedEventHandler(int auxiliaryMode);
    public delegate void AuxiliaryModeDurationValueChangedEventHandler(byte duration);
    public delegate void KeyboardModeSelectionChangedEventHandler(string keyboard);
}
