/*
 * BepInEx entry point that sets up the mod in Awake and advances the edit manager every frame.
 */
using Architect.Objects.Categories;
using Architect.Sharer.States;
using BepInEx;
using BepInEx.Logging;
using UltimateChickenSpider.Mp;
using Logger = BepInEx.Logging.Logger;

namespace UltimateChickenSpider;

using SSMP.Api.Client;
using SSMP.Api.Server;
/// <summary>
/// Both are hard dependencies, so BepInEx won't load this plugin without them.
/// </summary>
[BepInDependency("com.belnono.architect", BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency("ssmp", BepInDependency.DependencyFlags.HardDependency)]
[BepInPlugin(Id, "UltimateChickenSpider", "2.0.2")]
public class UltimateChickenSpiderPlugin : BaseUnityPlugin
{
    public const string Id = "me.belnono.ultimatechickenspider";
    public static Category Arena;
    internal static UltimateChickenSpiderPlugin Instance;
    /// <summary>
    /// Hides the inherited instance logger with a static one that any class in the assembly can
    /// use.
    /// </summary>
    internal new static ManualLogSource Logger;

    private void Awake()
    {
        // Logger and Instance are assigned first, so the setup calls below can use them.
        Logger = base.Logger;
        Instance = this;
        Logger.LogInfo($"Plugin {Name} ({Id}) has loaded!");
        
        SlowdownPreventer.Init();
        ClientAddon.RegisterAddon(new UcsClientAddon());
        ServerAddon.RegisterAddon(new UcsServerAddon());

        // Must exist before UcsObjects.Init, which adds its three objects to this category.
        Arena = Categories.RegisterCategory("UCS Arena", -1);
        
        UcsObjects.Init();
        UcsEditManager.Init();
        UcsEditorUI.Init();
        UcsRoundManager.Init();
        // Receives this plugin's BepInEx config file.
        UcsConfig.Init(Config);
        
        // Runs as a coroutine owned by this plugin.
        StartCoroutine(Account.PrepareUserInfo());
    }

    private void Update()
    {
        UcsEditManager.Update();
    }

    public static string Name => "UltimateChickenSpider";
    /// <summary>
    /// Matches the version in the BepInPlugin attribute.
    /// </summary>
    public static string Version => "2.0.2";
}
