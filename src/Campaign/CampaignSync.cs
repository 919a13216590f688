// ============================================================================
//  CampaignSync.cs  (WorldGen++)
// ----------------------------------------------------------------------------
//  Co-op synchronisation.
//  Each home writes its own view of shared state into the manifest Shared
//  bag, then on proximity-touch applies the canonical view.
//
//  Tracked:
//    • Calendar (total ticks)            — write + apply
//    • Upoints                            — write + apply
//    • Research (done/queue/current)      — write + apply (done only)
//    • Resource totals                    — write, read back per home
// ============================================================================

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Mafi.Core.Population;
using Mafi.Core.Products;
using Mafi.Core.Research;
using Mafi.Core.Simulation;
using Mafi.Core.Vehicles;
using Mafi.Unity;
using UnityEngine;

namespace WorldGenPP.Campaign
{
    /// <summary>
    /// Static helpers that move co-op state between the running game and the manifest's Shared
    /// string bag. The Export* methods only write decimal or comma-joined text into m.Shared.
    /// ApplyFromManifest reads those values back and pushes them into the game managers, mostly
    /// through reflection on non-public members.
    /// </summary>
    public static class CampaignSync
    {
        // ---- Manifest Shared-bag keys --------------------------------------
        public const string KEY_CALENDAR_TICKS         = "calendar_total_ticks";
        /// <summary>
        /// Stored next to the total ticks so ApplyCalendar can rebuild the Duration argument for
        /// the calendar restore call; the value is a long in decimal text.
        /// </summary>
        public const string KEY_CALENDAR_REAL_TIME     = "calendar_real_time";
        /// <summary>
        /// Ticks left in the current day. ApplyCalendar uses 20 only when this key is absent.
        /// </summary>
        public const string KEY_CALENDAR_TICKS_TO_NEXT_DAY = "calendar_ticks_to_next_day";

        /// <summary>
        /// This home's Upoints as integer text. ApplyUpoints turns the difference to the live value
        /// into an add or a remove.
        /// </summary>
        public const string KEY_UPOINTS_VALUE          = "upoints_value";
        /// <summary>
        /// Comma-joined proto ids of researched nodes; the only research key that ApplyResearch
        /// reads back.
        /// </summary>
        public const string KEY_RESEARCH_DONE          = "research_done";
        /// <summary>
        /// Queue ids in the order the queue enumerates them; this class writes the key but never
        /// reads it.
        /// </summary>
        public const string KEY_RESEARCH_QUEUE         = "research_queue";
        /// <summary>
        /// Holds an empty string when nothing is being researched or the id cannot be read.
        /// </summary>
        public const string KEY_RESEARCH_CURRENT       = "research_current";

        /// <summary>
        /// Joined with the sanitized home name so each home has its own totals entry, for example
        /// KEY_RESOURCE_TOTALS_PREFIX + Sanitize("North").
        /// </summary>
        public const string KEY_RESOURCE_TOTALS_PREFIX = "resource_totals_";
        /// <summary>
        /// Value is product ids joined by commas, so an id must not contain a comma or GetRowOrder
        /// will split it.
        /// </summary>
        public const string KEY_ROW_ORDER              = "row_order";

        // ---- Resource order (comma-separated ProductId strings) -----------

        /// <summary>
        /// Reads the agreed resource display order from the manifest.
        /// Returns empty list if not yet set.
        /// </summary>
        public static List<string> GetRowOrder(CampaignManifest m)
        {
            // A new list is built on every call, so callers can change it without touching the
            // manifest.
            var result = new List<string>();
            if (m == null) return result;
            // A missing key and an empty value both mean no order has been agreed yet.
            if (!m.Shared.TryGetValue(KEY_ROW_ORDER, out string raw) || string.IsNullOrEmpty(raw))
                return result;
            // Empty segments are dropped, so "a,,b," yields ["a","b"].
            foreach (var id in raw.Split(','))
                if (!string.IsNullOrEmpty(id)) result.Add(id);
            return result;
        }

        /// <summary>Writes the agreed resource order to the manifest.</summary>
        public static void SetRowOrder(CampaignManifest m,
                                       IEnumerable<string> ids)
        {
            // A null manifest is a silent no-op and nothing is saved.
            if (m == null) return;
            m.Shared[KEY_ROW_ORDER] = string.Join(",", ids);
            // Unlike the Export* helpers, this setter records a writer reason and saves at once.
            m.LastWriterReason = KEY_ROW_ORDER;
            m.Save();
        }

        // ---- Entry points called from the touch handler -------------------

        /// <summary>Writes this home's current state to its own manifest.</summary>
        public static void ExportToManifest(CampaignManifest m, string thisHomeName,
                                            ResearchManager research,
                                            UpointsManager upoints,
                                            Calendar calendar,
                                            ProductsManager products)
        {
            // Each section has its own try, so a failure in one (such as a reflection target that
            // cannot be found) is logged and the later sections still write. This method does not
            // call m.Save().
            try { ExportCalendar(m, calendar); }
            catch (Exception ex) { Debug.Log("[WG++] ExportCalendar EXCEPTION: " + ex.Message); }
            try { ExportUpoints(m, upoints); }
            catch (Exception ex) { Debug.Log("[WG++] ExportUpoints EXCEPTION: " + ex.Message); }
            try { ExportResearch(m, research); }
            catch (Exception ex) { Debug.Log("[WG++] ExportResearch EXCEPTION: " + ex.Message); }
            try { ExportResourceTotals(m, thisHomeName, products); }
            catch (Exception ex) { Debug.Log("[WG++] ExportResourceTotals EXCEPTION: " + ex.Message); }
        }

        /// <summary>Forces this home to match the authoritative manifest state.</summary>
        public static void ApplyFromManifest(CampaignManifest m,
                                             ResearchManager research,
                                             UpointsManager upoints,
                                             Calendar calendar)
        {
            // Uses the same per-section isolation as export. Resource totals are never applied
            // here; they are only read back per home through GetResourceTotalsSnapshot.
            try { ApplyCalendar(m, calendar); }
            catch (Exception ex) { Debug.Log("[WG++] ApplyCalendar EXCEPTION: " + ex.Message); }
            try { ApplyUpoints(m, upoints); }
            catch (Exception ex) { Debug.Log("[WG++] ApplyUpoints EXCEPTION: " + ex.Message); }
            try { ApplyResearch(m, research); }
            catch (Exception ex) { Debug.Log("[WG++] ApplyResearch EXCEPTION: " + ex.Message); }
        }

        /// <summary>Reads the per-resource totals for a given home from the manifest.
        /// Returns an empty dictionary if no totals are recorded.</summary>
        public static Dictionary<string, long> GetResourceTotalsSnapshot(CampaignManifest m, string homeName)
        {
            // A new dictionary is returned on every call, and it is empty on any early exit.
            var d = new Dictionary<string, long>();
            if (m == null || string.IsNullOrEmpty(homeName)) return d;
            // Must build the key exactly as ExportResourceTotals does, with the same prefix and
            // Sanitize, or the lookup misses.
            string key = KEY_RESOURCE_TOTALS_PREFIX + CampaignPaths.Sanitize(homeName);
            if (!m.Shared.TryGetValue(key, out string payload) || string.IsNullOrEmpty(payload))
                return d;
            // Parses "productId:qty" pairs. For example, "iron:120,coal:x,:5" gives {iron:120}:
            // "coal:x" fails the long parse, and ":5" has its colon at index 0.
            foreach (var entry in payload.Split(','))
            {
                if (string.IsNullOrEmpty(entry)) continue;
                int colon = entry.IndexOf(':');
                // Catches both a missing colon (-1) and an empty product id (0).
                if (colon <= 0) continue;
                var productId = entry.Substring(0, colon);
                // If an id repeats, the later entry overwrites the earlier one.
                if (long.TryParse(entry.Substring(colon + 1), out long qty))
                    d[productId] = qty;
            }
            return d;
        }

        // ---- Resource totals writer ---------------------------------------

        /// <summary>
        /// Iterates ProductsManager.ProductStats and writes a totals string
        /// keyed by the saving home's name into the manifest. Format:
        /// "productId:qty,productId:qty,...".
        /// </summary>
        private static void ExportResourceTotals(CampaignManifest m, string thisHomeName, ProductsManager products)
        {
            // Returns without touching the manifest, so an earlier totals entry for this home
            // stays as it was.
            if (products == null || string.IsNullOrEmpty(thisHomeName)) return;
            var sb = new System.Text.StringBuilder();
            // Counts the pairs appended so far, so that commas go only between entries.
            int written = 0;
            try
            {
                var stats = products.ProductStats;
                for (int i = 0; i < stats.Length; i++)
                {
                    var ps = stats[i];
                    long qty = 0L;
                    // A quantity that cannot be converted to long counts as zero and is left out
                    // below.
                    try { qty = Convert.ToInt64(ps.StoredAvailableQuantity.Value); }
                    catch { qty = 0L; }
                    // Only positive stock is written. A product with zero stock is absent from the
                    // string, not stored as "id:0".
                    if (qty <= 0) continue;
                    if (written > 0) sb.Append(',');
                    sb.Append(ps.Product.Id.Value).Append(':').Append(qty);
                    written++;
                }
            }
            catch (Exception ex) { UnityEngine.Debug.Log("[WG++] ExportResourceTotals inner: " + ex.Message); }
            string key = KEY_RESOURCE_TOTALS_PREFIX + CampaignPaths.Sanitize(thisHomeName);
            // Always overwrites the entry, with an empty string when nothing is in stock.
            m.Shared[key] = sb.ToString();
        }

        // ---- Calendar (writer + applier) ----------------------------------

        private static void ExportCalendar(CampaignManifest m, Calendar calendar)
        {
            if (calendar == null) return;
            // Returns 0 when no reflection probe can read the tick count.
            int ticks   = TryGetCurrentDateTotalTicks(calendar);
            long real   = TryGetRealTimeTicks(calendar);
            int toNext  = calendar.TicksTillNextDay;
            m.Shared[KEY_CALENDAR_TICKS]             = ticks.ToString();
            m.Shared[KEY_CALENDAR_REAL_TIME]         = real.ToString();
            m.Shared[KEY_CALENDAR_TICKS_TO_NEXT_DAY] = toNext.ToString();
            // Also records the exported ticks on the manifest itself, apart from the Shared bag.
            m.LastWriterCalendarTicks = ticks;
        }

        /// <summary>
        /// Only moves this home's calendar forward to the manifest's total ticks; it never moves it
        /// back.
        /// </summary>
        private static void ApplyCalendar(CampaignManifest m, Calendar calendar)
        {
            if (calendar == null) return;
            if (!m.Shared.TryGetValue(KEY_CALENDAR_TICKS, out string raw)) return;
            // A missing or unparsable tick value leaves the calendar untouched.
            if (!int.TryParse(raw, out int canonicalTicks)) return;
            int current = TryGetCurrentDateTotalTicks(calendar);
            // Equal values are skipped as well. For example, canonical 5000 with current 5200 does
            // nothing, while canonical 5200 with current 5000 runs the restore.
            if (canonicalTicks <= current) return; // never roll backwards

            // Stays 0 when the key is missing; int and long TryParse also write 0 when parsing
            // fails.
            long real = 0L;
            if (m.Shared.TryGetValue(KEY_CALENDAR_REAL_TIME, out string rt))
                long.TryParse(rt, out real);

            // The default 20 applies only when the key is absent. Unparsable text gives 0, because
            // TryParse assigns 0 on failure.
            int toNext = 20;
            if (m.Shared.TryGetValue(KEY_CALENDAR_TICKS_TO_NEXT_DAY, out string tn))
                int.TryParse(tn, out toNext);

            CallRestoreStateForRecoverySave(calendar, canonicalTicks, real, toNext);
        }

        // ---- Calendar reflection helpers ----------------------------------

        private static int TryGetCurrentDateTotalTicks(Calendar calendar)
        {
            // Probes CurrentDate in a fixed order: the public property TotalTicks, then the public
            // field Ticks, then the public field TotalTicks. A probe counts only if its value is a
            // boxed int; otherwise the next probe runs.
            try
            {
                object dt = calendar.CurrentDate;
                var type = dt.GetType();

                var prop = type.GetProperty("TotalTicks",
                    BindingFlags.Public | BindingFlags.Instance);
                if (prop != null)
                {
                    var val = prop.GetValue(dt);
                    if (val is int i) return i;
                }

                var f = type.GetField("Ticks",
                    BindingFlags.Public | BindingFlags.Instance);
                if (f != null)
                {
                    var val = f.GetValue(dt);
                    if (val is int i) return i;
                }

                var f2 = type.GetField("TotalTicks",
                    BindingFlags.Public | BindingFlags.Instance);
                if (f2 != null)
                {
                    var val = f2.GetValue(dt);
                    if (val is int i) return i;
                }

                // Last resort: converts the whole date value. For types that cannot convert this
                // throws, and the catch turns that into 0.
                return (int)System.Convert.ChangeType(dt, typeof(int));
            }
            catch { return 0; }
        }

        /// <summary>
        /// Reads Ticks from RealTime as a property first, then as a field, and widens it to long.
        /// It returns 0 when neither exists or on any error.
        /// </summary>
        private static long TryGetRealTimeTicks(Calendar calendar)
        {
            try
            {
                object dt = calendar.RealTime;
                var type = dt.GetType();
                var prop = type.GetProperty("Ticks",
                    BindingFlags.Public | BindingFlags.Instance);
                if (prop != null) return System.Convert.ToInt64(prop.GetValue(dt));
                var f = type.GetField("Ticks",
                    BindingFlags.Public | BindingFlags.Instance);
                if (f != null) return System.Convert.ToInt64(f.GetValue(dt));
            }
            catch { }
            return 0L;
        }

        private static void CallRestoreStateForRecoverySave(
            Calendar calendar, int totalTicks, long realTimeTicks, int ticksTillNextDay)
        {
            // Found by name whether public or not. If several overloads share the name, GetMethod
            // throws AmbiguousMatchException, which ApplyFromManifest's try catches.
            var method = typeof(Calendar).GetMethod(
                "RestoreStateForRecoverySave",
                BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            if (method == null)
            {
                Debug.Log("[WG++] RestoreStateForRecoverySave not found");
                return;
            }

            // Both arguments are built before the invoke, so the calendar is never restored with a
            // partial set.
            object gameDate = BuildGameDate(totalTicks);
            object duration = BuildDuration(realTimeTicks);
            if (gameDate == null || duration == null)
            {
                Debug.Log("[WG++] Could not build GameDate/Duration");
                return;
            }

            // The argument order (date, duration, ticks till next day) must match the method's
            // parameters. A mismatch shows up as a logged invoke exception.
            try { method.Invoke(calendar, new object[] { gameDate, duration, ticksTillNextDay }); }
            catch (Exception ex) { Debug.Log("[WG++] RestoreStateForRecoverySave INVOKE EXCEPTION: " + ex.Message); }
        }

        /// <summary>
        /// Tries a constructor taking one int, then a static FromTicks, then Activator with an int
        /// argument. It returns null if all of these fail.
        /// </summary>
        private static object BuildGameDate(int totalTicks)
        {
            try
            {
                var type = typeof(Mafi.GameDate);
                foreach (var c in type.GetConstructors(
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
                {
                    var prms = c.GetParameters();
                    if (prms.Length == 1 && prms[0].ParameterType == typeof(int))
                        return c.Invoke(new object[] { totalTicks });
                }
                var fromTicks = type.GetMethod("FromTicks",
                    BindingFlags.Public | BindingFlags.Static);
                if (fromTicks != null)
                    return fromTicks.Invoke(null, new object[] { totalTicks });
                // Reached only when neither of the first two routes exists; it throws if no
                // constructor accepts an int, and the catch then returns null.
                return Activator.CreateInstance(type,
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public,
                    null, new object[] { totalTicks }, null);
            }
            catch (Exception ex) { Debug.Log("[WG++] BuildGameDate EXCEPTION: " + ex.Message); return null; }
        }

        /// <summary>
        /// Builds the Duration argument from a long. The first single-parameter constructor taking
        /// int or long wins, then a static FromTicks is tried.
        /// </summary>
        private static object BuildDuration(long ticks)
        {
            try
            {
                var type = typeof(Mafi.Duration);
                foreach (var c in type.GetConstructors(
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
                {
                    var prms = c.GetParameters();
                    if (prms.Length == 1)
                    {
                        // GetConstructors does not promise an order, so if both an int and a long
                        // constructor exist, either may be chosen.
                        if (prms[0].ParameterType == typeof(int) ||
                            prms[0].ParameterType == typeof(long))
                        {
                            // The int cast is unchecked, so large values wrap: 3,000,000,000
                            // becomes -1,294,967,296.
                            object arg = prms[0].ParameterType == typeof(int)
                                ? (object)(int)ticks
                                : (object)ticks;
                            return c.Invoke(new object[] { arg });
                        }
                    }
                }
                var fromTicks = type.GetMethod("FromTicks",
                    BindingFlags.Public | BindingFlags.Static);
                // FromTicks gets the same unchecked int cast as the int constructor.
                if (fromTicks != null)
                    return fromTicks.Invoke(null, new object[] { (int)ticks });
            }
            catch (Exception ex) { Debug.Log("[WG++] BuildDuration EXCEPTION: " + ex.Message); }
            // Null here makes CallRestoreStateForRecoverySave log the problem and skip the
            // restore.
            return null;
        }

        // ---- Upoints (writer + applier) -----------------------------------

        private static void ExportUpoints(CampaignManifest m, UpointsManager upoints)
        {
            if (upoints == null) return;
            try
            {
                // Read through reflection, so any quantity type with a public Value property or
                // field works; otherwise the value is 0.
                int current = ExtractQuantityInt(upoints.Quantity);
                m.Shared[KEY_UPOINTS_VALUE] = current.ToString();
            }
            catch (Exception ex) { Debug.Log("[WG++] ExportUpoints inner: " + ex.Message); }
        }

        /// <summary>
        /// Brings this home's Upoints to the canonical count by applying the difference. For
        /// example, canonical 150 with current 100 adds 50, and canonical 80 with current 100
        /// removes 20.
        /// </summary>
        private static void ApplyUpoints(CampaignManifest m, UpointsManager upoints)
        {
            if (upoints == null) return;
            if (!m.Shared.TryGetValue(KEY_UPOINTS_VALUE, out string raw)) return;
            if (!int.TryParse(raw, out int canonical)) return;
            int current = ExtractQuantityInt(upoints.Quantity);
            int delta = canonical - current;
            // Equal values call neither reflection path.
            if (delta == 0) return;
            if (delta > 0) AddUpointsViaReflection(upoints, delta);
            else RemoveUpointsViaBuffer(upoints, -delta);
        }

        /// <summary>
        /// Returns 0 for a null argument (GetType throws and is caught), for a type with no Value
        /// member, and for values outside int range (Convert.ToInt32 throws OverflowException).
        /// </summary>
        private static int ExtractQuantityInt(object qty)
        {
            try
            {
                var t = qty.GetType();
                var prop = t.GetProperty("Value", BindingFlags.Public | BindingFlags.Instance);
                if (prop != null) return System.Convert.ToInt32(prop.GetValue(qty));
                var f = t.GetField("Value", BindingFlags.Public | BindingFlags.Instance);
                if (f != null) return System.Convert.ToInt32(f.GetValue(qty));
            }
            catch { }
            return 0;
        }

        private static void AddUpointsViaReflection(UpointsManager upoints, int amount)
        {
            try
            {
                // Only a non-public instance method with this name is searched for; a public one
                // would not be found.
                var method = typeof(UpointsManager).GetMethod(
                    "Cheat_addUnityOnce",
                    BindingFlags.Instance | BindingFlags.NonPublic);
                if (method == null)
                {
                    Debug.Log("[WG++] Cheat_addUnityOnce not found");
                    return;
                }
                var prms = method.GetParameters();
                if (prms.Length != 1)
                {
                    Debug.Log("[WG++] Cheat_addUnityOnce signature unexpected");
                    return;
                }
                // The argument is built to the method's exact parameter type, because Invoke does
                // not convert a plain int into a struct parameter.
                object arg = BuildUpoints(prms[0].ParameterType, amount);
                if (arg == null)
                {
                    Debug.Log("[WG++] Could not build Upoints arg");
                    return;
                }
                method.Invoke(upoints, new object[] { arg });
            }
            catch (Exception ex) { Debug.Log("[WG++] AddUpointsViaReflection: " + ex.Message); }
        }

        /// <summary>
        /// Tries a constructor taking one int, then a static FromInt, then an implicit conversion
        /// from int. It returns null when none exists.
        /// </summary>
        private static object BuildUpoints(Type upointsType, int amount)
        {
            try
            {
                foreach (var c in upointsType.GetConstructors(
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
                {
                    var prms = c.GetParameters();
                    if (prms.Length == 1 && prms[0].ParameterType == typeof(int))
                        return c.Invoke(new object[] { amount });
                }
                var fromInt = upointsType.GetMethod("FromInt",
                    BindingFlags.Public | BindingFlags.Static);
                if (fromInt != null)
                    return fromInt.Invoke(null, new object[] { amount });
                // The lookup is limited to an int parameter, so other implicit conversions on the
                // type are ignored.
                var impl = upointsType.GetMethod("op_Implicit",
                    BindingFlags.Public | BindingFlags.Static,
                    null, new Type[] { typeof(int) }, null);
                if (impl != null)
                    return impl.Invoke(null, new object[] { amount });
            }
            catch (Exception ex) { Debug.Log("[WG++] BuildUpoints: " + ex.Message); }
            return null;
        }

        /// <summary>
        /// Lowers Upoints by calling a one-argument Remove or RemoveExactly on the object held in
        /// the private m_buffer field.
        /// </summary>
        private static void RemoveUpointsViaBuffer(UpointsManager upoints, int amount)
        {
            try
            {
                var bufField = typeof(UpointsManager).GetField(
                    "m_buffer", BindingFlags.Instance | BindingFlags.NonPublic);
                if (bufField == null)
                {
                    Debug.Log("[WG++] m_buffer not found");
                    return;
                }
                object buf = bufField.GetValue(upoints);
                if (buf == null)
                {
                    Debug.Log("[WG++] m_buffer is null");
                    return;
                }

                var bufType = buf.GetType();
                MethodInfo removeMethod = null;
                // The first method named RemoveExactly or Remove with exactly one parameter is
                // used. If several qualify, the reflection order decides which one.
                foreach (var m in bufType.GetMethods(
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.FlattenHierarchy))
                {
                    if (m.Name != "RemoveExactly" && m.Name != "Remove") continue;
                    // Params is the small extension at the end of this file and simply returns
                    // GetParameters.
                    if (m.Params().Length != 1) continue;
                    removeMethod = m;
                    break;
                }
                if (removeMethod == null)
                {
                    Debug.Log("[WG++] RemoveExactly not found on m_buffer");
                    return;
                }
                // The quantity type comes from the chosen method's parameter, so either overload
                // gets a matching argument.
                object qty = BuildQuantity(removeMethod.GetParameters()[0].ParameterType, amount);
                if (qty == null)
                {
                    Debug.Log("[WG++] Could not build Quantity arg");
                    return;
                }
                removeMethod.Invoke(buf, new object[] { qty });
            }
            catch (Exception ex) { Debug.Log("[WG++] RemoveUpointsViaBuffer: " + ex.Message); }
        }

        /// <summary>
        /// Tries only a constructor taking one int, then a static FromInt. Unlike BuildUpoints,
        /// there is no implicit-conversion fallback.
        /// </summary>
        private static object BuildQuantity(Type qtyType, int amount)
        {
            try
            {
                foreach (var c in qtyType.GetConstructors(
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
                {
                    var prms = c.GetParameters();
                    if (prms.Length == 1 && prms[0].ParameterType == typeof(int))
                        return c.Invoke(new object[] { amount });
                }
                var fromInt = qtyType.GetMethod("FromInt",
                    BindingFlags.Public | BindingFlags.Static);
                if (fromInt != null)
                    return fromInt.Invoke(null, new object[] { amount });
            }
            catch (Exception ex) { Debug.Log("[WG++] BuildQuantity: " + ex.Message); }
            return null;
        }

        // ---- Research (writer + applier) ----------------------------------

        /// <summary>Reads which nodes are currently researched + the queue order
        /// + the current in-progress node, then writes them into the manifest.</summary>
        private static void ExportResearch(CampaignManifest m, ResearchManager research)
        {
            if (research == null) return;
            var researchedIds = new List<string>();
            // A node whose id cannot be read is skipped silently, so the list can be shorter than
            // ResearchedNodes.
            foreach (var node in research.ResearchedNodes)
            {
                try { researchedIds.Add(node.Proto.Id.Value); }
                catch { }
            }
            // Keeps the enumeration order of ResearchedNodes and writes an empty string when
            // nothing is researched.
            m.Shared[KEY_RESEARCH_DONE] = string.Join(",", researchedIds);

            var queueIds = new List<string>();
            foreach (var node in research.ResearchQueue)
            {
                try { queueIds.Add(node.Proto.Id.Value); }
                catch { }
            }
            m.Shared[KEY_RESEARCH_QUEUE] = string.Join(",", queueIds);

            try
            {
                // The in-progress value is read only after HasValue is checked. Any exception
                // still stores an empty string so the key is always present after export.
                if (research.CurrentResearch.HasValue)
                    m.Shared[KEY_RESEARCH_CURRENT] = research.CurrentResearch.Value.Proto.Id.Value;
                else
                    m.Shared[KEY_RESEARCH_CURRENT] = "";
            }
            catch { m.Shared[KEY_RESEARCH_CURRENT] = ""; }
        }

        /// <summary>
        /// Only marks nodes as researched and never undoes research. The queue and current keys are
        /// not applied.
        /// </summary>
        private static void ApplyResearch(CampaignManifest m, ResearchManager research)
        {
            if (research == null) return;
            // A missing key does nothing. An empty value gives an empty set, so the loop below
            // changes nothing.
            if (!m.Shared.TryGetValue(KEY_RESEARCH_DONE, out string researchedRaw)) return;

            var researchedIds = new HashSet<string>(
                researchedRaw.Split(',').Where(s => !string.IsNullOrEmpty(s)));

            var allNodes = research.AllNodes;
            // Looked up once before the loop. It is invoked with no arguments, so it must take no
            // parameters or each node's call throws and is logged.
            var saveMethod = typeof(ResearchNode).GetMethod(
                "SAVE_setResearched",
                BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            if (saveMethod == null)
            {
                Debug.Log("[WG++] SAVE_setResearched method not found on ResearchNode");
                return;
            }

            int applied = 0;
            foreach (var node in allNodes)
            {
                try
                {
                    string id = node.Proto.Id.Value;
                    if (!researchedIds.Contains(id)) continue;
                    // Nodes already Done are skipped, so the method runs only for nodes this home
                    // has not finished.
                    if (node.State == ResearchNodeState.Done) continue;
                    saveMethod.Invoke(node, null);
                    applied++;
                }
                catch (Exception ex) { Debug.Log("[WG++] SAVE_setResearched failed for node: " + ex.Message); }
            }
        }
    }

    /// <summary>
    /// Holds the Params extension used when RemoveUpointsViaBuffer filters methods by their
    /// parameter count.
    /// </summary>
    internal static class CampaignSyncReflectionExt
    {
        public static ParameterInfo[] Params(this MethodInfo m) => m.GetParameters();
    }
}
