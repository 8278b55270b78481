namespace WhisperOfTheWorld.Core.Config
{
    /// <summary>A pad button as the config names it; None binds nothing.</summary>
    public enum GamepadKey
    {
        None,
        DPadUp,
        DPadDown,
        DPadLeft,
        DPadRight,
        ButtonA,
        ButtonB,
        ButtonX,
        ButtonY,
        LeftBumper,
        RightBumper,
        LeftStickPress,
        RightStickPress
    }
}
