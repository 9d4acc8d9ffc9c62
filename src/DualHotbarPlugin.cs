using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Networking;

namespace SyvaRio
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(Compat.ExtraSlotsGuid, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(Compat.QuickStackGuid, BepInDependency.DependencyFlags.SoftDependency)]
    public class DualHotbarPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "mivorio.dualhotbar";
        public const string PluginName = "SyvaRio";
        public const string PluginVersion = "0.7.3";

        // Rows added by the second bar.
        internal const int ExtraRows = 1;

        // Character flag that marks the second bar as unlocked (purchased at Haldor).
        internal const string UnlockKey = "syvario_unlocked";

        // Internal mark that the unlock state was already computed once for a character.
        internal const string MigratedKey = "syvario_migrated";

        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<KeyboardShortcut> SwapKey;
        internal static ConfigEntry<int> PurchasePrice;
        internal static ConfigEntry<string> RequiredGlobalKey;

        // Gap applied by the last inventory resize.
        internal static float AppliedGap;

        internal static DualHotbarPlugin Instance;

        private string _soundFolder;
        private AudioSource _audio;
        private AudioClip _externalClip;
        private AudioClip _embeddedClip;
        private bool _embeddedTried;
        private string _clipPath;
        private System.DateTime _clipStamp;
        private bool _loadingClip;

        private const float MaxVolume = 8f;
        private const float LimiterKnee = 0.6f;
        private AudioClip _boostClip;
        private AudioClip _boostSource;
        private float _boostGain;

        // Fixed values.
        internal static readonly Fixed<float> SeparationGap = new Fixed<float>(20f);       // pixels between the two bars
        internal static readonly Fixed<bool> ShowSecondBarNumbers = new Fixed<bool>(true);  // number labels on the second bar
        internal static readonly Fixed<bool> SidePanelsBelowBars = new Fixed<bool>(true);   // both side panels start under their own bar
        internal static readonly Fixed<float> SidePanelsExtraOffset = new Fixed<float>(0f); // pixels added after the automatic separation
        internal static readonly Fixed<bool> EquipOnSwap = new Fixed<bool>(true);            // moving weapons over with the bar
        internal static readonly Fixed<bool> ProtectFromQuickStack = new Fixed<bool>(true); // stopping the quick stack from emptying the second bar
        internal static readonly Fixed<bool> RequirePurchase = new Fixed<bool>(true);       // needing to buy the bar at Haldor first
        internal static readonly Fixed<bool> SwapSoundEnabled = new Fixed<bool>(true);       // sound when swapping bars
        internal static readonly Fixed<float> SwapSoundVolume = new Fixed<float>(0.5f);     // 0-8
        internal static readonly Fixed<bool> LogKeyPresses = new Fixed<bool>(false);        // debug

        // GetValues allocates a new array on every call, so the list is read once.
        private static readonly KeyCode[] AllKeys = (KeyCode[])System.Enum.GetValues(typeof(KeyCode));

        // Files checked inside the plugin's own folder, in order of preference.
        private static readonly string[] SoundFileNames = { "swap.wav", "swap.ogg", "swap.mp3" };

        // Character flag holding which row is active on that character (0 = the bar that came first, 1 = the second).
        internal const string ActiveRowKey = "syvario_row";

        // Character flag with a bitmask of the rows that have already been left once (bit 0 = first bar, bit 1 = second).
        private const string MemoryRowsKey = "syvario_rowmem";

        // Temporary item flag: the item was held when its bar was left.
        private const string HoldFlagKey = "syvario_hold";

        // Character flag set while the bar is on for that character.
        internal const string ActiveBarKey = "syvario_active";

        internal static bool BarActive(Player player)
        {
            // When a purchase is required, the bar counts only once the character carries
            // UnlockKey; a null player always reads as inactive.
            return Enabled.Value && player != null && (!RequirePurchase.Value || player.HaveUniqueKey(UnlockKey));
        }

        // Rows on the character without this mod, clamped to 0..9.
        internal static int GetVanillaRows(Player player)
        {
            // Characters with no saved "invrows", or with one that doesn't parse, fall back to 4
            // rows.
            int rows = 4; // vanilla default
            if (player.TryGetUniqueKeyValue("invrows", out string text) && int.TryParse(text, out int parsed))
            {
                rows = parsed;
            }
            return Mathf.Clamp(rows, 0, 9);
        }

        internal static void LogWarning(string message) => Instance.Logger.LogWarning(message);
        internal static void LogInfo(string message) => Instance.Logger.LogInfo(message);

        // Gap between the two bars while the bar is in use locally; 0 when it isn't, so the panels close up the layout.
        internal static float CurrentGap()
        {
            return BarActive(Player.m_localPlayer) ? Mathf.Max(0f, SeparationGap.Value) : 0f;
        }

        // Text for the language the game is set to (Spanish for ES).
        internal static string T(string spanish, string english)
        {
            return Localization.instance != null && Localization.instance.GetSelectedLanguage() == "Spanish" ? spanish : english;
        }

        // Migration: characters that already used the second bar before it had to be bought
        // keep it without being asked again.
        internal static void GrantIfAlreadyUsed(Player player, int rows)
        {
            // The check runs at most once per character: MigratedKey is written before any
            // outcome, so a later purchase or a wiped flag never triggers it again.
            if (!RequirePurchase.Value || player.m_customData.ContainsKey(MigratedKey))
            {
                return;
            }

            // From now on the answer depends on the purchase alone, so it's saved on the character.
            player.m_customData[MigratedKey] = "1";

            if (player.HaveUniqueKey(UnlockKey))
            {
                return;
            }

            // A character that already carries the bar's flags used it before.
            bool used = player.m_customData.ContainsKey(ActiveBarKey) || player.m_customData.ContainsKey(ActiveRowKey);

            // With ExtraSlots owning the rows, the grid below the vanilla rows belongs to that
            // mod, so items there say nothing about this bar.
            if (!used && !Compat.ExtraSlotsOwnsRows)
            {
                // Items beyond the vanilla rows mean the extra row was in use.
                Inventory inventory = player.GetInventory();
                foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                {
                    // Only cells inside the grid width count, so an item with an odd saved
                    // position can't grant the bar by itself.
                    if (item.m_gridPos.y >= rows && item.m_gridPos.x >= 0 && item.m_gridPos.x < inventory.GetWidth())
                    {
                        used = true;
                        break;
                    }
                }
            }

            if (used)
            {
                player.AddUniqueKey(UnlockKey);
                Instance.Logger.LogInfo("Second hotbar granted: this character already used it before it had to be bought");
            }
        }

        private void Awake()
        {
            Instance = this;

            Enabled = Config.Bind("1 - General", "Enabled", true,
                "Turns the second hotbar row on or off. Needs a restart of the game. Empty the LAST inventory row before turning it off: that row disappears and its items would be dropped on the ground.");
            SwapKey = Config.Bind("1 - General", "SwapKey", new KeyboardShortcut(KeyCode.Less),
                "Key that swaps the two hotbar rows. Default is the '<' key.");
            PurchasePrice = Config.Bind("1 - General", "PurchasePrice", 2000,
                new ConfigDescription("Price in coins of the second hotbar at Haldor.", new AcceptableValueRange<int>(0, 100000)));
            RequiredGlobalKey = Config.Bind("1 - General", "RequiredGlobalKey", "defeated_gdking",
                "World progress needed before Haldor sells it. Default defeated_gdking = The Elder (2nd boss). Other examples: defeated_eikthyr, defeated_bonemass, defeated_dragon (the first sack uses this one), defeated_queen (the second sack). Empty = always available.");

            IndicatorConfig.Bind(Config);
            // Any config change marks the indicator for a redraw on its next frame update.
            Config.SettingChanged += (sender, args) => HotbarIndicator.MarkDirty();

            _soundFolder = Path.GetDirectoryName(Info.Location);
            RefreshSound();

            Compat.Detect();
            Harmony harmony = new Harmony(PluginGuid);
            // PatchAll runs before the compat patches, so this mod's own patches are in place when
            // ExtraSlots and QuickStack are hooked.
            harmony.PatchAll();
            Compat.PatchExtraSlots(harmony);
            Compat.PatchQuickStack(harmony);

            Logger.LogInfo($"{PluginName} {PluginVersion} loaded");
        }

        // --- Swap sound ---
        // A swap.wav/.ogg/.mp3 in the plugin's folder replaces the built-in sound; it is reloaded
        // whenever the file changes or goes away.
        private string FindSoundFile()
        {
            foreach (string name in SoundFileNames)
            {
                string path = Path.Combine(_soundFolder, name);
                if (File.Exists(path))
                {
                    return path;
                }
            }
            return null;
        }

        private void RefreshSound()
        {
            // Only one load runs at a time; a call made during a load is dropped, and the next
            // swap checks the file again.
            if (_loadingClip)
            {
                return;
            }

            string path = FindSoundFile();
            if (path == null)
            {
                if (_clipPath != null)
                {
                    Logger.LogInfo("Swap sound file removed, using the built-in sound");
                }
                SetExternalClip(null);
                _clipPath = null;
                GetEmbeddedClip();
                return;
            }

            System.DateTime stamp = File.GetLastWriteTimeUtc(path);
            // Same path and same write time means the loaded clip is current. A file swapped in
            // with an identical timestamp is not picked up.
            if (path == _clipPath && stamp == _clipStamp)
            {
                return;
            }
            StartCoroutine(LoadSound(path, stamp));
        }

        private IEnumerator LoadSound(string path, System.DateTime stamp)
        {
            _loadingClip = true;

            string extension = Path.GetExtension(path).ToLowerInvariant();
            AudioType type = extension == ".ogg" ? AudioType.OGGVORBIS : extension == ".mp3" ? AudioType.MPEG : AudioType.WAV;

            using (UnityWebRequest request = UnityWebRequestMultimedia.GetAudioClip(new System.Uri(path).AbsoluteUri, type))
            {
                yield return request.SendWebRequest();

                // Path and stamp are recorded even when the load fails, so a broken file isn't
                // retried on every swap until it changes.
                _clipPath = path;
                _clipStamp = stamp;

                if (request.result != UnityWebRequest.Result.Success)
                {
                    SetExternalClip(null);
                    Logger.LogWarning("Could not load swap sound " + Path.GetFileName(path) + ": " + request.error + "; using the built-in sound");
                }
                else
                {
                    AudioClip clip = DownloadHandlerAudioClip.GetContent(request);
                    if (clip == null || clip.length <= 0f)
                    {
                        SetExternalClip(null);
                        Logger.LogWarning("Swap sound " + Path.GetFileName(path) + " is empty or unreadable; using the built-in sound");
                    }
                    else
                    {
                        clip.name = "MivorioSwap";
                        SetExternalClip(clip);
                        Logger.LogInfo(string.Format("Swap sound loaded: {0} ({1:0.00} s)", Path.GetFileName(path), clip.length));
                    }
                }
            }

            _loadingClip = false;
        }

        private static AudioClip GetSwapClip()
        {
            DualHotbarPlugin plugin = Instance;
            if (plugin == null)
            {
                return null;
            }
            return plugin._externalClip != null ? plugin._externalClip : plugin.GetEmbeddedClip();
        }

        private AudioClip GetEmbeddedClip()
        {
            // _embeddedTried keeps a missing built-in clip from being looked up again on every
            // swap.
            if (_embeddedClip == null && !_embeddedTried)
            {
                _embeddedTried = true;
                _embeddedClip = EmbeddedAssets.LoadSwapClip();
                if (_embeddedClip != null)
                {
                    Logger.LogInfo(string.Format("Swap sound loaded: built-in ({0:0.00} s)", _embeddedClip.length));
                }
            }
            return _embeddedClip;
        }

        private void SetExternalClip(AudioClip clip)
        {
            if (_externalClip != null)
            {
                // Runtime-created clips aren't freed on their own, so the replaced one is
                // destroyed here.
                Destroy(_externalClip);
            }
            _externalClip = clip;
        }

        // --- Volume boost ---
        // Volumes above 1 are baked into a copy of the samples, softly limited above LimiterKnee so the
        // peaks don't clip. The copy is cached for the same clip and gain.
        private AudioClip GetBoostedClip(AudioClip source, float gain)
        {
            // Mathf.Approximately keeps tiny float differences in the volume setting from
            // rebuilding the boosted copy.
            if (_boostClip != null && _boostSource == source && Mathf.Approximately(_boostGain, gain))
            {
                return _boostClip;
            }

            float[] samples = new float[source.samples * source.channels];
            // GetData fails for clips whose samples can't be read (for example streamed or
            // compressed ones); the unboosted clip plays instead.
            if (!source.GetData(samples, 0))
            {
                return source;
            }

            // Samples at or below the knee pass through unchanged. Above it, tanh curves the rest
            // toward 1 without reaching it. Example: gain 4 on a 0.5 sample gives 2.0, which
            // becomes 0.6 + 0.4·tanh(1.4/0.4) ≈ 0.6 + 0.4·0.998 ≈ 0.999.
            float headroom = 1f - LimiterKnee;
            for (int i = 0; i < samples.Length; i++)
            {
                float value = samples[i] * gain;
                float magnitude = Mathf.Abs(value);
                if (magnitude > LimiterKnee)
                {
                    value = Mathf.Sign(value) * (LimiterKnee + headroom * (float)System.Math.Tanh((magnitude - LimiterKnee) / headroom));
                }
                samples[i] = value;
            }

            AudioClip boosted = AudioClip.Create("MivorioSwapBoost", source.samples, source.channels, source.frequency, false);
            boosted.SetData(samples, 0);

            if (_boostClip != null)
            {
                // Only one boosted copy is kept. The previous one is destroyed so each new clip or
                // gain doesn't leak a copy.
                Destroy(_boostClip);
            }
            _boostClip = boosted;
            _boostSource = source;
            _boostGain = gain;
            return boosted;
        }

        // The sound plays through the game's SFX mixer group.
        private static AudioMixerGroup GetSfxMixerGroup()
        {
            AudioMixer mixer = AudioMan.instance != null ? AudioMan.instance.m_masterMixer : null;
            if (mixer == null)
            {
                return null;
            }
            AudioMixerGroup[] groups = mixer.FindMatchingGroups("SFX");
            if (groups == null || groups.Length == 0)
            {
                return null;
            }
            return groups[0];
        }

        internal static void PlaySwapSound()
        {
            DualHotbarPlugin plugin = Instance;
            if (plugin == null || !SwapSoundEnabled.Value)
            {
                return;
            }

            // Checked on every swap so a sound file added, changed or removed while the game runs
            // is used from the next swap on.
            plugin.RefreshSound();

            float volume = Mathf.Clamp(SwapSoundVolume.Value, 0f, MaxVolume);
            AudioClip clip = GetSwapClip();
            if (clip == null || volume <= 0f)
            {
                return;
            }

            // Up to 1 the PlayOneShot scale does the work. Above 1 the gain is baked into the
            // samples, because PlayOneShot's scale alone can't push the level past full scale.
            float scale = Mathf.Min(volume, 1f);
            if (volume > 1f)
            {
                clip = plugin.GetBoostedClip(clip, volume);
                scale = 1f;
            }

            if (plugin._audio == null)
            {
                plugin._audio = plugin.gameObject.AddComponent<AudioSource>();
                plugin._audio.playOnAwake = false;
                plugin._audio.spatialBlend = 0f;
            }
            // This is set lazily because AudioMan may not exist yet when the source is created; it
            // is retried until a group is found.
            if (plugin._audio.outputAudioMixerGroup == null)
            {
                plugin._audio.outputAudioMixerGroup = GetSfxMixerGroup();
            }
            plugin._audio.PlayOneShot(clip, scale);
        }

        private void Update()
        {
            if (!Enabled.Value)
            {
                return;
            }

            HotbarIndicator.UpdateFrame();

            if (LogKeyPresses.Value && Input.anyKeyDown)
            {
                foreach (KeyCode key in AllKeys)
                {
                    if (Input.GetKeyDown(key))
                    {
                        Logger.LogInfo($"Key pressed: {key} ({(int)key})");
                    }
                }
            }

            KeyboardShortcut swapKey = SwapKey.Value;
            bool swapNow = swapKey.IsDown();

            // Some keyboard layouts don't report the '<' key by that name, but as plain text.
            if (!swapNow && swapKey.MainKey == KeyCode.Less && Input.inputString.IndexOf('<') >= 0)
            {
                swapNow = true;
            }

            if (swapNow)
            {
                TrySwapBars();
            }
        }

        private static bool CanSwapNow(Player player)
        {
            if (player == null || player.IsDead())
            {
                return false;
            }
            if (Chat.instance != null && Chat.instance.HasFocus())
            {
                return false;
            }
            if (Console.IsVisible() || TextInput.IsVisible() || Menu.IsVisible())
            {
                return false;
            }
            return true;
        }

        internal static void TrySwapBars()
        {
            Player player = Player.m_localPlayer;
            if (!CanSwapNow(player))
            {
                return;
            }

            if (!BarActive(player))
            {
                player.Message(MessageHud.MessageType.Center, T("Aún no tienes la segunda barra. Cómprasela a Haldor.", "You don't have the second hotbar yet. Buy it from Haldor."));
                return;
            }

            Inventory inventory = player.GetInventory();
            // The swap toggles between rows 0 and 1, so both rows have to exist.
            if (inventory.GetHeight() < 2)
            {
                return;
            }

            int oldRow = ActiveRow(player);
            int newRow = 1 - oldRow;
            // The memory is read before this swap's own bit is added, so arrivingHasMemory tells
            // whether the arriving row was ever left before.
            int memory = ReadPlayerInt(player, MemoryRowsKey);

            List<ItemDrop.ItemData> held = null;
            if (EquipOnSwap.Value)
            {
                // Note which hand items the leaving bar has equipped.
                held = RememberHeldItems(inventory, oldRow);
            }

            // The transition starts before the row is written, so it can still see the old state.
            HotbarTransition.Begin(oldRow, newRow);
            WritePlayerInt(player, ActiveRowKey, newRow);

            if (EquipOnSwap.Value)
            {
                WritePlayerInt(player, MemoryRowsKey, memory | (1 << oldRow));
                bool arrivingHasMemory = (memory & (1 << newRow)) != 0;
                SwapHeldItems(player, inventory, held, newRow, arrivingHasMemory);
            }

            PlaySwapSound();
        }

        internal static int ActiveRow(Player player)
        {
            if (!BarActive(player))
            {
                return 0;
            }
            // A corrupt or out-of-range stored value still yields a valid row, 0 or 1.
            return Mathf.Clamp(ReadPlayerInt(player, ActiveRowKey), 0, 1);
        }

        internal static int ReadPlayerInt(Player player, string key)
        {
            // A missing or non-numeric value reads as 0.
            return player.m_customData.TryGetValue(key, out string text) && int.TryParse(text, out int value) ? value : 0;
        }

        private static void WritePlayerInt(Player player, string key, int value)
        {
            player.m_customData[key] = value.ToString();
        }

        // Items in the leaving bar that are in the hands right now are marked with a temporary flag,
        // so they can be equipped again when the bar comes back.
        private static List<ItemDrop.ItemData> RememberHeldItems(Inventory inventory, int row)
        {
            List<ItemDrop.ItemData> held = new List<ItemDrop.ItemData>();
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                // Clearing the flag on unequipped items means the row's memory reflects only what
                // was held at this moment.
                if (item.m_gridPos.y != row || !IsHandItem(item))
                {
                    continue;
                }
                if (item.m_equipped)
                {
                    item.m_customData[HoldFlagKey] = "1";
                    held.Add(item);
                }
                else
                {
                    item.m_customData.Remove(HoldFlagKey);
                }
            }
            return held;
        }

        // Only things that work in the hands follow the bar: tools, weapons, shields and torches.
        // Everything else equipped (armor, capes, utility items) stays in place.
        private static bool IsHandItem(ItemDrop.ItemData item)
        {
            switch (item.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.Shield:
                case ItemDrop.ItemData.ItemType.Torch:
                case ItemDrop.ItemData.ItemType.Tool:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                    return true;
                default:
                    return false;
            }
        }

        // ToggleEquipped is the base game's own private method.
        private static readonly MethodInfo ToggleEquippedMethod = AccessTools.Method(typeof(Player), "ToggleEquipped");

        // Unequips the leaving bar's hand items and equips the arriving bar's: the ones it held when it was
        // left, or, if it has no memory yet, the ones in the same columns as the leaving bar's.
        private static void SwapHeldItems(Player player, Inventory inventory, List<ItemDrop.ItemData> held, int arrivingRow, bool arrivingHasMemory)
        {
            // Changing equipment mid-attack is skipped. The memory bit and the hold flags are
            // still written, so the arriving row still uses its memory later.
            if (player.InAttack())
            {
                return;
            }

            List<int> heldSlots = new List<int>();

            // Step 1: unequip the leaving bar's items.
            foreach (ItemDrop.ItemData item in held)
            {
                player.UnequipItem(item, triggerEquipEffects: true);
                // A two-handed item and a paired item can share one column, so columns are added
                // once each.
                if (!heldSlots.Contains(item.m_gridPos.x))
                {
                    heldSlots.Add(item.m_gridPos.x);
                }
            }
            heldSlots.Sort();

            // Step 2: equip what the bar's memory points to.
            List<ItemDrop.ItemData> toEquip = new List<ItemDrop.ItemData>();
            for (int x = 0; x < inventory.GetWidth(); x++)
            {
                ItemDrop.ItemData item = inventory.GetItemAt(x, arrivingRow);
                if (item == null || !IsHandItem(item))
                {
                    continue;
                }
                bool follow = item.m_customData.ContainsKey(HoldFlagKey);
                // On a row's first visit, the items in the same columns as the ones just held get
                // equipped. Example: holding the items in columns 0 and 2 equips the arriving
                // row's hand items in columns 0 and 2.
                bool wanted = arrivingHasMemory ? follow : heldSlots.Contains(x);
                if (wanted)
                {
                    toEquip.Add(item);
                }
                // The flag is removed from every hand item of the arriving row, so a stale mark
                // can't be reused on a later visit.
                item.m_customData.Remove(HoldFlagKey);
            }

            foreach (ItemDrop.ItemData item in toEquip)
            {
                // ToggleEquipped on an item that is already equipped would unequip it, so those
                // are skipped.
                if (!player.IsItemEquiped(item))
                {
                    // ToggleEquipped is used instead of EquipItem so the game's own toggle path
                    // runs, the same one it uses when a hotbar key is pressed.
                    ToggleEquippedMethod.Invoke(player, new object[] { item });
                }
            }
        }
    }
}
