namespace ZenCombat;

internal static class Inputs
{
    /// <summary>The dismount button's name, bound in Mounts.SetupInputs.</summary>
    public const string Dismount = "ZenCombat_Dismount";
    public const GamepadInput GAMEPAD_DISMOUNT = GamepadInput.ButtonA;
}
