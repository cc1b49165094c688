// Stand-in for Jotunn, the modding library the plugin builds on (its plugin class, console
// commands, custom recipes, piece categories, network compatibility and config attributes): the
// library can't be had here. The start loads Jotunn's plugin always; its Awake starts the managers
// afresh and its Update registers the custom recipes once the game's ObjectDB is up.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn
{
    [BepInPlugin(ModGuid, ModName, Version)]
    public partial class Main : BaseUnityPlugin
    {
        public const string ModGuid = "com.jotunn.jotunn";
        public const string ModName = "Jotunn";
        public const string Version = "2.26.0";

        private void Awake()
        {
            Managers.ItemManager.Init();
        }

        private void Update()
        {
            Managers.ItemManager.Instance.Register();
        }
    }
}

namespace Jotunn.Entities
{
    // A console command a plugin adds through CommandManager; args are the words typed after its name.
    public abstract partial class ConsoleCommand
    {
        public abstract string Name { get; }
        public abstract string Help { get; }
        public abstract void Run(string[] args);
    }

    // A recipe made from a RecipeConfig; its Recipe exists once the items are registered.
    public partial class CustomRecipe
    {
        public Recipe Recipe { get; internal set; }
        internal RecipeConfig Config { get; }

        public CustomRecipe(RecipeConfig config) => Config = config;
    }
}

namespace Jotunn.Configs
{
    public partial class RecipeConfig
    {
        public string Name { get; set; }
        public string Item { get; set; }
        public int Amount { get; set; } = 1;
        public string CraftingStation { get; set; }
        public int MinStationLevel { get; set; } = 1;
        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];
    }

    public partial class RequirementConfig
    {
        public string Item { get; set; }
        public int Amount { get; set; } = 1;
    }
}

namespace Jotunn.Managers
{
    public partial class CommandManager
    {
        public static CommandManager Instance { get; } = new CommandManager();

        // Hands the command on to the game's console, where typing its name runs it.
        public void AddConsoleCommand(ConsoleCommand command) =>
            new Terminal.ConsoleCommand(command.Name, command.Help, args => command.Run(args.Args.Skip(1).ToArray()));
    }

    public partial class ItemManager
    {
        public static ItemManager Instance { get; private set; } = new ItemManager();
        public static event Action OnItemsRegistered;
        private readonly List<CustomRecipe> recipes = new List<CustomRecipe>();
        private ObjectDB registeredIn;

        // Jotunn's plugin starts the manager afresh when it loads.
        internal static void Init()
        {
            Instance = new ItemManager();
            OnItemsRegistered = null;
        }

        public bool AddRecipe(CustomRecipe recipe)
        {
            if (recipes.Any(r => r.Config.Name == recipe.Config.Name)) return false;
            recipes.Add(recipe);
            return true;
        }

        // Once per ObjectDB: makes each recipe from its config, adds it to the game's recipes,
        // then tells the listeners.
        internal void Register()
        {
            ObjectDB db = ObjectDB.instance;
            if (!db || db == registeredIn) return;
            registeredIn = db;
            foreach (CustomRecipe custom in recipes)
            {
                RecipeConfig config = custom.Config;
                Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
                recipe.name = config.Name;
                recipe.m_item = db.GetItemPrefab(config.Item)?.GetComponent<ItemDrop>();
                recipe.m_amount = config.Amount;
                recipe.m_craftingStation = string.IsNullOrEmpty(config.CraftingStation) || !ZNetScene.instance ? null
                    : ZNetScene.instance.GetPrefab(config.CraftingStation)?.GetComponent<CraftingStation>();
                recipe.m_minStationLevel = config.MinStationLevel;
                recipe.m_resources = config.Requirements.Select(r => new Piece.Requirement
                    { m_resItem = db.GetItemPrefab(r.Item)?.GetComponent<ItemDrop>(), m_amount = r.Amount }).ToArray();
                db.m_recipes.Add(recipe);
                custom.Recipe = recipe;
            }
            OnItemsRegistered?.Invoke();
        }
    }

    public partial class PieceManager
    {
        public static PieceManager Instance { get; } = new PieceManager();
        private readonly Dictionary<string, Piece.PieceCategory> categories = new Dictionary<string, Piece.PieceCategory>();

        // A category of the plugin's own: one name gets one new value, past the game's own.
        public Piece.PieceCategory AddPieceCategory(string name)
        {
            if (!categories.TryGetValue(name, out var category))
            {
                int last = Enum.GetValues(typeof(Piece.PieceCategory)).Cast<int>().Max();
                categories[name] = category = (Piece.PieceCategory)(last + 1 + categories.Count);
            }
            return category;
        }
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, EveryoneMustHaveMod }
    public enum VersionStrictness { None, Minor }

    [AttributeUsage(AttributeTargets.Class)]
    public partial class NetworkCompatibilityAttribute : Attribute
    {
        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }

        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
            EnforceModOnClients = enforceModOnClients;
            EnforceSameVersion = enforceSameVersion;
        }
    }

    // Read by a config manager; IsAdminOnly marks an entry the server syncs and only admins change.
    public partial class ConfigurationManagerAttributes
    {
        public bool? IsAdminOnly { get; set; }
    }
}
