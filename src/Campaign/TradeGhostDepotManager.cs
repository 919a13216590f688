using System;
using System.Collections.Generic;
using Mafi;
using Mafi.Core;
using Mafi.Core.Buildings;
using Mafi.Core.Buildings.Cargo;
using Mafi.Core.Buildings.Cargo.Ships;
using Mafi.Core.Buildings.Shipyard;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Static;
using Mafi.Core.World;
using UnityEngine;

namespace WorldGenPP.Campaign
{
    /// <summary>
    /// Manages trade ship visiting trade shipyard. Player spaceship travels
    /// to trade dock, waits 1s, returns to original drydock.
    /// </summary>
    public sealed class TradeGhostDepotManager
    {
        /// <summary>
        /// Only IEntitiesManager is held; cleanup needs the concrete EntitiesManager and casts to
        /// it, so it does nothing for other implementations.
        /// </summary>
        private readonly IEntitiesManager m_entities;

        /// <summary>
        /// Null until Initialize gets a non-null manager and after Reset; static callers treat null
        /// as "no manager" and fire their callbacks at once.
        /// </summary>
        public static TradeGhostDepotManager Current { get; private set; }

        private const float TRADE_DOCK_DURATION = 1f;
        private const float WORLD_DURATION = 60f;

        private readonly Dictionary<int, ShipState> m_shipStates = new Dictionary<int, ShipState>();

        /// <summary>
        /// Private so the only instance is the one created and published through Current by
        /// Initialize.
        /// </summary>
        private TradeGhostDepotManager(IEntitiesManager entities)
        {
            m_entities = entities;
        }

        public static void Initialize(IEntitiesManager entities)
        {
            if (entities == null)
            {
                // A null manager clears Current, so trade callers fall back to firing callbacks
                // immediately.
                Current = null;
                return;
            }
            Current = new TradeGhostDepotManager(entities);
            try
            {
                // Exceptions are logged, not rethrown, so a failed cleanup still leaves Current
                // set and trade visits working.
                Current.CleanupLeftoverGhosts();
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.Log("[WG++] CleanupLeftoverGhosts EXCEPTION: " + ex.Message);
            }
        }

        /// <summary>
        /// Destroy any CargoDepot that has IsLogisticsInputDisabled=true AND no
        /// attached modules (= a WG++ ghost left over from an older build).
        /// Also destroys CargoShipV2 entities whose AssignedDepot is destroyed —
        /// those are ships hauling cargo to a trade depot that no longer exists.
        /// </summary>
        public void CleanupLeftoverGhosts()
        {
            // Removal needs RemoveAndDestroyEntityNoChecks, which exists only on the concrete
            // EntitiesManager.
            if (m_entities == null) return;
            var em = m_entities as EntitiesManager;
            if (em == null) return;

            // Entities are gathered first and destroyed after both scans, so the entity
            // collections are not changed while they are being enumerated.
            var toRemove = new List<IEntity>();
            try
            {
                foreach (IStaticEntity e in m_entities.GetAllEntitiesOfType<IStaticEntity>())
                {
                    // A depot qualifies only when logistics input is disabled and every module
                    // slot is empty; one filled slot keeps it.
                    if (e is CargoDepot cd && !cd.IsDestroyed && cd.IsLogisticsInputDisabled)
                    {
                        bool hasModules = false;
                        for (int i = 0; i < cd.Modules.Length; i++)
                        {
                            if (cd.Modules[i].HasValue) { hasModules = true; break; }
                        }
                        if (!hasModules) toRemove.Add(cd);
                    }
                }

                // Destroy CargoShipV2 entities that hauled cargo to a now-absent ghost depot.
                // Detect by: entity is CargoShipV2 AND its AssignedDepot references
                // an entity that is either destroyed or missing.
                foreach (IEntity e in m_entities.GetAllEntitiesOfType<IEntity>())
                {
                    // Ships are checked after depots are chosen but before any removal, so a ship
                    // whose depot is removed in this same pass is not caught until the next
                    // Initialize.
                    if (e is CargoShipV2 ship && !ship.IsDestroyed)
                    {
                        var depot = ship.AssignedDepot.ValueOrNull;
                        if (depot == null || depot.IsDestroyed)
                        {
                            toRemove.Add(ship);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A scan failure keeps whatever was already collected, so a partial list is still
                // removed below.
                UnityEngine.Debug.Log("[WG++] CleanupLeftoverGhosts scan EXCEPTION: " + ex.Message);
            }

            foreach (IEntity dep in toRemove)
            {
                try
                {
                    // Each removal has its own try, so one failing entity does not stop the rest.
                    em.RemoveAndDestroyEntityNoChecks(dep, EntityRemoveReason.Remove);
                }
                catch (Exception ex)
                {
                    UnityEngine.Debug.Log("[WG++] Cleanup #" + dep.Id.Value + " EXCEPTION: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Extra arguments are ignored; only the entities manager is used.
        /// </summary>
        public static void Initialize(object _eb, object _csf, object _protosDb, IEntitiesManager entities)
        {
            Initialize(entities);
        }

        public static void Reset() { Current = null; }

        /// <summary>
        /// Always false, so the depot view postfix never hides anything.
        /// </summary>
        public static bool IsGhost(IEntity entity) { return false; }

        public void EnsureGhostFor(Shipyard tradeShipyard)
        {
            // No-op: no separate ghost entity anymore
        }

        public bool IsShipBusy()
        {
            // Any tracked ship, in any phase including ReturningHome, counts as busy until Tick
            // drops it.
            if (m_shipStates.Count > 0) return true;
            // Also refuse if the vanilla battleship is in temporary AtWorld
            // state (e.g. from a vanilla quest arrival). Without this check
            // the bank panel button would queue a ship we can't steer.
            try
            {
                // Scans every entity on each call; the first live BattleShip found is the one
                // steered.
                var ship = FindBattleShip();
                if (ship != null && ship.IsAtWorld)
                    return true;
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.Log("[WG++] IsShipBusy EXCEPTION: " + ex.Message);
            }
            return false;
        }

        private BattleShip FindBattleShip()
        {
            try
            {
                foreach (IEntity e in m_entities.GetAllEntitiesOfType<IEntity>())
                {
                    // Only the first non-destroyed BattleShip is used, so with several ships the
                    // others are never moved.
                    if (e is BattleShip bs && !bs.IsDestroyed) return bs;
                }
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.Log("[WG++] FindBattleShip EXCEPTION: " + ex.Message);
            }
            return null;
        }

        public void RequestArrival(Shipyard tradeShipyard, Action onArrived)
        {
            // Without an onLeftDock callback the ship goes back to its original dock instead of
            // out to sea.
            RequestArrival(tradeShipyard, onArrived, null, false);
        }

        public void RequestArrival(Shipyard tradeShipyard, Action onArrived, Action onLeftDock)
        {
            // Giving an onLeftDock callback makes the ship leave to the world after the trade
            // stop.
            RequestArrival(tradeShipyard, onArrived, onLeftDock, true);
        }

        public void RequestArrival(Shipyard tradeShipyard, Action onArrived, Action onLeftDock, bool leavesToWorld)
        {
            // Every early exit still runs both callbacks, arrival first, so callers never wait
            // forever.
            if (tradeShipyard == null)
            {
                if (onArrived != null) onArrived();
                if (onLeftDock != null) onLeftDock();
                return;
            }
            try
            {
                BattleShip bs = FindBattleShip();
                if (bs == null)
                {
                    UnityEngine.Debug.Log("[WG++] RequestArrival: no BattleShip found, fire callbacks instantly");
                    if (onArrived != null) onArrived();
                    if (onLeftDock != null) onLeftDock();
                    return;
                }

                // Already docked at the target: the trade completes at once with no trip and no
                // state entry.
                if (bs.IsDocked && bs.AssignedDock.HasValue && bs.AssignedDock.Value == tradeShipyard)
                {
                    if (onArrived != null) onArrived();
                    if (onLeftDock != null) onLeftDock();
                    return;
                }

                // Only one visit per ship at a time; a second request completes instantly instead
                // of queueing.
                if (m_shipStates.ContainsKey(bs.Id.Value))
                {
                    if (onArrived != null) onArrived();
                    if (onLeftDock != null) onLeftDock();
                    return;
                }

                // Capture whether the ship was at the world at push-button time.
                // Only "at world" places the ship in AtMapEdge state whose
                // physics jitter while parked; "docked at old port" has a
                // stable position and doesn't jitter. Decides whether the
                // pre-Assign reposition is needed below.
                bool wasAtWorld = bs.IsAtWorld;

                // OriginalDock may be null when the ship had no dock; then it is never sent back
                // and Tick stops tracking it once it reaches ReturningHome.
                ShipState state = new ShipState
                {
                    Ship = bs,
                    OriginalDock = bs.AssignedDock.ValueOrNull,
                    CurrentTradeTarget = tradeShipyard,
                    PendingOnArrived = onArrived,
                    PendingOnLeftDock = onLeftDock,
                    Phase = Phase.GoingToTrade,
                    TimeInPhase = 0f,
                    LeavesToWorld = leavesToWorld
                };
                // The flag is on only while AssignToNewShipyard runs, and finally clears it even
                // if that call throws.
                HomeShipyardTradeInspectorPatch.s_allowPrimaryOverride = true;
                try
                {
                    bs.AssignToNewShipyard(tradeShipyard);
                }
                finally
                {
                    HomeShipyardTradeInspectorPatch.s_allowPrimaryOverride = false;
                }
                // Stored once the assignment went through, so if it throws the catch fires the
                // callbacks with nothing tracked that could fire them a second time.
                m_shipStates[bs.Id.Value] = state;

                // Only do the SetAtHomeAtMapEdge reposition when the ship was
                // at the world — it sits stationary in AtMapEdge state and
                // physics drifts it into a corner over a few seconds, which
                // visibly desyncs the sprite from the logical position. When
                // the ship was docked at its old port, SetAtWorld() (called
                // at departure) handles positioning itself cleanly via the
                // RocketLogic vector — calling SetAtHomeAtMapEdge first would
                // corrupt RocketLogic and cause a visible drag-from-old-port
                // back to the new dock.
                if (wasAtWorld)
                {
                    try
                    {
                        bs.SetAtHomeAtMapEdge(
                            Mafi.Option<IDockEntity>.Create((IDockEntity)tradeShipyard));
                    }
                    catch (Exception ex)
                    {
                        UnityEngine.Debug.Log("[WG++] SetAtHomeAtMapEdge(trade) EXCEPTION: " + ex.Message);
                    }
                }

                try
                {
                    bs.NavigateToDock((IDockEntity)tradeShipyard);
                }
                catch (Exception ex)
                {
                    UnityEngine.Debug.Log("[WG++] NavigateToDock(trade) EXCEPTION: " + ex.Message);
                }
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.Log("[WG++] RequestArrival EXCEPTION: " + ex.Message + "\n" + ex.StackTrace);
                // Each callback is wrapped separately so a throwing onArrived still lets
                // onLeftDock run.
                try { if (onArrived != null) onArrived(); } catch { }
                try { if (onLeftDock != null) onLeftDock(); } catch { }
            }
        }

        public void RequestDeparture(Shipyard tradeShipyard)
        {
            // No callbacks; the ship still makes the round trip and then leaves to the world.
            RequestArrival(tradeShipyard, null, null, true);
        }

        public void Tick()
        {
            // Nothing tracked means no work, which keeps this cheap to call every update.
            if (m_shipStates.Count == 0) return;
            try
            {
                List<int> toRemove = null;
                foreach (KeyValuePair<int, ShipState> kv in m_shipStates)
                {
                    ShipState state = kv.Value;
                    if (state.Ship == null || state.Ship.IsDestroyed)
                    {
                        (toRemove ?? (toRemove = new List<int>())).Add(kv.Key);
                        continue;
                    }
                    // Each Tick adds a fixed 5, not elapsed time, so TRADE_DOCK_DURATION of 1 is
                    // passed after one Tick and WORLD_DURATION of 60 after 12 Ticks.
                    state.TimeInPhase += 5f;
                    AdvancePhase(state);
                    // Once the ship has left the trade dock and is docked back at
                    // its recorded OriginalDock, or is returning with no home dock left to
                    // reach, our job is done: stop tracking it.
                    if ((state.Phase != Phase.GoingToTrade
                        && state.Phase != Phase.AtTradeDock
                        && state.Ship.IsDocked
                        && state.Ship.AssignedDock.HasValue
                        && state.OriginalDock != null
                        && state.Ship.AssignedDock.Value == state.OriginalDock)
                        || (state.Phase == Phase.ReturningHome
                        && (state.OriginalDock == null || state.OriginalDock.IsDestroyed)))
                    {
                        (toRemove ?? (toRemove = new List<int>())).Add(kv.Key);
                    }
                }
                // Keys are removed after the loop because removing from a Dictionary while
                // enumerating it throws.
                if (toRemove != null)
                    foreach (int key in toRemove) m_shipStates.Remove(key);
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.Log("[WG++] TradePlayerShip.Tick EXCEPTION: " + ex.Message);
            }
        }

        private void AdvancePhase(ShipState state)
        {
            BattleShip bs = state.Ship;
            switch (state.Phase)
            {
                case Phase.GoingToTrade:
                    if (bs.IsDocked && bs.AssignedDock.HasValue && bs.AssignedDock.Value == state.CurrentTradeTarget)
                    {
                        // The callback is cleared before it runs so it fires at most once even if
                        // it throws or re-enters.
                        Action cb = state.PendingOnArrived;
                        state.PendingOnArrived = null;
                        try { if (cb != null) cb(); }
                        catch (Exception ex) { UnityEngine.Debug.Log("[WG++] OnArrived callback EXCEPTION: " + ex.Message); }
                        // Reached only once the ship reports docked at the trade target; until
                        // then it waits here with no time limit.
                        state.Phase = Phase.AtTradeDock;
                        state.TimeInPhase = 0f;
                    }
                    break;
                case Phase.AtTradeDock:
                    if (state.TimeInPhase >= TRADE_DOCK_DURATION)
                    {
                        if (state.LeavesToWorld)
                        {
                            bool left = false;
                            try { left = bs.TryLeaveToWorld(); }
                            catch (Exception ex) { UnityEngine.Debug.Log("[WG++] TryLeaveToWorld EXCEPTION: " + ex.Message); }
                            if (!left)
                            {
                                // When the normal departure fails the ship is still forced to the
                                // world so the phase can move on.
                                UnityEngine.Debug.Log("[WG++] TryLeaveToWorld returned false, falling back to SetAtWorld");
                                try { bs.SetAtWorld(); }
                                catch (Exception ex) { UnityEngine.Debug.Log("[WG++] SetAtWorld EXCEPTION: " + ex.Message); }
                            }
                            // The home dock is restored even though the ship is at sea, so its
                            // later return targets the right dock; a destroyed home leaves it
                            // assigned to the trade dock.
                            if (state.OriginalDock != null && !state.OriginalDock.IsDestroyed)
                            {
                                try { bs.AssignToNewShipyard(state.OriginalDock); }
                                catch (Exception ex) { UnityEngine.Debug.Log("[WG++] Restore primary EXCEPTION: " + ex.Message); }
                            }
                            Action onLeftDockNow = state.PendingOnLeftDock;
                            state.PendingOnLeftDock = null;
                            try { if (onLeftDockNow != null) onLeftDockNow(); }
                            catch (Exception ex) { UnityEngine.Debug.Log("[WG++] OnLeftDock callback EXCEPTION: " + ex.Message); }
                            // onLeftDock fires right after leaving, not when the ship is back
                            // home.
                            state.Phase = Phase.AtWorld;
                            state.TimeInPhase = 0f;
                        }
                        else
                        {
                            // Depart trade dock: return to old drydock.
                            if (state.OriginalDock != null && !state.OriginalDock.IsDestroyed)
                            {
                                try { bs.AssignToNewShipyard(state.OriginalDock); }
                                catch (Exception ex) { UnityEngine.Debug.Log("[WG++] Restore primary EXCEPTION: " + ex.Message); }
                                // Trigger departure: ship navigates from current position back to home dock
                                try { bs.NavigateToDock((IDockEntity)state.OriginalDock); }
                                catch (Exception ex) { UnityEngine.Debug.Log("[WG++] NavigateToDock(home after delivery) EXCEPTION: " + ex.Message); }
                            }
                            Action onLeftDockNow = state.PendingOnLeftDock;
                            state.PendingOnLeftDock = null;
                            try { if (onLeftDockNow != null) onLeftDockNow(); }
                            catch (Exception ex) { UnityEngine.Debug.Log("[WG++] OnLeftDock callback EXCEPTION: " + ex.Message); }
                            // ReturningHome does nothing itself; Tick drops the state once the
                            // ship is docked at OriginalDock.
                            state.Phase = Phase.ReturningHome;
                            state.TimeInPhase = 0f;
                        }
                    }
                    break;
                case Phase.AtWorld:
                    if (state.TimeInPhase >= WORLD_DURATION)
                    {
                        if (state.OriginalDock != null && !state.OriginalDock.IsDestroyed)
                        {
                            try { bs.AssignToNewShipyard(state.OriginalDock); }
                            catch (Exception ex) { UnityEngine.Debug.Log("[WG++] Return AssignToNewShipyard EXCEPTION: " + ex.Message); }
                            // Unlike the first trip, the return always repositions to the map
                            // edge, since the ship is at the world here.
                            try { bs.SetAtHomeAtMapEdge(Mafi.Option<IDockEntity>.Create((IDockEntity)state.OriginalDock)); }
                            catch (Exception ex) { UnityEngine.Debug.Log("[WG++] SetAtHomeAtMapEdge EXCEPTION: " + ex.Message); }
                            try { bs.NavigateToDock((IDockEntity)state.OriginalDock); }
                            catch (Exception ex) { UnityEngine.Debug.Log("[WG++] Return NavigateToDock EXCEPTION: " + ex.Message); }
                        }
                        // Moves on even if the home dock is gone; without OriginalDock Tick then
                        // drops the state.
                        state.Phase = Phase.ReturningHome;
                        state.TimeInPhase = 0f;
                    }
                    break;
                case Phase.ReturningHome:
                    break;
            }
        }

        /// <summary>
        /// Creates a state with only Ship set and Phase at its default, GoingToTrade.
        /// </summary>
        private ShipState GetOrCreateState(BattleShip ship)
        {
            ShipState state;
            if (m_shipStates.TryGetValue(ship.Id.Value, out state)) return state;
            state = new ShipState { Ship = ship };
            m_shipStates[ship.Id.Value] = state;
            return state;
        }

        private class ShipState
        {
            public BattleShip Ship;
            public Shipyard OriginalDock;
            public Shipyard CurrentTradeTarget;
            public Action PendingOnArrived;
            public Action PendingOnLeftDock;
            public Phase Phase;
            public float TimeInPhase;
            public bool LeavesToWorld;
        }

        private enum Phase
        {
            GoingToTrade,
            AtTradeDock,
            AtWorld,
            ReturningHome,
        }
    }
}
