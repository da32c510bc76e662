/*
 * Stand-in for the game's own types (SuperFantasyKingdom, .Tavern): the run and its day clock,
 * resources with source buildings and storages, coins, relics, units, statistics, and the save and
 * load flow through SaveManager. Each manager is a MonoBehaviour singleton set in Awake; GameScene
 * builds them. Methods that the plug-in patches are not inlined.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using SuperFantasyKingdom.Tavern;
using SuperFantasyKingdom.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;

namespace SuperFantasyKingdom
{
    public enum ResourceType { Undefined = 0, Wood = 1, Marble = 2, Brick = 3, Crops = 4, DumplingsAndFish = 5, Water = 6, Gold = 7, Evolution = 8, Food = 9, Coins = 10 }
    public enum BuildingID { None, Bakery, Lumberyard, Quarry, Brickworks, Farm, Fishery, Well }
    public enum Races { None, Human, Elf, Undead }

    /// <summary>Builds the game's managers, the overlay UI and the event system.</summary>
    public static class GameScene
    {
        public static GameObject Create()
        {
            var root = new GameObject("Game");
            root.SetActive(false);
            foreach (var type in new[] { typeof(GameManager), typeof(GameDataManager), typeof(DaytimeManager), typeof(UIManager),
                typeof(DialogueManager), typeof(SettingsManager), typeof(GamepadManager), typeof(RaceManager), typeof(RaceDataManager),
                typeof(ResourceManager), typeof(CityManager), typeof(StatisticsManager), typeof(AddressablesManager), typeof(RelicManager),
                typeof(UnitManager), typeof(SaveManager), typeof(TavernSaveManager), typeof(GameInputManager), typeof(EventSystem),
                typeof(InputSystemUIInputModule) })
                root.AddComponent(type);
            OverlayBuilder.Build(root.transform);
            root.SetActive(true);
            return root;
        }
    }

    public class GameManager : MonoBehaviour
    {
        public static GameManager Instance { get; private set; }
        public static event Action OnGameInit;
        internal bool loaded, running;
        public bool unloading;
        void Awake() => Instance = this;
        public bool IsGameLoaded() => loaded;
        public bool IsGameRunning() => running;
        public bool IsUnloading() => unloading;

        /// <summary>Starts a new run at the night before day 1.</summary>
        public void StartRun(string runID)
        {
            OnGameInit?.Invoke();
            GameDataManager.Instance.NewRun(runID);
            DaytimeManager.Instance.SetTime(0, DaytimeManager.Phase.Night);
            loaded = running = true;
        }

        /// <summary>Loads a saved run: the game initialises, then positions the world from the
        /// save.</summary>
        public void LoadRun(string name)
        {
            OnGameInit?.Invoke();
            GameDataManager.Instance.LoadGame(name);
        }
    }

    [Serializable]
    public class GameData
    {
        public string runID;
        public string hash;
        public int day;
        public int phase;
        public int coins;
        public string[] relics;
    }

    public class GameDataManager : MonoBehaviour
    {
        public static GameDataManager Instance { get; private set; }
        GameData m_GameData;
        string loading;
        void Awake() => Instance = this;
        public string GetRunID() => m_GameData?.runID;

        internal void NewRun(string runID) => m_GameData = new GameData { runID = runID, hash = Guid.NewGuid().ToString("N") };

        public void SaveGame(string name)
        {
            var clock = DaytimeManager.Instance;
            m_GameData.day = clock.CurrentDay();
            m_GameData.phase = (int)clock.phase;
            m_GameData.coins = ResourceManager.Instance.GetCoins();
            m_GameData.relics = RelicManager.Instance.owned.Select(r => r.name).ToArray();
            SaveManager.Instance.Save(name + "_game", JsonUtility.ToJson(m_GameData), true);
        }

        public void LoadGame(string name)
        {
            loading = name;
            PositionWorldBuildings();
        }

        /// <summary>Reads the save being loaded and puts the world back as it was.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        void PositionWorldBuildings()
        {
            var data = SaveManager.Instance.LoadGameData(loading);
            if (data != null) Resume(data);
        }

        internal void Resume(GameData data)
        {
            m_GameData = data;
            GameManager.Instance.loaded = GameManager.Instance.running = true;
            DaytimeManager.Instance.SetTime(data.day, (DaytimeManager.Phase)data.phase);
            ResourceManager.Instance.coins = data.coins;
            var relics = RelicManager.Instance;
            relics.owned.Clear();
            foreach (var name in data.relics ?? new string[0])
            {
                var relic = AddressablesManager.Instance.GetAllRelics().Values.FirstOrDefault(r => r.name == name);
                if (relic != null) relics.owned.Add(relic);
            }
        }
    }

    public class SaveManager : MonoBehaviour
    {
        public static SaveManager Instance { get; private set; }
        /// <summary>Folder of the save files, one NAME.json each.</summary>
        public string folder = Path.Combine(Directory.GetCurrentDirectory(), "saves");
        void Awake() => Instance = this;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Save(string path, string json, bool backup)
        {
            Directory.CreateDirectory(folder);
            var file = Path.Combine(folder, path + ".json");
            if (backup && File.Exists(file)) File.Copy(file, file + ".bak", true);
            File.WriteAllText(file, json);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string Load(string path)
        {
            var file = Path.Combine(folder, path + ".json");
            return File.Exists(file) ? File.ReadAllText(file) : null;
        }

        public T Load<T>(string path) where T : class
        {
            var json = Load(path);
            return json == null ? null : JsonUtility.FromJson<T>(json);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public GameData LoadGameData(string name) => Load<GameData>(name + "_game");
    }

    public class DaytimeManager : MonoBehaviour
    {
        public enum Phase { Morning, Day, Night }
        public static DaytimeManager Instance { get; private set; }
        public static event Action<int> OnMorningStart, OnDayStart, OnNightStart;
        int day;
        public Phase phase { get; private set; }
        void Awake() => Instance = this;
        public int CurrentDay() => day;
        public bool IsMorning() => phase == Phase.Morning;
        public bool IsNight() => phase == Phase.Night;
        internal void SetTime(int day, Phase phase) { this.day = day; this.phase = phase; }

        /// <summary>Moves the clock on: morning to day, day to night, night to the next morning,
        /// each with its event.</summary>
        public void NextPhase()
        {
            if (phase == Phase.Morning) { phase = Phase.Day; OnDayStart?.Invoke(day); }
            else if (phase == Phase.Day) { phase = Phase.Night; OnNightStart?.Invoke(day); }
            else { day++; phase = Phase.Morning; OnMorningStart?.Invoke(day); }
        }
    }

    public class UIManager : MonoBehaviour
    {
        public static UIManager Instance { get; private set; }
        void Awake() => Instance = this;
        /// <summary>The world takes input while no overlay is open.</summary>
        public bool IsWorldInteractable() => !OverlayManager.Instance.IsOverlayOpen();
    }

    public class DialogueManager : MonoBehaviour
    {
        public static DialogueManager Instance { get; private set; }
        public bool inDialogue;
        void Awake() => Instance = this;
        public bool IsInDialogue() => inDialogue;
    }

    public class SettingsManager : MonoBehaviour
    {
        public static SettingsManager Instance { get; private set; }
        public float uiScaling = 1f;
        void Awake() => Instance = this;
        public float GetUIScaling() => uiScaling;
    }

    public class GamepadManager : MonoBehaviour
    {
        public static GamepadManager Instance { get; private set; }
        public GameObject toSelect;
        void Awake() => Instance = this;
        public void SetGameObjectToSelect(GameObject target, bool immediately) => toSelect = target;
    }

    public class ResourceData : ScriptableObject
    {
        public ResourceType type;
        public BuildingID buildingToTakeFrom;
        public Sprite icon;
        public string GetName() => name;
    }

    public struct ResourceAmount
    {
        public ResourceType type;
        public int amount;
        public ResourceAmount(ResourceType type, int amount) { this.type = type; this.amount = amount; }
    }

    public class RaceManager : MonoBehaviour
    {
        public static RaceManager Instance { get; private set; }
        public Races race = Races.Human;
        public readonly Dictionary<ResourceType, ResourceData> resources = new Dictionary<ResourceType, ResourceData>();
        void Awake() => Instance = this;
        public Races GetRace() => race;
        public ResourceData GetResourceData(ResourceType type) => resources.TryGetValue(type, out var data) ? data : null;
        public Sprite GetResourceIcon(ResourceType type) => GetResourceData(type)?.icon;
    }

    public class RaceDataManager : MonoBehaviour
    {
        public static RaceDataManager Instance { get; private set; }
        public int kingdomLevel = 1;
        void Awake() => Instance = this;
        public int GetKingdomLevel() => kingdomLevel;
    }

    public class ResourcePacket
    {
        static int nextId;
        readonly int id = ++nextId;
        readonly ResourceType type;
        readonly int amount;
        public bool reserved;
        public ResourcePacket(ResourceType type, int amount) { this.type = type; this.amount = amount; }
        public int GetIdentifier() => id;
        public ResourceType GetResourceType() => type;
        public int GetAmount() => amount;
        public bool IsReserved() => reserved;
    }

    /// <summary>A building's store: packets when it generates them, plain quantities otherwise.</summary>
    public class ResourceStorage
    {
        readonly bool packets;
        readonly List<ResourcePacket> held = new List<ResourcePacket>();
        readonly Dictionary<ResourceType, int> quantities = new Dictionary<ResourceType, int>();
        public ResourceStorage(bool packets) { this.packets = packets; }
        public bool ShouldGenerateResourcePackets() => packets;
        public List<ResourcePacket> GetAllResourcePackets() => held.ToList();

        public int GetResourceQuantity(ResourceType type, bool includeReserved) => packets
            ? held.Where(p => p.GetResourceType() == type && (includeReserved || !p.IsReserved())).Sum(p => p.GetAmount())
            : quantities.TryGetValue(type, out var amount) ? amount : 0;

        public void GenerateResource(ResourceType type, int amount)
        {
            if (packets) held.Add(new ResourcePacket(type, amount));
            else quantities[type] = GetResourceQuantity(type, false) + amount;
        }

        public void RemoveResourceWithoutPackage(ResourceType type, int amount) => quantities[type] = GetResourceQuantity(type, false) - amount;

        public ResourcePacket TakeResourcePacket(int identifier, bool reserved)
        {
            var packet = held.FirstOrDefault(p => p.GetIdentifier() == identifier);
            if (packet != null) held.Remove(packet);
            return packet;
        }

        public void AddResourcePacket(ResourcePacket packet, bool reserved) => held.Add(packet);
    }

    public class Building
    {
        readonly ResourceStorage storage;
        public Building(ResourceStorage storage) { this.storage = storage; }
        public ResourceStorage GetStorage() => storage;
    }

    public class CityManager : MonoBehaviour
    {
        public static CityManager Instance { get; private set; }
        public readonly Dictionary<BuildingID, Building> buildings = new Dictionary<BuildingID, Building>();
        void Awake() => Instance = this;
        public Building GetBuilding(BuildingID id) => buildings.TryGetValue(id, out var building) ? building : null;
    }

    public class ResourceManager : MonoBehaviour
    {
        public static ResourceManager Instance { get; private set; }
        public int coins;
        readonly Dictionary<ResourceType, int> starting = new Dictionary<ResourceType, int>();
        public event Action<ResourceType> AmountChanged;
        void Awake() => Instance = this;
        public int GetCoins() => coins;
        public void AddToCoins(int amount) => coins += amount;
        public Dictionary<ResourceType, int> GetStartingResourcesDictionary() => starting;
        public void RegisterStartingResource(ResourceAmount amount) => starting[amount.type] = (starting.TryGetValue(amount.type, out var had) ? had : 0) + amount.amount;
        public void ResourceAmountChanged(ResourceType type) => AmountChanged?.Invoke(type);

        /// <summary>What the kingdom holds of a type: free stock in every building plus the
        /// starting resources.</summary>
        public int GetResourceAvailableAmount(ResourceType type, bool includeReserved) =>
            CityManager.Instance.buildings.Values.Sum(b => b.GetStorage().GetResourceQuantity(type, includeReserved))
            + (starting.TryGetValue(type, out var amount) ? amount : 0);

        public bool CanBeBuilt(ResourceAmount cost) => GetResourceAvailableAmount(cost.type, false) >= cost.amount;
    }

    public class StatisticsManager : MonoBehaviour
    {
        public static StatisticsManager Instance { get; private set; }
        public int coinsEarned;
        void Awake() => Instance = this;
        public void AddCoins(int amount) => coinsEarned += amount;
    }

    public class Relic : ScriptableObject
    {
        public string identifier, title, description, relatedUnit;
        public Sprite icon;
        public Races kingdom;
        public bool generic = true, law, racial;
        public int requiredKingdomLevel;
        public Relic upgrade;
        public string GetIdentifier() => identifier;
        public string GetTitle() => title;
        public string GetDescription() => description;
        public Sprite GetIcon() => icon;
        public Races GetKingdom() => kingdom;
        public bool IsGeneric() => generic;
        public bool IsLaw() => law;
        public bool IsRacial() => racial;
        public int GetRequiredKingdomLevel() => requiredKingdomLevel;
        public string GetRelatedUnit() => relatedUnit;
        public Relic GetUpgrade() => upgrade;
    }

    public class AddressablesManager : MonoBehaviour
    {
        public static AddressablesManager Instance { get; private set; }
        readonly Dictionary<string, Relic> relics = new Dictionary<string, Relic>();
        void Awake() => Instance = this;
        public void Register(Relic relic) => relics[relic.identifier] = relic;
        public Relic GetRelic(string id) => id != null && relics.TryGetValue(id, out var relic) ? relic : null;
        public Dictionary<string, Relic> GetAllRelics() => relics;
    }

    public class RelicManager : MonoBehaviour
    {
        public static RelicManager Instance { get; private set; }
        public readonly HashSet<string> unlocked = new HashSet<string>();
        public readonly List<Relic> owned = new List<Relic>();
        void Awake() => Instance = this;
        public bool IsUnlocked(string id) => unlocked.Contains(id);
        public bool HasRelic(string id) => owned.Any(r => r.identifier == id);
        public Relic GetRelic(string id) => owned.FirstOrDefault(r => r.identifier == id);

        /// <summary>A known relic can be added when it is not owned, or when it is owned and its
        /// upgrade is not.</summary>
        public bool CanAddRelic(string id)
        {
            var relic = AddressablesManager.Instance.GetRelic(id);
            return relic != null && (!HasRelic(id) || relic.upgrade != null && !HasRelic(relic.upgrade.identifier));
        }

        /// <summary>Adds the relic, or replaces an owned one by its upgrade.</summary>
        public void AddRelic(string id)
        {
            if (!CanAddRelic(id)) throw new InvalidOperationException("Cannot add relic " + id);
            var owns = GetRelic(id);
            if (owns == null) owned.Add(AddressablesManager.Instance.GetRelic(id));
            else owned[owned.IndexOf(owns)] = owns.upgrade;
        }
    }

    public class Unit { public string name; }

    public class UnitManager : MonoBehaviour
    {
        public static UnitManager Instance { get; private set; }
        public readonly List<Unit> units = new List<Unit>();
        void Awake() => Instance = this;
        public Unit GetUnit(string name) => units.FirstOrDefault(u => u.name == name);
    }

    public class GameInputManager : MonoBehaviour
    {
        /// <summary>The Cancel action: a Cancel key, a gamepad button or a click behind a modal
        /// card all send it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CloseOverlay(InputAction.CallbackContext context) => OverlayManager.Instance.Cancel();
    }
}

namespace SuperFantasyKingdom.Tavern
{
    public class TavernSaveManager : MonoBehaviour
    {
        /// <summary>The tavern continues the saved run: it reads the run's game data and resumes it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Load(string name)
        {
            var data = SaveManager.Instance.LoadGameData(name);
            if (data != null) GameDataManager.Instance.Resume(data);
        }
    }
}
