/*
 * The host's part and no more: builds the game stand-in with a small kingdom, loads the plug-in
 * through the Chainloader stand-in as BepInEx would, runs frames, and plays the player's typed
 * commands, describing what the open overlay shows. It computes nothing of the plug-in's own.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using SuperFantasyKingdom;
using SuperFantasyKingdom.Tavern;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace WeeklyContracts.Example
{
    /// <summary>
    /// One Host owns one game scene and one plug-in manager object. Chainloader.PluginInfos,
    /// MoreRelics.Registry.Entries and ManualLogSource.Lines are static, so every Host shares them,
    /// and disposing any Host empties them for all.
    /// </summary>
    public sealed class Host : IDisposable
    {
        /// <summary>
        /// This is one frame at 30 frames per second, about 0.0333 s. Wait counts time in steps of
        /// this size.
        /// </summary>
        public const float FrameSeconds = 1f / 30f;
        /// <summary>
        /// Scene is the root built by GameScene.Create and holds every manager and the overlay.
        /// Manager is the object that Chainloader.Load adds plug-ins to as components. Dispose
        /// destroys both.
        /// </summary>
        public readonly GameObject Scene, Manager;
        /// <summary>
        /// This counts how many entries of the shared ManualLogSource.Lines list NewLog has already
        /// returned. It starts at 0, so the first call returns every line in the list.
        /// </summary>
        int logged;

        /// <summary>
        /// The steps run in a fixed order. The save folder is set only after GameScene.Create,
        /// because SaveManager.Instance is assigned when that manager wakes inside the scene. The
        /// kingdom is set up before any plug-in loads, so a plug-in's Awake already finds the
        /// resources, buildings and relics registered.
        /// </summary>
        public Host(bool moreRelics = false, string saveFolder = null)
        {
            Scene = GameScene.Create();
            // With null, SaveManager keeps its own default folder.
            if (saveFolder != null) SaveManager.Instance.folder = saveFolder;
            SetUpKingdom();
            Manager = new GameObject("BepInEx_Manager");
            if (moreRelics)
            {
                // The registry entries are added before their plug-in loads, and their ids match
                // relics that SetUpKingdom registers.
                MoreRelics.Registry.Add("boss_crown", bossOnly: true);
                MoreRelics.Registry.Add("iron_pot", available: false);
                MoreRelics.Registry.Add("lucky_coin");
                Chainloader.Load(typeof(MoreRelics.MoreRelicsPlugin).Assembly, Manager);
            }
            // Chainloader.Load adds, as a component of Manager, each non-abstract plug-in class in
            // that assembly that carries a BepInPlugin attribute. When MoreRelics is requested, it
            // loads first.
            Chainloader.Load(typeof(CalendarApi).Assembly, Manager);
            // One frame runs before any command is accepted.
            Frame();
        }

        /// <summary>
        /// This makes a blank 32×32 sprite pivoted at its centre, named after the resource or relic
        /// it stands for.
        /// </summary>
        static Sprite Icon(string name)
        {
            var sprite = Sprite.Create(new Texture2D(32, 32, TextureFormat.RGBA32, false), new Rect(0, 0, 32, 32), new Vector2(.5f, .5f));
            sprite.name = name;
            return sprite;
        }

        /// <summary>
        /// Resources are keyed by type, so a second call for the same type replaces the first.
        /// buildingToTakeFrom decides where SetStock and Stock keep the amount.
        /// </summary>
        static void Resource(ResourceType type, string name, BuildingID source)
        {
            var data = ScriptableObject.CreateInstance<ResourceData>();
            data.type = type;
            data.name = name;
            data.buildingToTakeFrom = source;
            data.icon = Icon(name);
            RaceManager.Instance.resources[type] = data;
        }

        /// <summary>
        /// The asset name is "Relic" plus the title with spaces removed and "+" written as "Plus",
        /// so "War Horn+" becomes "RelicWarHornPlus". Saves record owned relics by this name and
        /// resolve them with the first name match. The relic counts as generic exactly when it has
        /// no kingdom.
        /// </summary>
        static void Relic(string id, string title, Races kingdom = Races.None, Relic upgrade = null)
        {
            var relic = ScriptableObject.CreateInstance<Relic>();
            relic.identifier = id;
            relic.name = "Relic" + title.Replace(" ", "").Replace("+", "Plus");
            relic.title = title;
            relic.description = title + " helps the kingdom.";
            relic.icon = Icon(relic.name);
            relic.kingdom = kingdom;
            relic.generic = kingdom == Races.None;
            relic.upgrade = upgrade;
            AddressablesManager.Instance.Register(relic);
            RelicManager.Instance.unlocked.Add(id);
        }

        /// <summary>Bread in packets at the bakery, wood as plain quantities, stone as starting
        /// resources with no building, grain in packets, too little water, and bricks and fish
        /// that this kingdom cannot supply. Six relics, one with an upgrade, one of the elves.</summary>
        static void SetUpKingdom()
        {
            Resource(ResourceType.Food, "Bread", BuildingID.Bakery);
            Resource(ResourceType.Wood, "Wood", BuildingID.Lumberyard);
            Resource(ResourceType.Marble, "Stone", BuildingID.Quarry);
            Resource(ResourceType.Brick, "Bricks", BuildingID.None);
            Resource(ResourceType.Crops, "Grain", BuildingID.Farm);
            Resource(ResourceType.Water, "Water", BuildingID.Well);
            Resource(ResourceType.Gold, "Gold", BuildingID.None);
            Resource(ResourceType.Evolution, "Evolution", BuildingID.None);
            // Only four buildings exist. The bakery and the farm store packets, while the
            // lumberyard and the well store plain quantities. No quarry is added, so Stone falls
            // back to the starting resources.
            var city = CityManager.Instance.buildings;
            city[BuildingID.Bakery] = new Building(new ResourceStorage(true));
            city[BuildingID.Lumberyard] = new Building(new ResourceStorage(false));
            city[BuildingID.Farm] = new Building(new ResourceStorage(true));
            city[BuildingID.Well] = new Building(new ResourceStorage(false));
            // Stock is set only after the buildings exist. Until then SetStock finds no building
            // and would write every amount to the starting resources. For example, Bread 12
            // becomes bakery packets of 4, 4 and 4.
            SetStock("Bread", 12);
            SetStock("Wood", 10);
            SetStock("Stone", 5);
            SetStock("Grain", 4);
            SetStock("Water", 1);
            ResourceManager.Instance.coins = 10;
            // War Horn+ is registered first because GetRelic returns null for an unknown id, which
            // would leave War Horn with no upgrade.
            Relic("war_horn_plus", "War Horn+");
            Relic("war_horn", "War Horn", upgrade: AddressablesManager.Instance.GetRelic("war_horn_plus"));
            Relic("lucky_coin", "Lucky Coin");
            Relic("old_map", "Old Map");
            Relic("iron_pot", "Iron Pot");
            Relic("boss_crown", "Boss Crown");
            Relic("elf_bow", "Elf Bow", Races.Elf);
        }

        /// <summary>Sets a resource's stock where the game keeps it: packets of up to four, plain
        /// storage, or the starting resources when its building is not in the city.</summary>
        public static void SetStock(string name, int amount)
        {
            // The name is matched ignoring case, so "stock bread 3" works. An unknown name makes
            // First throw InvalidOperationException, which Execute reports as an error.
            var data = RaceManager.Instance.resources.Values.First(r => r.name.Equals(name, StringComparison.OrdinalIgnoreCase));
            var building = CityManager.Instance.GetBuilding(data.buildingToTakeFrom);
            if (building == null)
            {
                // When the resource has no building in the city, its starting amount is
                // overwritten, not added to.
                ResourceManager.Instance.GetStartingResourcesDictionary()[data.type] = amount;
                return;
            }
            var storage = building.GetStorage();
            if (!storage.ShouldGenerateResourcePackets())
            {
                // For plain storage the whole current quantity is removed and then the new amount
                // is added. For example, Wood 10 set to 3 goes 10 → 0 → 3.
                storage.RemoveResourceWithoutPackage(data.type, storage.GetResourceQuantity(data.type, true));
                storage.GenerateResource(data.type, amount);
                return;
            }
            // For packet storage, every existing packet of this type is taken out first.
            foreach (var packet in storage.GetAllResourcePackets().Where(p => p.GetResourceType() == data.type))
                storage.TakeResourcePacket(packet.GetIdentifier(), false);
            // The new amount is added in packets of at most four, so 10 becomes 4, 4 and 2, and 0
            // or a negative amount adds none.
            for (int left = amount; left > 0; left -= 4) storage.GenerateResource(data.type, Math.Min(4, left));
        }

        /// <summary>
        /// Unlike SetStock, the name must match exactly, including case. Reserved packets are
        /// counted. A resource with no building and no starting entry reads 0.
        /// </summary>
        public static int Stock(string name)
        {
            var data = RaceManager.Instance.resources.Values.First(r => r.name == name);
            var building = CityManager.Instance.GetBuilding(data.buildingToTakeFrom);
            return building != null ? building.GetStorage().GetResourceQuantity(data.type, true)
                : ResourceManager.Instance.GetStartingResourcesDictionary().TryGetValue(data.type, out var amount) ? amount : 0;
        }

        public void Frame(float seconds = FrameSeconds) => Time.Step(seconds);

        public void Wait(float seconds)
        {
            // This runs frames until the time is covered. The 1e-4 tolerance keeps float rounding
            // from adding one frame too many, so Wait(1) runs 30 frames, not 31. A zero or
            // negative time runs no frame.
            for (float waited = 0; waited < seconds - 1e-4f; waited += FrameSeconds) Frame();
        }

        static string Label(Button button)
        {
            // The label is taken from a child named "Text", else one named "Job", else the first
            // TextMeshProUGUI below the button, else the button object's own name.
            var text = button.transform.Find("Text") ?? button.transform.Find("Job");
            return (text != null ? text.GetComponent<TextMeshProUGUI>() : button.GetComponentsInChildren<TextMeshProUGUI>().FirstOrDefault())?.text ?? button.name;
        }

        /// <summary>The active button with that label on the open overlay: an exact label first,
        /// else one that starts with it (so "Decline" finds "Decline…").</summary>
        public Button Find(string label)
        {
            var overlay = OverlayManager.Instance.transform.Find("Overlay");
            var buttons = overlay.GetComponentsInChildren<Button>();
            // An exact label wins over a prefix match. Among several matches, the first in
            // hierarchy order is chosen. With no match the result is null.
            return buttons.FirstOrDefault(b => Label(b) == label) ?? buttons.FirstOrDefault(b => Label(b).StartsWith(label, StringComparison.Ordinal));
        }

        /// <summary>A player's click: only an active, interactable button reacts.</summary>
        public void Press(string label)
        {
            // Both failures throw ArgumentException, which Execute turns into an "Error:" line.
            var button = Find(label) ?? throw new ArgumentException($"No button \"{label}\" on screen.");
            if (!button.IsActive() || !button.IsInteractable()) throw new ArgumentException($"\"{label}\" is not interactable.");
            button.onClick.Invoke();
        }

        /// <summary>
        /// The device travels only inside the callback context. Keyboard Cancel and a click behind
        /// the card therefore reach the same CloseOverlay handler.
        /// </summary>
        public void SendCancel(InputDevice device) =>
            Scene.GetComponent<GameInputManager>().CloseOverlay(new InputAction.CallbackContext(new InputControl(device)));

        /// <summary>What the open overlay shows: its texts in order, each row of buttons on one line
        /// with labels, "(off)" for a button that is not interactable and "*" for the selected
        /// one, and the captions of cards.</summary>
        public string Describe()
        {
            var overlay = OverlayManager.Instance.transform.Find("Overlay");
            if (!overlay.gameObject.activeInHierarchy) return "(no overlay)";
            var text = new StringBuilder();
            Describe(overlay, text);
            return text.ToString().TrimEnd();
        }

        /// <summary>
        /// Consecutive active buttons are gathered into one row. Any other active child first
        /// prints the pending row, then prints its caption and recurses, so rows stay in place
        /// between texts. Inactive children are skipped along with everything under them. Buttons
        /// are not recursed into. A row prints like "  *[Accept]  [Decline](off)".
        /// </summary>
        static void Describe(Transform node, StringBuilder text)
        {
            var row = new List<string>();
            foreach (Transform child in node)
            {
                if (!child.gameObject.activeInHierarchy) continue;
                var button = child.GetComponent<Button>();
                if (button == null)
                {
                    if (row.Count > 0) { text.AppendLine("  " + string.Join("  ", row)); row.Clear(); }
                    var caption = child.GetComponent<TextMeshProUGUI>();
                    if (caption != null && caption.text.Length > 0) text.AppendLine(caption.text);
                    Describe(child, text);
                    continue;
                }
                var selected = EventSystem.current.currentSelectedGameObject == child.gameObject ? "*" : "";
                row.Add($"{selected}[{Label(button)}]{(button.IsInteractable() ? "" : "(off)")}");
                // A button without a "Text" child is treated as a card. All of its texts are
                // appended as "{ a | b }".
                if (child.Find("Text") == null)
                    row.Add("{ " + string.Join(" | ", child.GetComponentsInChildren<TextMeshProUGUI>().Select(t => t.text)) + " }");
            }
            // This prints a row of buttons that ends the child list.
            if (row.Count > 0) text.AppendLine("  " + string.Join("  ", row));
        }

        public string Holdings()
        {
            // Only resources with a source building are listed: Bread, Wood, Stone, Grain and
            // Water in this kingdom. Stone is read from the starting resources because no quarry
            // exists.
            var names = RaceManager.Instance.resources.Values.Where(r => r.buildingToTakeFrom != BuildingID.None).Select(r => $"{r.name} {Stock(r.name)}");
            return $"Coins {ResourceManager.Instance.GetCoins()} (earned {StatisticsManager.Instance.coinsEarned}); relics: " +
                string.Join(", ", RelicManager.Instance.owned.Select(r => r.title)) + "; stock: " + string.Join(", ", names);
        }

        /// <summary>Runs one command, then a frame, and returns what it printed, the overlay
        /// and the new log lines.</summary>
        public string Execute(string line)
        {
            // The line splits at the first space into a command and its argument. A blank line
            // gives no command and falls through to the default branch.
            var words = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            var argument = words.Length > 1 ? words[1].Trim() : "";
            string said = null;
            try
            {
                switch (words.FirstOrDefault())
                {
                    case "run": GameManager.Instance.StartRun(argument); break;
                    case "next":
                        DaytimeManager.Instance.NextPhase();
                        said = $"Day {DaytimeManager.Instance.CurrentDay()}, {DaytimeManager.Instance.phase}";
                        break;
                    // The invariant culture makes "0.5" parse regardless of the machine's locale.
                    case "wait": Wait(float.Parse(argument, CultureInfo.InvariantCulture)); break;
                    case "press": Press(argument); break;
                    case "cancel": SendCancel(new Keyboard()); break;
                    case "click-behind": SendCancel(new Mouse()); break;
                    case "calendar": OverlayManager.Instance.OpenCalendar(); break;
                    case "stock":
                        // For "stock Bread 8", a missing number gives IndexOutOfRangeException and
                        // a non-number gives FormatException, both caught below.
                        var parts = argument.Split(' ');
                        SetStock(parts[0], int.Parse(parts[1]));
                        said = Holdings();
                        break;
                    case "own":
                        // The relic may be named by identifier or by title. An unknown one, or one
                        // that cannot be added, throws InvalidOperationException.
                        RelicManager.Instance.AddRelic(AddressablesManager.Instance.GetAllRelics().Values
                            .First(r => r.identifier == argument || r.title == argument).identifier);
                        said = Holdings();
                        break;
                    case "coins": said = Holdings(); break;
                    case "save": GameDataManager.Instance.SaveGame(argument); said = "Saved " + argument; break;
                    case "load": GameManager.Instance.LoadRun(argument); said = $"Loaded {argument}: run {GameDataManager.Instance.GetRunID()}, day {DaytimeManager.Instance.CurrentDay()}"; break;
                    case "tavern": Scene.GetComponent<TavernSaveManager>().Load(argument); said = "Tavern loaded " + argument; break;
                    case "api":
                        said = CalendarApi.TryGetActiveDelivery(out var title, out var quantity, out var resource, out var deadline)
                            ? $"Active delivery: {title}, {quantity} {resource} by day {deadline}" : "No active delivery";
                        break;
                    // An unknown command returns at once, without running a frame.
                    default: return $"Unknown command: {line.Trim()}";
                }
            }
            catch (Exception error) when (error is ArgumentException || error is FormatException || error is InvalidOperationException || error is IndexOutOfRangeException)
            {
                // Only these four exception types become an error line, and any other exception
                // leaves Execute. After an error no frame runs, and pending log lines wait for the
                // next call.
                return "Error: " + error.Message;
            }
            // One frame runs after each command before the overlay and log are read.
            Frame();
            var output = new StringBuilder();
            if (said != null) output.AppendLine(said);
            output.AppendLine(Describe());
            output.Append(NewLog());
            return output.ToString().TrimEnd();
        }

        /// <summary>The log lines written since the last call.</summary>
        public string NewLog()
        {
            // This returns the entries from index logged onwards, each ending in a newline, then
            // moves logged to the end of the list.
            var lines = string.Concat(ManualLogSource.Lines.Skip(logged).Select(entry => entry + Environment.NewLine));
            logged = ManualLogSource.Lines.Count;
            return lines;
        }

        /// <summary>Unloads the plug-in and the game as closing the game would.</summary>
        public void Dispose()
        {
            // Unity carries out Destroy at the end of a frame, which is why a Frame follows the
            // two calls.
            UnityEngine.Object.Destroy(Manager);
            UnityEngine.Object.Destroy(Scene);
            Frame();
            // Clearing the shared static lists lets a later Host start with no plug-ins, no
            // registry entries and no old log lines.
            Chainloader.PluginInfos.Clear();
            MoreRelics.Registry.Entries.Clear();
            ManualLogSource.Lines.Clear();
        }
    }
}
