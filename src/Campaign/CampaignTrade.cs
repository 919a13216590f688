/*
 * Runs a timed trade cycle between the current campaign home and the other home, and keeps all of
 * its state as strings in the manifest's Shared dictionary so that it survives between sessions.
 * MaybeFireTimer counts down once per tick. When the countdown expires and the trade shipyard
 * holds cargo, it spawns a departure: the onArrived callback drains the shipyard into a
 * loaded-on-ship record, and the onLeftDock callback moves that record into the other home's
 * pending list. OnHomeLoaded first commits any loaded-on-ship record that was left behind, then
 * deposits this home's pending cargo into its shipyard, through an arrival callback when a
 * Shipyard is found. Every cargo list is stored as comma-joined "productId:quantity" pairs, and
 * shipyard buffers are read and emptied through reflection on the m_cargo field.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using Mafi;
using Mafi.Core;
using Mafi.Core.Buildings;
using Mafi.Core.Buildings.Shipyard;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Dynamic;
using Mafi.Core.Entities.Static;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;
namespace WorldGenPP.Campaign
{
    public static class CampaignTrade
    {
        /// <summary>
        /// Length of one trade cycle. Every reset, and every fallback in GetRemainingSeconds, uses
        /// its 120 seconds.
        /// </summary>
        public static readonly TimeSpan CYCLE = TimeSpan.FromMinutes(2);
        /// <summary>
        /// Shared key holding the countdown as a decimal string of whole seconds.
        /// </summary>
        public const string KEY_REMAINING_SECONDS = "trade_remaining_seconds";
        /// <summary>
        /// Per-home prefix. The home name is passed through CampaignPaths.Sanitize before it is
        /// appended, so two names that sanitize to the same text share one pending entry.
        /// </summary>
        public const string KEY_PENDING_PREFIX    = "trade_pending_";
        /// <summary>
        /// Holds the last batch in the same "id:qty" list format, and the key below holds
        /// DateTime.UtcNow.Ticks from when that list was rebuilt.
        /// </summary>
        public const string KEY_LAST_SHIPPED      = "trade_last_shipped";
        public const string KEY_LAST_SHIPPED_UTC  = "trade_last_shipped_utc";
        // Persistent log of cargo loaded onto the ship and not yet delivered.
        // Lifecycle: written by onArrived after draining the shipyard; cleared at
        // onLeftDock when delivery is committed (appended to pending).
        // Survives game exit/keep-playing/crash.
        public const string KEY_LOADED_ON_SHIP    = "trade_loaded_on_ship";
        // The home whose onArrived last wrote loaded-on-ship.
        public const string KEY_LOADED_ON_SHIP_BY = "trade_loaded_on_ship_by";
        // Active trip cargo list. Survives session re-entry during transit.
        public const string KEY_CURRENT_TRIP_CARGO = "trade_current_trip_cargo";
        /// <summary>
        /// Seconds subtracted on each MaybeFireTimer call, so it has to match how often the caller
        /// invokes that method.
        /// </summary>
        private const int TICK_SECONDS = 5;

        /// <summary>
        /// A null manifest, a missing key, unparsable text or a negative value all fall back to the
        /// full cycle. A damaged entry therefore restarts the countdown instead of firing at once.
        /// </summary>
        public static long GetRemainingSeconds(CampaignManifest m)
        {
            if (m == null) return (long)CYCLE.TotalSeconds;
            string raw;
            if (!m.Shared.TryGetValue(KEY_REMAINING_SECONDS, out raw)) return (long)CYCLE.TotalSeconds;
            long v;
            if (!long.TryParse(raw, out v) || v < 0) return (long)CYCLE.TotalSeconds;
            return v;
        }

        /// <summary>
        /// Negative input is clamped to zero. This does not save, so every caller calls Save
        /// itself.
        /// </summary>
        public static void SetRemainingSeconds(CampaignManifest m, long seconds)
        {
            if (m == null) return;
            if (seconds < 0) seconds = 0;
            m.Shared[KEY_REMAINING_SECONDS] = seconds.ToString();
        }

        public static long RemainingSeconds(CampaignManifest m) => GetRemainingSeconds(m);

        /// <summary>
        /// Writes and saves only when the key is absent or the stored value is larger than the
        /// cycle; for example, 300 stored is clamped to 120. A value that fails to parse is left
        /// untouched, and GetRemainingSeconds reads it as 120.
        /// </summary>
        public static void EnsureTimerInitialized(CampaignManifest m)
        {
            if (m == null) return;
            long cycleSeconds = (long)CYCLE.TotalSeconds;
            if (!m.Shared.ContainsKey(KEY_REMAINING_SECONDS))
            {
                SetRemainingSeconds(m, cycleSeconds);
                m.LastWriterReason = "trade_timer_init";
                m.Save();
                return;
            }
            long cur = GetRemainingSeconds(m);
            if (cur > cycleSeconds)
            {
                SetRemainingSeconds(m, cycleSeconds);
                m.LastWriterReason = "trade_timer_clamped";
                m.Save();
            }
        }

        // ----- last-shipped (lossy batch history for the 3D line) -----

        public static List<KeyValuePair<string, int>> GetLastShipped(CampaignManifest m, out long shippedUtcTicks)
        {
            // Left at 0 when the timestamp key is missing, because long.TryParse also writes 0
            // when it fails.
            shippedUtcTicks = 0;
            var result = new List<KeyValuePair<string, int>>();
            if (m == null) return result;
            string tsRaw;
            if (m.Shared.TryGetValue(KEY_LAST_SHIPPED_UTC, out tsRaw)) long.TryParse(tsRaw, out shippedUtcTicks);
            string raw;
            if (!m.Shared.TryGetValue(KEY_LAST_SHIPPED, out raw) || string.IsNullOrEmpty(raw)) return result;
            // Each entry is split at its first colon, so "Iron:40" gives ("Iron", 40). Entries
            // such as ":5", "Iron", "Iron:0" and "Iron:x" are dropped. Repeated ids stay as
            // separate entries rather than being summed.
            foreach (var entry in raw.Split(','))
            {
                if (string.IsNullOrEmpty(entry)) continue;
                int colon = entry.IndexOf(':');
                if (colon <= 0) continue;
                string prodId = entry.Substring(0, colon);
                int qty; if (int.TryParse(entry.Substring(colon + 1), out qty) && qty > 0)
                    result.Add(new KeyValuePair<string, int>(prodId, qty));
            }
            return result;
        }

        // ----- loaded-on-ship persistence (packed into SharedState) -----

        public static List<KeyValuePair<string, int>> GetLoadedOnShip(CampaignManifest m)
        {
            var result = new List<KeyValuePair<string, int>>();
            if (m == null) return result;
            string raw;
            if (!m.Shared.TryGetValue(KEY_LOADED_ON_SHIP, out raw) || string.IsNullOrEmpty(raw)) return result;
            foreach (var entry in raw.Split(','))
            {
                if (string.IsNullOrEmpty(entry)) continue;
                int colon = entry.IndexOf(':');
                if (colon <= 0) continue;
                string prodId = entry.Substring(0, colon);
                int qty; if (int.TryParse(entry.Substring(colon + 1), out qty) && qty > 0)
                    result.Add(new KeyValuePair<string, int>(prodId, qty));
            }
            return result;
        }

        /// <summary>
        /// Replaces the whole record, so callers merge with the existing list first. Zero or
        /// negative quantities are skipped: [("Iron",40),("Coal",0),("Sand",5)] becomes
        /// "Iron:40,Sand:5". Nothing is saved here.
        /// </summary>
        public static void SetLoadedOnShip(CampaignManifest m, IEnumerable<KeyValuePair<string, int>> entries)
        {
            if (m == null) return;
            var sb = new StringBuilder();
            int n = 0;
            foreach (var kv in entries)
            {
                if (kv.Value <= 0) continue;
                if (n > 0) sb.Append(',');
                sb.Append(kv.Key).Append(':').Append(kv.Value);
                n++;
            }
            m.Shared[KEY_LOADED_ON_SHIP] = sb.ToString();
        }

        /// <summary>
        /// Writes an empty string instead of removing the key. Every reader treats an empty value
        /// and an absent key the same way.
        /// </summary>
        public static void ClearLoadedOnShip(CampaignManifest m)
        {
            if (m == null) return;
            m.Shared[KEY_LOADED_ON_SHIP] = "";
        }

        // ----- current-trip cargo -----

        public static List<KeyValuePair<string, int>> GetCurrentTripCargo(CampaignManifest m)
        {
            var result = new List<KeyValuePair<string, int>>();
            if (m == null) return result;
            string raw;
            if (!m.Shared.TryGetValue(KEY_CURRENT_TRIP_CARGO, out raw) || string.IsNullOrEmpty(raw)) return result;
            foreach (var entry in raw.Split(','))
            {
                if (string.IsNullOrEmpty(entry)) continue;
                int colon = entry.IndexOf(':');
                if (colon <= 0) continue;
                string prodId = entry.Substring(0, colon);
                int qty; if (int.TryParse(entry.Substring(colon + 1), out qty) && qty > 0)
                    result.Add(new KeyValuePair<string, int>(prodId, qty));
            }
            return result;
        }

        /// <summary>
        /// Overwrites the snapshot wholesale with the positive-quantity pairs. The caller saves.
        /// </summary>
        public static void SetCurrentTripCargo(CampaignManifest m, IEnumerable<KeyValuePair<string, int>> entries)
        {
            if (m == null) return;
            var sb = new StringBuilder();
            int n = 0;
            foreach (var kv in entries)
            {
                if (kv.Value <= 0) continue;
                if (n > 0) sb.Append(',');
                sb.Append(kv.Key).Append(':').Append(kv.Value);
                n++;
            }
            m.Shared[KEY_CURRENT_TRIP_CARGO] = sb.ToString();
        }

        public static void ClearCurrentTripCargo(CampaignManifest m)
        {
            if (m == null) return;
            m.Shared[KEY_CURRENT_TRIP_CARGO] = "";
        }

        // ----- pending persistence (packed into SharedState) -----

        public static List<KeyValuePair<string, int>> GetPending(CampaignManifest m, string homeName)
        {
            var result = new List<KeyValuePair<string, int>>();
            if (m == null || string.IsNullOrEmpty(homeName)) return result;
            string key = KEY_PENDING_PREFIX + CampaignPaths.Sanitize(homeName);
            string raw;
            if (!m.Shared.TryGetValue(key, out raw) || string.IsNullOrEmpty(raw)) return result;
            foreach (var entry in raw.Split(','))
            {
                if (string.IsNullOrEmpty(entry)) continue;
                int colon = entry.IndexOf(':');
                if (colon <= 0) continue;
                string prodId = entry.Substring(0, colon);
                int qty; if (int.TryParse(entry.Substring(colon + 1), out qty) && qty > 0)
                    result.Add(new KeyValuePair<string, int>(prodId, qty));
            }
            return result;
        }

        /// <summary>
        /// Replaces the home's pending list. Callers that add cargo read it, merge, and write the
        /// sum back; otherwise earlier deliveries would be lost.
        /// </summary>
        public static void SetPending(CampaignManifest m, string homeName, IEnumerable<KeyValuePair<string, int>> entries)
        {
            if (m == null || string.IsNullOrEmpty(homeName)) return;
            string key = KEY_PENDING_PREFIX + CampaignPaths.Sanitize(homeName);
            var sb = new StringBuilder();
            int n = 0;
            foreach (var kv in entries)
            {
                if (kv.Value <= 0) continue;
                if (n > 0) sb.Append(',');
                sb.Append(kv.Key).Append(':').Append(kv.Value);
                n++;
            }
            m.Shared[key] = sb.ToString();
        }

        /// <summary>
        /// Empties the home's pending entry. It is called only after DepositPending reports that
        /// the shipyard and StoreProduct were found.
        /// </summary>
        public static void ClearPending(CampaignManifest m, string homeName)
        {
            if (m == null || string.IsNullOrEmpty(homeName)) return;
            string key = KEY_PENDING_PREFIX + CampaignPaths.Sanitize(homeName);
            m.Shared[key] = "";
        }

        // ----- shipyard discovery -----

        public static object FindTradeShipyard(IEntitiesManager entities)
        {
            if (entities == null) return null;
            try
            {
                foreach (var ent in entities.GetAllEntitiesOfType<IStaticEntity>())
                {
                    if (ent == null) continue;
                    var proto = ent.Prototype;
                    if ((object)proto == null) continue;
                    if (proto.Id.Value != HomeShipyardTradeData.HomeShipyardTradeId.Value) continue;
                    return ent;
                }
            }
            catch (Exception ex) { UnityEngine.Debug.Log("[WG++] FindTradeShipyard EXCEPTION: " + ex.Message); }
            return null;
        }

        /// <summary>
        /// Lists the quantities in the shipyard without removing them. MaybeFireTimer uses this to
        /// skip a trip when there is nothing to ship.
        /// </summary>
        public static List<KeyValuePair<string, int>> ReadShipyardContents(object shipyard)
        {
            // Read the shipyard's cargo buffer dict via the m_cargo field.
            // Buffers expose Product/Quantity properties; access via reflection so
            // we don't need to reference the exact buffer interface type.
            var result = new List<KeyValuePair<string, int>>();
            if (shipyard == null) return result;
            try
            {
                var enumerable = TryGetCargoBufferEnumerable(shipyard);
                if (enumerable == null) return result;
                foreach (var buffer in enumerable)
                {
                    if (buffer == null) continue;
                    string prodId; int qtyInt;
                    if (!TryReadBufferProductAndQty(buffer, out prodId, out qtyInt)) continue;
                    // Buffers holding zero are omitted, so a shipyard whose buffers are all empty
                    // returns an empty list.
                    if (qtyInt > 0) result.Add(new KeyValuePair<string, int>(prodId, qtyInt));
                }
            }
            catch (Exception ex) { UnityEngine.Debug.Log("[WG++] ReadShipyardContents EXCEPTION: " + ex.Message); }
            return result;
        }

        /// <summary>
        /// Resolved from the type of the first shipyard passed in, then reused for every later
        /// call. While the lookup keeps failing it stays null and is retried on the next call.
        /// </summary>
        private static FieldInfo s_cargoField;
        private static IEnumerable TryGetCargoBufferEnumerable(object shipyard)
        {
            if (s_cargoField == null)
            {
                s_cargoField = shipyard.GetType().GetField(
                    "m_cargo",
                    BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
            }
            if (s_cargoField == null) return null;
            object dictObj = s_cargoField.GetValue(shipyard);
            if (dictObj == null) return null;
            // The dictionary is handled only through its Values property, so any dictionary type
            // whose Values can be enumerated works.
            var valuesProp = dictObj.GetType().GetProperty("Values");
            return valuesProp?.GetValue(dictObj) as IEnumerable;
        }

        /// <summary>
        /// Walks from the runtime type up through its base types and returns the first declaration
        /// found. Searching one level at a time with DeclaredOnly lets the most derived declaration
        /// win, and a name hidden in a subclass does not raise an AmbiguousMatchException.
        /// </summary>
        private static PropertyInfo FindPropDeclaredFirst(Type t, string name)
        {
            for (var cur = t; cur != null; cur = cur.BaseType)
            {
                var p = cur.GetProperty(name,
                    BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (p != null) return p;
            }
            return null;
        }

        /// <summary>
        /// Uses the same level-by-level search for methods. A null argTypes matches by name alone,
        /// while Type.EmptyTypes restricts the match to the parameterless overload.
        /// </summary>
        private static MethodInfo FindMethodDeclaredFirst(Type t, string name, Type[] argTypes)
        {
            for (var cur = t; cur != null; cur = cur.BaseType)
            {
                var m = argTypes == null
                    ? cur.GetMethod(name,
                        BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    : cur.GetMethod(name,
                        BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                        null, argTypes, null);
                if (m != null) return m;
            }
            return null;
        }

        /// <summary>
        /// Follows Product, then Id, then the Id's Value field to get a string id. It also follows
        /// Quantity, then the Quantity's Value field, to get an int. The result is false when the
        /// product, quantity or id string is missing or when any step throws.
        /// </summary>
        private static bool TryReadBufferProductAndQty(object buffer, out string prodId, out int qtyInt)
        {
            prodId = null;
            qtyInt = 0;
            try
            {
                var bufType = buffer.GetType();
                var prodProp = FindPropDeclaredFirst(bufType, "Product");
                var qtyProp  = FindPropDeclaredFirst(bufType, "Quantity");
                object prodObj = prodProp?.GetValue(buffer);
                object qtyObj  = qtyProp?.GetValue(buffer);
                if (prodObj == null || qtyObj == null) return false;

                object idObj = FindPropDeclaredFirst(prodObj.GetType(), "Id")?.GetValue(prodObj);
                var valueField = idObj?.GetType().GetField("Value",
                    BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                prodId = valueField?.GetValue(idObj) as string;

                object qtyValObj = qtyObj.GetType().GetField("Value",
                    BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(qtyObj);
                // Convert.ToInt32 turns a null Value into 0, and ReadShipyardContents and
                // DrainShipyard then skip that buffer.
                qtyInt = qtyValObj is int n ? n : Convert.ToInt32(qtyValObj);
                return prodId != null;
            }
            catch (Exception ex) { UnityEngine.Debug.Log("[WG++] TryReadBufferProductAndQty EXCEPTION: " + ex.Message); return false; }
        }

        /// <summary>
        /// Returns the quantities read just before each RemoveAll call, so the result lists exactly
        /// the buffers that were emptied.
        /// </summary>
        private static List<KeyValuePair<string, int>> DrainShipyard(object shipyard)
        {
            // Consume cargo from the shipyard's cargo buffers by calling
            // RemoveAll() on each buffer that has a non-zero count.
            var result = new List<KeyValuePair<string, int>>();
            if (shipyard == null) return result;
            try
            {
                var enumerable = TryGetCargoBufferEnumerable(shipyard);
                if (enumerable == null) return result;

                // The loop runs over a copy of the Values collection taken before any RemoveAll
                // call. If removal changes the dictionary, this copy keeps the enumeration from
                // being invalidated.
                var bufList = new List<object>();
                foreach (var buffer in enumerable) bufList.Add(buffer);

                foreach (var buffer in bufList)
                {
                    string prodId; int qtyInt;
                    if (buffer == null || !TryReadBufferProductAndQty(buffer, out prodId, out qtyInt)) continue;
                    if (qtyInt <= 0) continue;
                    var bufType = buffer.GetType();
                    // A buffer with no parameterless RemoveAll is logged and left alone, and its
                    // quantity is not reported as loaded.
                    var removeAll = FindMethodDeclaredFirst(bufType, "RemoveAll", Type.EmptyTypes);
                    if (removeAll == null) {
                        UnityEngine.Debug.Log("[WG++] DrainShipyard: RemoveAll not found on " + bufType.Name);
                        continue;
                    }
                    removeAll.Invoke(buffer, null);
                    result.Add(new KeyValuePair<string, int>(prodId, qtyInt));
                }
            }
            catch (Exception ex) { UnityEngine.Debug.Log("[WG++] DrainShipyard EXCEPTION: " + ex.Message); }
            return result;
        }

        /// <summary>
        /// Cached after the first lookup by name among public instance methods, like s_cargoField.
        /// </summary>
        private static MethodInfo s_storeProductMethod;
        /// <summary>
        /// Returns false only when the shipyard or its StoreProduct method cannot be found, and in
        /// that case the caller keeps the pending list. Once both are found, the result is true.
        /// Entries whose product id does not resolve, or whose store call throws, are logged and
        /// skipped.
        /// </summary>
        private static bool DepositPending(
            IEntitiesManager entities,
            ProtosDb protosDb,
            List<KeyValuePair<string, int>> pending)
        {
            // An empty or null list counts as delivered, so the caller clears an already-empty
            // entry.
            if (pending == null || pending.Count == 0) return true;
            object shipyard = FindTradeShipyard(entities);
            if (shipyard == null)
            {
                UnityEngine.Debug.Log("[WG++] DepositPending: trade shipyard not found; pending kept for next load");
                return false;
            }
            if (s_storeProductMethod == null)
            {
                var ty = shipyard.GetType();
                s_storeProductMethod = ty.GetMethod(
                    "StoreProduct",
                    BindingFlags.Public | BindingFlags.Instance);
            }
            if (s_storeProductMethod == null)
            {
                UnityEngine.Debug.Log("[WG++] DepositPending: StoreProduct method not found");
                return false;
            }
            int ok = 0;
            foreach (var kv in pending)
            {
                try
                {
                    ProductProto proto;
                    if (!protosDb.TryGetProto<ProductProto>(
                            new ProductProto.ID(kv.Key), out proto) || (object)proto == null)
                    {
                        UnityEngine.Debug.Log("[WG++] DepositPending: product '" + kv.Key + "' not found");
                        continue;
                    }
                    // Rebuilds the game quantity from the stored integer, for example "Iron:40"
                    // becomes the Iron proto with Quantity(40).
                    var product = new ProductQuantity(proto, new Quantity(kv.Value));
                    s_storeProductMethod.Invoke(shipyard, new object[] { product });
                    ok++;
                }
                catch (Exception ex) { UnityEngine.Debug.Log("[WG++] DepositPending entry " + kv.Key + " EXCEPTION: " + ex.Message); }
            }
            return true;
        }

        // ----- lifecycle handlers -----

        public static void OnHomeLoaded(CampaignManager mgr)
        {
            if (mgr == null || mgr.ActiveCampaign == null) return;
            EnsureTimerInitialized(mgr.ActiveCampaign);
            // Without a game name, neither the recovery destination nor the pending key can be
            // chosen.
            if (string.IsNullOrEmpty(mgr.GameName)) return;

            // Recovery: cargo that was loaded onto the ship but never committed
            // (the ship had not left dock) is committed to the pending of the
            // home it was bound for here.
            try
            {
                // This covers loaded-on-ship left behind when a session ended between onArrived
                // and onLeftDock. It commits the cargo as if the ship had left the home that
                // loaded it, so cargo the other home loaded is for this one. It runs before the
                // deposit below so that both steps happen in the same load.
                var receivedDest = GetLoadedOnShip(mgr.ActiveCampaign);
                // If home "A" loaded the cargo and this is home "B", the destination is "B". If
                // "B" loaded it, or no loader was recorded, the destination is OtherHomeName.
                string destHome = mgr.ActiveCampaign.Shared.TryGetValue(KEY_LOADED_ON_SHIP_BY, out string loadedBy)
                    && !string.IsNullOrEmpty(loadedBy) && loadedBy != mgr.GameName ? mgr.GameName : mgr.OtherHomeName;
                if (receivedDest.Count > 0 && !string.IsNullOrEmpty(destHome))
                {
                    // Append to pending(destination).
                    var pending = GetPending(mgr.ActiveCampaign, destHome);
                    var combined = new Dictionary<string, int>();
                    // Sums by product id. Pending Iron:10 plus received Iron:5 and Coal:3 gives
                    // Iron:15 and Coal:3.
                    foreach (var kv in pending) combined[kv.Key] = (combined.TryGetValue(kv.Key, out int ex) ? ex : 0) + kv.Value;
                    foreach (var kv in receivedDest) combined[kv.Key] = (combined.TryGetValue(kv.Key, out int ex) ? ex : 0) + kv.Value;
                    SetPending(mgr.ActiveCampaign, destHome, combined.Select(p => new KeyValuePair<string,int>(p.Key, p.Value)));

                    // Snapshot current-trip = receivedDest.
                    SetCurrentTripCargo(mgr.ActiveCampaign, receivedDest);

                    // Rebuild the 3D line from current state.
                    var sb = new StringBuilder();
                    int n = 0;
                    foreach (var kv in receivedDest) { if (n>0) sb.Append(','); sb.Append(kv.Key).Append(':').Append(kv.Value); n++; }
                    mgr.ActiveCampaign.Shared[KEY_LAST_SHIPPED] = sb.ToString();
                    // The timestamp records the time of this recovery, not of the original
                    // loading.
                    mgr.ActiveCampaign.Shared[KEY_LAST_SHIPPED_UTC] = DateTime.UtcNow.Ticks.ToString();

                    // Clear loaded-on-ship — its cargo is now in pending.
                    ClearLoadedOnShip(mgr.ActiveCampaign);

                    mgr.ActiveCampaign.LastWriterReason = "trade_loaded_recovery";
                    mgr.ActiveCampaign.Save();
                }
            }
            catch (Exception ex) { UnityEngine.Debug.Log("[WG++] OnHomeLoaded loaded recovery EXCEPTION: " + ex.Message); }

            // Make sure the trade ghost depot exists for the shipyard.
            try {
                // The `as` cast yields null when the entity is not a Shipyard, and ensuring the
                // ghost depot is then skipped.
                var shipyardEnt = FindTradeShipyard(mgr.Entities) as Mafi.Core.Buildings.Shipyard.Shipyard;
                if (shipyardEnt != null) TradeGhostDepotManager.Current?.EnsureGhostFor(shipyardEnt);
            } catch (Exception ex) { UnityEngine.Debug.Log("[WG++] OnHomeLoaded EnsureGhostFor EXCEPTION: " + ex.Message); }

            var list = GetPending(mgr.ActiveCampaign, mgr.GameName);
            if (list.Count == 0) return;
            if (mgr.Entities == null || mgr.ProtosDb == null)
            {
                UnityEngine.Debug.Log("[WG++] OnHomeLoaded: Entities/ProtosDb null, cannot deposit pending");
                return;
            }
            var shipyard = FindTradeShipyard(mgr.Entities) as Mafi.Core.Buildings.Shipyard.Shipyard;
            if (shipyard != null)
            {
                // Copies taken before the callback is built, so it deposits into this manifest and
                // clears this home's entry even if the manager's properties change before the
                // callback runs.
                var pendingCopy = list;
                var entitiesRef = mgr.Entities;
                var protosDbRef = mgr.ProtosDb;
                var manifestRef = mgr.ActiveCampaign;
                var gameNameRef = mgr.GameName;
                try
                {
                    // When SpawnArrival returns normally, the deposit and the clearing happen only
                    // inside the callback. If that callback's DepositPending returns false, the
                    // pending list stays for the next load.
                    TradeShipSpawner.SpawnArrival(shipyard, () =>
                    {
                        try
                        {
                            if (!DepositPending(entitiesRef, protosDbRef, pendingCopy)) return;
                            ClearPending(manifestRef, gameNameRef);
                            manifestRef.LastWriterReason = "trade_pending_deposited";
                            manifestRef.Save();
                        }
                        catch (Exception ex) { UnityEngine.Debug.Log("[WG++] OnArrived deposit EXCEPTION: " + ex.Message); }
                    });
                    return;
                }
                catch (Exception ex) { UnityEngine.Debug.Log("[WG++] SpawnArrival EXCEPTION: " + ex.Message); }
            }
            // Reached when no Shipyard instance was found or SpawnArrival threw, and deposits
            // directly. With no shipyard at all, DepositPending returns false and the pending list
            // is kept.
            if (!DepositPending(mgr.Entities, mgr.ProtosDb, list)) return;
            ClearPending(mgr.ActiveCampaign, mgr.GameName);
            mgr.ActiveCampaign.LastWriterReason = "trade_pending_deposited";
            mgr.ActiveCampaign.Save();
        }

        /// <summary>
        /// Returns true once the countdown reaches zero and neither the busy-ship deferral nor the
        /// empty-shipyard skip applies. The ghost depot is ticked on every call, even outside a
        /// campaign.
        /// </summary>
        public static bool MaybeFireTimer(CampaignManager mgr)
        {
            if (mgr == null || mgr.ActiveCampaign == null) return false;
            try { TradeGhostDepotManager.Current?.Tick(); }
            catch (Exception ex) { UnityEngine.Debug.Log("[WG++] TradeGhostDepot.Tick EXCEPTION: " + ex.Message); }
            if (!mgr.IsInCampaign || !mgr.HasOtherHome) return false;
            var manifest = mgr.ActiveCampaign;
            EnsureTimerInitialized(manifest);
            // Counts down by TICK_SECONDS, so this method must be called once per 5-second tick.
            // Example: 120 stored, so the call after 23 ticks reads 5, computes 0 and fires.
            long remaining = GetRemainingSeconds(manifest) - TICK_SECONDS;
            if (remaining > 0)
            {
                SetRemainingSeconds(manifest, remaining);
                // Persist every tick so timer state can be recovered on next load.
                manifest.Save();
                return false;
            }
            // While the ship is busy, the next attempt is set 30 seconds away, which is six ticks.
            if (TradeGhostDepotManager.Current != null && TradeGhostDepotManager.Current.IsShipBusy())
            {
                SetRemainingSeconds(manifest, 30);
                manifest.LastWriterReason = "trade_deferred_ship_busy";
                manifest.Save();
                return false;
            }
            object shipyard = FindTradeShipyard(mgr.Entities);
            string other = mgr.OtherHomeName;
            if (shipyard != null)
            {
                var contents = ReadShipyardContents(shipyard);
                // An empty shipyard restarts a full cycle without spawning a ship.
                if (contents.Count == 0)
                {
                    SetRemainingSeconds(manifest, (long)CYCLE.TotalSeconds);
                    manifest.LastWriterReason = "trade_skipped_empty";
                    manifest.Save();
                    return false;
                }
            }
            // When the shipyard or the other home's name is missing, no ship is spawned, but the
            // timer is still reset and true is returned.
            if (shipyard != null && !string.IsNullOrEmpty(other))
            {
                var shipyardEnt = shipyard as Mafi.Core.Buildings.Shipyard.Shipyard;
                // Notified before the ship spawns, with a null argument if the entity is not a
                // Shipyard.
                TradeBufferManager.OnTimerFired(shipyardEnt);
                var manifestRef = manifest;
                var entitiesRef = mgr.Entities;
                var otherHomeRef = other;
                var gameNameRef = mgr.GameName;
                try
                {
                    TradeShipSpawner.SpawnDeparture(
                        shipyardEnt,
                        // onArrived: drain shipyard, write loaded-on-ship (merged
                        // with any prior leftover) and the home that loaded it.
                        () =>
                        {
                            try
                            {
                                var shipyardObj = FindTradeShipyard(entitiesRef);
                                if (shipyardObj == null) return;
                                var loaded = DrainShipyard(shipyardObj);
                                // When nothing was drained, loaded-on-ship keeps whatever it
                                // already held, and onLeftDock commits only that.
                                if (loaded.Count == 0) return;
                                // Merge with existing loaded-on-ship.
                                var existing = GetLoadedOnShip(manifestRef);
                                var combined = new Dictionary<string, int>();
                                foreach (var kv in existing) combined[kv.Key] = (combined.TryGetValue(kv.Key, out int ex) ? ex : 0) + kv.Value;
                                foreach (var kv in loaded)   combined[kv.Key] = (combined.TryGetValue(kv.Key, out int ex) ? ex : 0) + kv.Value;
                                SetLoadedOnShip(manifestRef, combined.Select(p => new KeyValuePair<string,int>(p.Key, p.Value)));
                                // Records the loading home so that the load-time recovery can work
                                // out which home the cargo is bound for.
                                manifestRef.Shared[KEY_LOADED_ON_SHIP_BY] = gameNameRef;
                                manifestRef.LastWriterReason = KEY_LOADED_ON_SHIP;
                                manifestRef.Save();
                            }
                            catch (Exception ex) { UnityEngine.Debug.Log("[WG++] onArrived drain EXCEPTION: " + ex.Message); }
                        },
                        // onLeftDock: commit outbound delivery to pending(other),
                        // snapshot current-trip cargo, clear loaded-on-ship, write 3D
                        // line.
                        () =>
                        {
                            try
                            {
                                var loaded = GetLoadedOnShip(manifestRef);
                                // Reads the list back from the manifest instead of using the
                                // drained list, so it commits leftovers merged in by onArrived as
                                // well. When the list is empty, nothing is written.
                                if (loaded.Count == 0) return;
                                // Append to pending(other).
                                var existingPending = GetPending(manifestRef, otherHomeRef);
                                var mergedPending = new Dictionary<string, int>();
                                foreach (var kv in existingPending) mergedPending[kv.Key] = (mergedPending.TryGetValue(kv.Key, out int ex) ? ex : 0) + kv.Value;
                                foreach (var kv in loaded)         mergedPending[kv.Key] = (mergedPending.TryGetValue(kv.Key, out int ex) ? ex : 0) + kv.Value;
                                SetPending(manifestRef, otherHomeRef, mergedPending.Select(p => new KeyValuePair<string,int>(p.Key, p.Value)));

                                // Snapshot current-trip, clear loaded-on-ship, rebuild 3D line.
                                SetCurrentTripCargo(manifestRef, loaded);
                                var sb = new StringBuilder();
                                int n = 0;
                                foreach (var kv in loaded) { if (n > 0) sb.Append(','); sb.Append(kv.Key).Append(':').Append(kv.Value); n++; }
                                // The last-shipped line lists only this trip's cargo, while
                                // pending keeps the running total for the other home.
                                manifestRef.Shared[KEY_LAST_SHIPPED] = sb.ToString();
                                manifestRef.Shared[KEY_LAST_SHIPPED_UTC] = DateTime.UtcNow.Ticks.ToString();
                                ClearLoadedOnShip(manifestRef);

                                manifestRef.LastWriterReason = "trade_in_transit";
                                manifestRef.Save();
                            }
                            catch (Exception ex) { UnityEngine.Debug.Log("[WG++] onLeftDock transit EXCEPTION: " + ex.Message); }
                        });
                }
                catch (Exception ex) { UnityEngine.Debug.Log("[WG++] SpawnDeparture EXCEPTION: " + ex.Message); }
            }
            // Reached after a departure was spawned or skipped, and starts the next full cycle.
            SetRemainingSeconds(manifest, (long)CYCLE.TotalSeconds);
            manifest.LastWriterReason = "trade_fired";
            manifest.Save();
            return true;
        }
    }
}
