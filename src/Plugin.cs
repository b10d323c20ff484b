using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using ZenCombat.Section;

namespace ZenCombat;

[BepInPlugin(GUID, NAME, VERSION)]
[HarmonyPatch]
public class Plugin : BaseUnityPlugin
{
    public const string GUID = "ZenCombat";
    public const string NAME = "ZenCombat";
    public const string VERSION = "1.0.0";

    private void Awake()
    {
        Zen.Lib.Config.Config.Init(Config);
        // Each section defines its settings in a Configs class: bind them all now, so that every
        // setting exists before play.
        foreach (var configs in typeof(Plugin).Assembly.GetTypes().Where(type => type.Name == "Configs"))
            RuntimeHelpers.RunClassConstructor(configs.TypeHandle);
        new Harmony(GUID).PatchAll(typeof(Plugin).Assembly);
    }

    // The game's item prefabs are loaded.
    [HarmonyPostfix, HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.Awake))]
    private static void ObjectDB_Awake() => MeleeReliableBlock.Setup();

    // The game's input exists.
    [HarmonyPostfix, HarmonyPatch(typeof(ZInput), nameof(ZInput.Initialize))]
    private static void ZInput_Initialize() => Mounts.SetupInputs();
}
