/*
 * Keeps a persisted roster of viewer names and avatar URLs, downloads and caches each avatar
 * image, and wires a portrait build piece into the game through Harmony hooks. Chat commands call
 * Register and Remove, which edit the roster, write it to a JSON file in the BepInEx config folder
 * and prefetch the image. The picker reads GetRoster and asks RequestTexture for textures.
 * Downloads run on the thread pool and hand their bytes back through MainThreadDispatcher, and the
 * worker touches none of the cache collections. The static hook methods reach the live object
 * through _instance, so the constructor must run before any patched game method can do anything.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using BepInEx;
using HarmonyLib;
using Newtonsoft.Json;
using Splatform;
using UnityEngine;
using ValheimTwitch.Commands;
using ValheimTwitch.Configuration;
using ValheimTwitch.Networking;

namespace ValheimTwitch.Portraits
{
    /// <summary>
    /// Portrait Viewer: a roster of Twitch viewers (persisted to BepInEx/config) that
    /// can be pinned in-world on the "VT Portrait" build piece created by
    /// <see cref="PortraitPrefab"/>. Each piece shows the avatar downloaded from the
    /// assigned viewer's registered URL, and players pick a viewer through
    /// <see cref="PortraitPicker"/>.
    ///
    /// Also owns the Harmony hooks that keep the piece buildable: it is added to
    /// <see cref="ZNetScene.m_prefabs"/> at world-load time, to the hammer's
    /// placement list, and to the recipes a character knows. <c>Player.PlacePiece</c>
    /// is replaced for the portrait piece so a fresh instance is spawned at the
    /// placement position.
    /// </summary>
    public class PortraitManager
    {
        /// <summary>Refuse image downloads larger than this.</summary>
        private const int MaxImageBytes = 4 * 1024 * 1024;

        /// <summary>Item prefab whose piece table receives the portrait piece.</summary>
        private const string HammerPrefabName = "Hammer";

        /// <summary>
        /// Set by the constructor. Every static hook returns early while it is null, and a second
        /// construction replaces it.
        /// </summary>
        private static PortraitManager _instance;

        private readonly ModConfig _config;
        private readonly List<Entry> _roster = new List<Entry>();
        /// <summary>
        /// Holds successful decodes only. Failed URLs are never stored here, so a later request for
        /// the same URL downloads it again.
        /// </summary>
        private readonly Dictionary<string, Texture2D> _texturesByUrl = new Dictionary<string, Texture2D>();
        /// <summary>
        /// Callbacks waiting on a URL whose download has not finished. Dispatch empties the list
        /// for one URL when the result or failure arrives.
        /// </summary>
        private readonly Dictionary<string, List<Action<Texture2D>>> _pendingByUrl = new Dictionary<string, List<Action<Texture2D>>>();
        /// <summary>
        /// URLs that already have a worker queued, so concurrent requests for one URL share a
        /// single download. OnDownloaded and OnDownloadFailed remove the entry.
        /// </summary>
        private readonly List<string> _downloadsInFlight = new List<string>();

        /// <summary>
        /// Reflection handles, filled lazily by the accessor properties near the end of the class.
        /// </summary>
        private FieldInfo _namedPrefabsField;
        private FieldInfo _knownRecipesField;
        private MethodInfo _updateAvailablePiecesMethod;
        private FieldInfo _noPlacementCostField;

        internal static PortraitManager Instance => _instance;

        /// <summary>Loads the roster and applies the Harmony hooks when portraits are enabled.</summary>
        public PortraitManager(ModConfig config)
        {
            _config = config;
            // Assigned before patching so the static hooks find this instance as soon as they are
            // active.
            _instance = this;
            // The roster is loaded even when portraits are disabled. In that case Register and
            // Remove fail before saving, so the file is left as it was.
            LoadFile();

            if (_config.PortraitsEnabled.Value)
            {
                // Patching happens only here, so changing PortraitsEnabled later adds or removes
                // no hooks. That is why most hooks recheck the setting on every call.
                new Harmony("TelvoNia.ValheimTwitch.portraits").PatchAll(typeof(PortraitPatches));
            }
        }

        // -------------------------------------------------------------------
        // Roster (called from the chat commands)
        // -------------------------------------------------------------------

        /// <summary>
        /// Add a viewer to the roster, or update their avatar URL if they are
        /// already listed. The oldest entry is dropped when the roster is full.
        /// </summary>
        public CommandResult Register(string viewerName, string url)
        {
            if (!_config.PortraitsEnabled.Value)
            {
                return CommandResult.Fail("Portraits are disabled in the configuration.");
            }

            // The lookup ignores case, so 'Viewer1' and 'viewer1' resolve to the same entry.
            Entry existing = FindEntry(viewerName);
            if (existing != null && existing.Url == url)
            {
                // Nothing changed. Still make sure the photo is cached so portraits
                // assigned to this viewer can show it.
                RequestTexture(url, null);
                return CommandResult.Ok($"'{viewerName}' is already in the portrait viewer list.");
            }

            if (existing == null)
            {
                // Guards the eviction loop below, which needs a positive limit to stop.
                if (_config.MaxPortraits.Value <= 0)
                {
                    return CommandResult.Fail("[Portraits] MaxPortraits is set to 0; no viewers can be registered.");
                }

                // Evicts from the front, where the oldest additions sit. A while rather than an if
                // also trims a roster left from a larger limit: with MaxPortraits lowered to 2 and
                // five entries, four are removed, leaving one before the new viewer is added.
                while (_roster.Count >= _config.MaxPortraits.Value)
                {
                    _roster.RemoveAt(0);
                }

                _roster.Add(new Entry { Name = viewerName, Url = url });
            }
            else
            {
                // Overwriting the name adopts the casing of the latest registration.
                existing.Name = viewerName;
                existing.Url = url;
            }

            // Saved before the download starts, so the roster change persists even if the image
            // never arrives.
            SaveFile();
            // Prefetch only: a null callback registers no waiter, and the picker's later request
            // then hits the cache.
            RequestTexture(url, null);

            return CommandResult.Ok($"'{viewerName}' added to the portrait viewer list ({_roster.Count}/{_config.MaxPortraits.Value}). " +
                                    "Place a 'VT Portrait' piece and press E on it to select the viewer.");
        }

        /// <summary>
        /// Remove a viewer from the roster. Placed portraits keep their assignment
        /// until a player picks someone else (or removes the piece).
        /// </summary>
        public CommandResult Remove(string viewerName)
        {
            if (!_config.PortraitsEnabled.Value)
            {
                return CommandResult.Fail("Portraits are disabled in the configuration.");
            }

            Entry existing = FindEntry(viewerName);
            if (existing == null)
            {
                // The failure message lists every registered name, so the caller can spot a typo.
                List<string> known = new List<string>();
                foreach (Entry entry in _roster)
                {
                    known.Add(entry.Name);
                }

                return CommandResult.Fail($"No viewer '{viewerName}' in the portrait list. " +
                                          $"Registered viewers: {string.Join(", ", known)}.");
            }

            // Only the roster changes. Any texture cached for this URL stays in _texturesByUrl.
            _roster.Remove(existing);
            SaveFile();

            return CommandResult.Ok($"'{viewerName}' removed from the portrait viewer list. " +
                                    "Portraits already showing them keep doing so until you reassign or remove them.");
        }

        /// <summary>Snapshot of the roster, for the picker UI.</summary>
        internal List<PortraitData> GetRoster()
        {
            // Copies into PortraitData so the picker never holds the live Entry objects.
            List<PortraitData> data = new List<PortraitData>();
            foreach (Entry entry in _roster)
            {
                data.Add(new PortraitData { Name = entry.Name, Url = entry.Url });
            }

            return data;
        }

        // -------------------------------------------------------------------
        // Image cache
        // -------------------------------------------------------------------

        /// <summary>
        /// Fetch (download once and cache) the avatar image at <paramref name="url"/>.
        /// <paramref name="callback"/> runs on the main thread with the texture, or
        /// <c>null</c> when no photo is registered or the download/decode failed —
        /// callers keep their placeholder in that case.
        /// </summary>
        internal void RequestTexture(string url, Action<Texture2D> callback)
        {
            // A null or empty URL answers at once with null and starts no download.
            if (string.IsNullOrEmpty(url))
            {
                callback?.Invoke(null);
                return;
            }

            // A cached texture is delivered synchronously, so the callback can run before
            // RequestTexture returns.
            if (_texturesByUrl.TryGetValue(url, out Texture2D cached))
            {
                callback?.Invoke(cached);
                return;
            }

            // Null callbacks from prefetches are not queued, but they still start a download
            // below.
            if (callback != null)
            {
                if (!_pendingByUrl.TryGetValue(url, out List<Action<Texture2D>> waiters))
                {
                    waiters = new List<Action<Texture2D>>();
                    _pendingByUrl[url] = waiters;
                }

                waiters.Add(callback);
            }

            // Called on every uncached request. StartDownload itself drops duplicates.
            StartDownload(url);
        }

        private void StartDownload(string url)
        {
            // A second request for a URL that is already downloading only adds its waiter, which
            // was done above.
            if (_downloadsInFlight.Contains(url))
            {
                return;
            }

            _downloadsInFlight.Add(url);

            // The blocking network read runs off the main thread. Results and errors both come
            // back through MainThreadDispatcher, so the in-flight list and caches are updated
            // there, not here.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    using (WebClient client = new WebClient())
                    using (Stream stream = client.OpenRead(url))
                    using (MemoryStream buffer = new MemoryStream())
                    {
                        // Reading stops once the body passes the cap, so OnDownloaded refuses an
                        // oversized image without all of it being held in memory.
                        byte[] chunk = new byte[81920];
                        int read;
                        // The cap is checked before each read, so the buffer can end up to one
                        // chunk past MaxImageBytes. For example, a 5 MiB body stops somewhere
                        // between 4 MiB + 1 byte and 4 MiB + 81920 bytes, and OnDownloaded then
                        // rejects it as too large.
                        while (buffer.Length <= MaxImageBytes && (read = stream.Read(chunk, 0, chunk.Length)) > 0)
                        {
                            buffer.Write(chunk, 0, read);
                        }

                        byte[] bytes = buffer.ToArray();
                        // ToArray makes a fresh array, so the queued closure is the only holder of
                        // these bytes.
                        MainThreadDispatcher.Enqueue(() => OnDownloaded(url, bytes));
                    }
                }
                catch (Exception ex)
                {
                    // The failure path also clears the in-flight entry and notifies waiters, but
                    // on the main thread.
                    MainThreadDispatcher.Enqueue(() => OnDownloadFailed(url, ex.Message));
                }
            });
        }

        private void OnDownloaded(string url, byte[] bytes)
        {
            // Cleared first, so a waiter that requests the URL again from Dispatch can start a new
            // download.
            _downloadsInFlight.Remove(url);

            // A body cut off at the cap is caught here, because it is always longer than
            // MaxImageBytes.
            if (bytes == null || bytes.Length == 0 || bytes.Length > MaxImageBytes)
            {
                ValheimTwitchPlugin.Log.LogWarning($"Portrait image from '{url}' rejected " +
                                                   $"(empty or over {MaxImageBytes} bytes).");
                Dispatch(url, null);
                return;
            }

            // The size is a placeholder. LoadImage replaces it with the decoded image's
            // dimensions.
            Texture2D texture = new Texture2D(2, 2);
            if (!texture.LoadImage(bytes))
            {
                ValheimTwitchPlugin.Log.LogWarning($"Portrait image from '{url}' is not a valid PNG/JPEG; keeping the placeholder.");
                // The texture is never cached, so it is destroyed here instead of lingering as a
                // Unity object.
                UnityEngine.Object.Destroy(texture);
                Dispatch(url, null);
                return;
            }

            // The texture is kept for the rest of the session and shared by every request for this
            // URL.
            _texturesByUrl[url] = texture;
            ValheimTwitchPlugin.Log.LogInfo($"[Portraits] Avatar downloaded from '{url}' ({texture.width}x{texture.height}).");
            Dispatch(url, texture);
        }

        private void OnDownloadFailed(string url, string message)
        {
            _downloadsInFlight.Remove(url);
            ValheimTwitchPlugin.Log.LogWarning($"[Portraits] Avatar download from '{url}' failed: {message}");
            Dispatch(url, null);
        }

        /// <summary>
        /// Removes the waiter list before calling it, so a waiter that requests the same URL again
        /// starts a fresh list instead of being called twice. A URL with no waiters, such as a
        /// prefetch, does nothing here.
        /// </summary>
        private void Dispatch(string url, Texture2D texture)
        {
            if (_pendingByUrl.TryGetValue(url, out List<Action<Texture2D>> waiters))
            {
                _pendingByUrl.Remove(url);
                foreach (Action<Texture2D> waiter in waiters)
                {
                    waiter.Invoke(texture);
                }
            }
        }

        // -------------------------------------------------------------------
        // Build-menu wiring
        // -------------------------------------------------------------------

        internal static void OnZNetSceneAwakePrefix(ZNetScene scene)
        {
            // Runs as a prefix on ZNetScene.Awake, so the prefab is in m_prefabs before Awake's
            // own body runs.
            if (_instance == null || !_instance._config.PortraitsEnabled.Value)
            {
                return;
            }

            _instance.RegisterPieceForSceneLoad(scene);
        }

        /// <summary>
        /// Put the portrait piece into <paramref name="scene"/>: the prefab list
        /// and the hammer's placement list, then apply its materials and build cost.
        /// </summary>
        private void RegisterPieceForSceneLoad(ZNetScene scene)
        {
            // Called on every scene load. The Contains checks below keep repeated loads from
            // adding duplicates.
            GameObject prefab = PortraitPrefab.EnsurePrefab(scene);

            if (!scene.m_prefabs.Contains(prefab))
            {
                scene.m_prefabs.Add(prefab);
            }

            PieceTable hammerTable = FindHammerTable(scene);
            if (hammerTable != null && !hammerTable.m_pieces.Contains(prefab))
            {
                hammerTable.m_pieces.Add(prefab);
            }

            // Materials and cost are reapplied on each scene load, so a changed PortraitsCost
            // takes effect on the next world load.
            PortraitPrefab.ApplyMaterials(scene);
            ApplyBuildCost(scene, prefab);

            ValheimTwitchPlugin.Log.LogInfo("[Portraits] 'VT Portrait' prefab registered for this world.");
        }

        /// <summary>
        /// Turn the config's <c>PortraitsCost</c> string ("Wood:12,...") into the
        /// piece's requirements, so it shows in the hammer's tooltip and is
        /// refundable when removed. Anything unresolvable is skipped with a
        /// warning rather than breaking the build.
        /// </summary>
        private void ApplyBuildCost(ZNetScene scene, GameObject prefab)
        {
            // Without a Piece component there is nothing to hold requirements, so the prefab keeps
            // whatever cost it had.
            Piece piece = prefab.GetComponent<Piece>();
            if (piece == null)
            {
                return;
            }

            List<Piece.Requirement> requirements = new List<Piece.Requirement>();

            // A null setting is treated as empty, which yields a free piece.
            string[] entries = (_config.PortraitsCost.Value ?? "")
                .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

            foreach (string raw in entries)
            {
                string entry = raw.Trim();
                if (entry.Length == 0)
                {
                    continue;
                }

                string itemName = entry;
                int amount = 1;

                // A colon is preferred and '=' is the fallback, and the last separator wins. So
                // 'Wood:12' and 'Wood=12' both give Wood x12, and a bare 'Resin' costs one.
                int colon = entry.LastIndexOf(':');
                if (colon < 0)
                {
                    colon = entry.LastIndexOf('=');
                }

                if (colon >= 0)
                {
                    itemName = entry.Substring(0, colon).Trim();
                    // A non-numeric amount becomes -1 so the check below drops the entry.
                    // 'Stone:x' is skipped without any warning.
                    if (!int.TryParse(entry.Substring(colon + 1).Trim(), out amount))
                    {
                        amount = -1;
                    }
                }

                // Also drops zero or negative amounts such as 'Wood:0', and entries like ':5' with
                // no item name.
                if (itemName.Length == 0 || amount <= 0)
                {
                    continue;
                }

                ItemDrop itemDrop = FindItemDrop(scene, itemName);
                if (itemDrop == null)
                {
                    ValheimTwitchPlugin.Log.LogWarning($"[Portraits] Cost item '{itemName}' is not a known item prefab; skipped.");
                    continue;
                }

                requirements.Add(new Piece.Requirement
                {
                    m_resItem = itemDrop,
                    m_amount = amount,
                    m_amountPerLevel = 0,
                    m_recover = true
                });
            }

            // The array is replaced as a whole, so a config where every entry is invalid leaves
            // the piece free rather than keeping an earlier cost.
            piece.m_resources = requirements.ToArray();

            ValheimTwitchPlugin.Log.LogInfo($"[Portraits] VT Portrait build cost: {DescribeCost(requirements)}.");
        }

        private static ItemDrop FindItemDrop(ZNetScene scene, string name)
        {
            // Matches the name exactly, with case. The first prefab with that name and an ItemDrop
            // wins, and name matches without an ItemDrop are passed over.
            foreach (GameObject prefab in scene.m_prefabs)
            {
                if (prefab.name != name)
                {
                    continue;
                }

                ItemDrop itemDrop = prefab.GetComponent<ItemDrop>();
                if (itemDrop != null)
                {
                    return itemDrop;
                }
            }

            return null;
        }

        private static string DescribeCost(List<Piece.Requirement> requirements)
        {
            // An empty list prints as 'free'. Otherwise the output reads like '12x Wood, 3x
            // Stone'.
            if (requirements.Count == 0)
            {
                return "free";
            }

            List<string> parts = new List<string>();
            foreach (Piece.Requirement requirement in requirements)
            {
                parts.Add($"{requirement.m_amount}x {requirement.m_resItem.name}");
            }

            return string.Join(", ", parts);
        }

        /// <summary>
        /// After the player's known recipes are updated, make sure the portrait
        /// piece is registered and known, so it is always buildable.
        /// </summary>
        internal static void OnUpdateKnownRecipesListPostfix(Player player)
        {
            if (_instance == null || !_instance._config.PortraitsEnabled.Value)
            {
                return;
            }

            _instance.EnsurePieceAvailable(player);
        }

        private void EnsurePieceAvailable(Player player)
        {
            // Recipes can update before a scene exists. Nothing is done then, and the next recipe
            // update retries.
            ZNetScene scene = ZNetScene.instance;
            if (scene == null)
            {
                return;
            }

            GameObject prefab = PortraitPrefab.EnsurePrefab(scene);

            if (!scene.m_prefabs.Contains(prefab))
            {
                scene.m_prefabs.Add(prefab);
            }

            // A private lookup keyed by the stable hash of the prefab name. Assigning by key
            // overwrites rather than adds, so repeated calls leave one entry pointing at the
            // current prefab.
            Dictionary<int, GameObject> namedPrefabs = (Dictionary<int, GameObject>)NamedPrefabsField.GetValue(scene);
            if (namedPrefabs != null)
            {
                namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
            }

            PieceTable hammerTable = FindHammerTable(scene);
            if (hammerTable != null && !hammerTable.m_pieces.Contains(prefab))
            {
                hammerTable.m_pieces.Add(prefab);
            }

            // HashSet.Add returns false when 'VT Portrait' is already known. So the piece-list
            // refresh and the log run once per recipe set, not on every update.
            HashSet<string> knownRecipes = (HashSet<string>)KnownRecipesField.GetValue(player);
            if (knownRecipes != null && knownRecipes.Add("VT Portrait"))
            {
                // The null-conditional skips the refresh when the private method was not found.
                UpdateAvailablePiecesMethod?.Invoke(player, null);
                ValheimTwitchPlugin.Log.LogInfo("[Portraits] 'VT Portrait' is now known and available in the hammer's furniture menu " +
                                                $"(hammer table found: {hammerTable != null}).");
            }
        }

        /// <summary>
        /// <c>Player.PlacePiece</c> for the portrait piece: instantiate a copy of
        /// the selected piece at the placement transform, set its creator, play the
        /// place effect and consume the build cost. Returns false to skip vanilla.
        /// </summary>
        internal static bool OnPlacePiecePrefix(Player player, Piece piece, Vector3 pos, Quaternion rot)
        {
            // Returning true hands any non-portrait piece, or a call before construction, to the
            // game's own PlacePiece untouched.
            if (_instance == null || piece == null)
            {
                return true;
            }

            if (piece.GetComponent<Portrait>() == null)
            {
                return true;
            }

            // Returning false while disabled still suppresses the game's placement, so nothing is
            // built.
            if (!_instance._config.PortraitsEnabled.Value)
            {
                ValheimTwitchPlugin.Log.LogWarning("[Portraits] Placement skipped: portraits are disabled in the config.");
                return false;
            }

            // The copy takes on the source object's active state, so it is activated explicitly.
            GameObject instance = UnityEngine.Object.Instantiate(piece.gameObject, pos, rot);
            instance.SetActive(true);

            Piece placed = instance.GetComponent<Piece>();
            // The creator is recorded with the player's ID and the platform user ID of the local
            // user.
            placed.SetCreator(player.GetPlayerID(), PlatformManager.DistributionPlatform.LocalUser.PlatformUserID);

            placed.m_placeEffect?.Create(pos, rot, instance.transform, 1f, -1, player.GetZDOID());

            // The cost is taken only after the piece exists and its effect has played.
            _instance.ConsumeBuildCost(player, placed);

            ZNetView view = instance.GetComponent<ZNetView>();
            ValheimTwitchPlugin.Log.LogInfo($"[Portraits] Placed a blank portrait at {instance.transform.position:F1} " +
                                            $"(active={instance.activeSelf}, networked={view != null && view.IsValid()}). Press E on it to pick a viewer.");

            return false; // we placed a real piece; the vanilla method must not run
        }

        /// <summary>
        /// Consume the piece's build cost from the player's inventory, unless the
        /// piece is free or the player has no placement cost enabled.
        /// </summary>
        private void ConsumeBuildCost(Player player, Piece placedPiece)
        {
            // A free piece skips the inventory call entirely.
            if (placedPiece.m_resources == null || placedPiece.m_resources.Length == 0)
            {
                return;
            }

            // The flag is private, so it is read through reflection.
            if (NoPlacementCost(player))
            {
                return;
            }

            player.ConsumeResources(placedPiece.m_resources, 0, -1, 1);
        }

        /// <summary>
        /// Reads the player's private <c>m_noPlacementCost</c> flag; false when it
        /// is not a bool.
        /// </summary>
        private bool NoPlacementCost(Player player)
        {
            object value = NoPlacementCostField.GetValue(player);
            return value is bool enabled && enabled;
        }

        /// <summary>
        /// ZNetScene.CreateObject Postfix: a portrait instance created inactive is
        /// activated with its ZDO as the initial ZDO, so it is set up from the
        /// networked state.
        /// </summary>
        internal static void OnCreateObjectPostfix(ZDO zdo, GameObject result)
        {
            // Active results are already set up, so only an inactive portrait needs handling here.
            if (_instance == null || result == null || result.activeSelf)
            {
                return;
            }

            if (result.GetComponent<Portrait>() == null)
            {
                return;
            }

            // These static flags make the ZNetView woken by SetActive initialise from this zdo.
            // They are global, so the finally block resets them even if activation throws, keeping
            // later objects unaffected.
            ZNetView.m_useInitZDO = true;
            ZNetView.m_initZDO = zdo;
            try
            {
                result.SetActive(true);
            }
            finally
            {
                ZNetView.m_initZDO = null;
                ZNetView.m_useInitZDO = false;
            }
        }

        /// <summary>
        /// Player.SetupPlacementGhost Postfix: activate any inactive portrait
        /// object other than the prefab itself (the placement ghost), with network
        /// initialisation disabled.
        /// </summary>
        internal static void OnSetupPlacementGhostPostfix(Player player)
        {
            if (_instance == null)
            {
                return;
            }

            // FindObjectsOfTypeAll also returns inactive objects and the prefab asset itself. The
            // prefab is skipped by reference, so it stays inactive.
            GameObject prefab = PortraitPrefab.Prefab;

            foreach (Portrait portrait in Resources.FindObjectsOfTypeAll<Portrait>())
            {
                GameObject candidate = portrait.gameObject;
                if (candidate == null || candidate.activeSelf)
                {
                    continue;
                }

                if (prefab != null && candidate == prefab)
                {
                    continue;
                }

                // Activates the object with network initialisation disabled. The flag is static,
                // so finally resets it even on an exception.
                ZNetView.m_forceDisableInit = true;
                try
                {
                    candidate.SetActive(true);
                }
                finally
                {
                    ZNetView.m_forceDisableInit = false;
                }

                // Logged once per object activated, so more than one line can appear per call.
                ValheimTwitchPlugin.Log.LogInfo("[Portraits] Placement ghost activated.");
            }
        }

        /// <summary>
        /// Block gameplay input while the portrait picker is open.
        /// </summary>
        internal static void OnTakeInputPostfix(ref bool __result)
        {
            // Both Player.TakeInput and PlayerController.TakeInput route here, so both input paths
            // are blocked together. With the picker closed, the game's own result passes through.
            if (PortraitPicker.IsOpen)
            {
                __result = false;
            }
        }

        private static PieceTable FindHammerTable(ZNetScene scene)
        {
            foreach (GameObject prefab in scene.m_prefabs)
            {
                if (prefab.name == HammerPrefabName)
                {
                    // Only the first prefab named 'Hammer' is checked. Any missing link in the
                    // chain yields null, and callers then skip the hammer table.
                    return prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces;
                }
            }

            return null;
        }

        // -------------------------------------------------------------------
        // Persistence
        // -------------------------------------------------------------------

        private string StorePath => Path.Combine(Paths.ConfigPath, "TelvoNia.ValheimTwitch.portraits.json");

        private void LoadFile()
        {
            try
            {
                // A missing file means a first run and leaves the roster empty.
                if (!File.Exists(StorePath))
                {
                    return;
                }

                // Malformed JSON throws before any entry is added, so the roster stays empty and
                // only the warning below is logged.
                List<PortraitData> data = JsonConvert.DeserializeObject<List<PortraitData>>(File.ReadAllText(StorePath));
                if (data == null)
                {
                    return;
                }

                foreach (PortraitData item in data)
                {
                    // Entries without a name or URL are dropped. Duplicates and MaxPortraits are
                    // not enforced here: FindEntry returns the first duplicate, and the next
                    // Register trims an oversized roster.
                    if (!string.IsNullOrEmpty(item?.Name) && !string.IsNullOrEmpty(item.Url))
                    {
                        _roster.Add(new Entry { Name = item.Name, Url = item.Url });
                    }
                }
            }
            catch (Exception ex)
            {
                ValheimTwitchPlugin.Log.LogWarning($"Could not read the portrait list ({StorePath}): {ex.Message}");
            }
        }

        private void SaveFile()
        {
            try
            {
                List<PortraitData> data = new List<PortraitData>();
                foreach (Entry entry in _roster)
                {
                    data.Add(new PortraitData { Name = entry.Name, Url = entry.Url });
                }

                // Rewrites the whole file in roster order, oldest first. After a reload,
                // Register's eviction from the front depends on that order.
                File.WriteAllText(StorePath, JsonConvert.SerializeObject(data, Formatting.Indented));
            }
            catch (Exception ex)
            {
                // A failed write is only logged. The in-memory change stays, so the file lags
                // behind until a later save succeeds.
                ValheimTwitchPlugin.Log.LogWarning($"Could not save the portrait list ({StorePath}): {ex.Message}");
            }
        }

        private Entry FindEntry(string viewerName)
        {
            foreach (Entry entry in _roster)
            {
                // An ordinal case-insensitive comparison, so matching does not depend on the
                // current culture.
                if (string.Equals(entry.Name, viewerName, StringComparison.OrdinalIgnoreCase))
                {
                    return entry;
                }
            }

            return null;
        }

        // -------------------------------------------------------------------
        // Reflection accessors
        // -------------------------------------------------------------------

        private FieldInfo NamedPrefabsField =>
            _namedPrefabsField ?? (_namedPrefabsField = typeof(ZNetScene).GetField("m_namedPrefabs",
                BindingFlags.NonPublic | BindingFlags.Instance));

        /// <summary>
        /// Each accessor looks its member up once by name and keeps the handle in the matching
        /// field for later calls.
        /// </summary>
        private FieldInfo KnownRecipesField =>
            _knownRecipesField ?? (_knownRecipesField = typeof(Player).GetField("m_knownRecipes",
                BindingFlags.NonPublic | BindingFlags.Instance));

        private MethodInfo UpdateAvailablePiecesMethod =>
            _updateAvailablePiecesMethod ?? (_updateAvailablePiecesMethod = typeof(Player).GetMethod("UpdateAvailablePiecesList",
                BindingFlags.NonPublic | BindingFlags.Instance));

        private FieldInfo NoPlacementCostField =>
            _noPlacementCostField ?? (_noPlacementCostField = typeof(Player).GetField("m_noPlacementCost",
                BindingFlags.NonPublic | BindingFlags.Instance));

        /// <summary>
        /// Mutable roster record, kept separate from PortraitData so outside code only ever
        /// receives copies.
        /// </summary>
        private class Entry
        {
            public string Name;
            public string Url;
        }

        /// <summary>Serialized roster entry.</summary>
        public class PortraitData
        {
            /// <summary>Twitch display name of the viewer.</summary>
            public string Name { get; set; }

            /// <summary>URL of the viewer's avatar image.</summary>
            public string Url { get; set; }
        }
    }

    /// <summary>Harmony hooks for the portrait build-menu wiring.</summary>
    [HarmonyPatch]
    internal static class PortraitPatches
    {
        /// <summary>
        /// These hooks are active only after the constructor passes this class to PatchAll. Each
        /// method just forwards to PortraitManager.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static void ZNetSceneAwakePrefix(ZNetScene __instance)
        {
            PortraitManager.OnZNetSceneAwakePrefix(__instance);
        }

        /// <summary>
        /// A prefix whose bool result decides whether the game's own PlacePiece runs afterwards.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), "PlacePiece")]
        private static bool PlacePiecePrefix(Player __instance, Piece piece, Vector3 pos, Quaternion rot)
        {
            return PortraitManager.OnPlacePiecePrefix(__instance, piece, pos, rot);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.CreateObject))]
        private static void CreateObjectPostfix(ZDO zdo, GameObject __result)
        {
            PortraitManager.OnCreateObjectPostfix(zdo, __result);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "SetupPlacementGhost")]
        private static void SetupPlacementGhostPostfix(Player __instance)
        {
            PortraitManager.OnSetupPlacementGhostPostfix(__instance);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "TakeInput")]
        private static void TakeInputPostfix(ref bool __result)
        {
            PortraitManager.OnTakeInputPostfix(ref __result);
        }

        /// <summary>
        /// The controller's TakeInput is patched as well, so the picker blocks both input paths.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(PlayerController), "TakeInput")]
        private static void ControllerTakeInputPostfix(ref bool __result)
        {
            PortraitManager.OnTakeInputPostfix(ref __result);
        }

        /// <summary>
        /// A postfix, so the portrait recipe is added after the game's own list update has
        /// finished.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "UpdateKnownRecipesList")]
        private static void UpdateKnownRecipesListPostfix(Player __instance)
        {
            PortraitManager.OnUpdateKnownRecipesListPostfix(__instance);
        }
    }
}
