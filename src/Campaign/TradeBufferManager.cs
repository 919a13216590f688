using System;
using System.Collections.Generic;
using Mafi;
using Mafi.Core.Buildings.Shipyard;
using Mafi.Core.Entities.Static;
using Mafi.Core.Products;
using Mafi.Core.Simulation;
using Mafi.Core.Vehicles;
using Mafi.Serialization;
using UnityEngine;

namespace WorldGenPP.Campaign
{
    /// <summary>
    /// Hooks shipyard cargo buffers into the vanilla logistics system: a lorry delivers
    /// products until the buffer reaches the requested target quantity.
    ///
    /// Before registering a buffer as an input buffer it is first unregistered, so that
    /// only one registration of the buffer exists in the registry.
    /// </summary>
    public static class TradeBufferManager
    {
        // EntityId → (ProductId → target quantity of the buffer). Each product has its own target.
        private static readonly Dictionary<int, Dictionary<string, int>> s_targets =
            new Dictionary<int, Dictionary<string, int>>();
        // buffers we have registered: IProductBuffer → (entityId, productId) for the provider's lookup.
        private static readonly Dictionary<IProductBuffer, BufferKey> s_bufferKeys =
            new Dictionary<IProductBuffer, BufferKey>();
        /// <summary>
        /// Buffers already registered with our provider. Registration runs at most once per buffer
        /// until Reset.
        /// </summary>
        private static readonly HashSet<IProductBuffer> s_promoted = new HashSet<IProductBuffer>();
        // reflection cache
        private static System.Reflection.FieldInfo s_registryField;
        private static System.Reflection.FieldInfo s_cargoDictField;
        private static System.Reflection.MethodInfo s_getOrCreateCargoBufferForMethod;
        // Shared stateless provider instance.
        private static readonly TradeImportPriorityProvider s_priorityProvider = new TradeImportPriorityProvider();

        /// <summary>
        /// Clears only this class's bookkeeping; registered buffers stay in the registry, and the
        /// provider then returns Ignore for them because s_bufferKeys is empty.
        /// </summary>
        public static void Reset()
        {
            s_targets.Clear();
            s_bufferKeys.Clear();
            s_promoted.Clear();
        }

        /// <summary>
        /// Increases the shipyard trade buffer target for this product by `addCapacity`
        /// and registers the buffer as an import target. We add to the existing target (instead of
        /// replacing it), so several orders for one product accumulate.
        /// </summary>
        public static bool RequestDelivery(
            Shipyard shipyard, ProductProto product, int addCapacity)
        {
            // A non-positive capacity is rejected, so this path never lowers a target.
            if (shipyard == null || product == null || addCapacity <= 0)
                return false;
            try
            {
                var registry = GetRegistry(shipyard);
                if (registry == null)
                {
                    Debug.Log("[WG++] Trade: registry not found on shipyard");
                    return false;
                }

                var buffer = GetOrCreateCargoBuffer(shipyard, product);
                if (buffer == null)
                {
                    Debug.Log("[WG++] Trade: could not resolve cargo buffer for " + product.Id.Value);
                    return false;
                }

                int entityId = shipyard.Id.Value;
                string productId = product.Id.Value;
                if (!s_targets.TryGetValue(entityId, out var perProduct))
                {
                    perProduct = new Dictionary<string, int>();
                    s_targets[entityId] = perProduct;
                }
                int prev = perProduct.TryGetValue(productId, out var p) ? p : 0;
                int current = buffer.Quantity.Value;
                // The new target is max(prev, current) + addCapacity: prev (previously stored
                // target) can be stale if items were consumed after the previous delivery,
                // so we take at least the current quantity as the baseline.
                int newTarget = Math.Max(prev, current) + addCapacity;
                perProduct[productId] = newTarget;
                // Overwritten on each call; a buffer always maps back to the entity and product it
                // was fetched for.
                s_bufferKeys[buffer] = new BufferKey { EntityId = entityId, ProductId = productId };

                // Registration once per buffer:
                //   1. TryUnregisterInputBuffer — remove the buffer from the registry
                //      (destroy:false → keep the buffer's contents).
                //   2. TryRegisterInputBuffer — register it with our provider.
                if (!s_promoted.Contains(buffer))
                {
                    // A failed unregister is only logged; registration is attempted anyway.
                    try { registry.TryUnregisterInputBuffer(buffer, destroy: false); }
                    catch (Exception ex) { Debug.Log("[WG++] Trade: pre-promote unregister EXCEPTION: " + ex.Message); }
                    bool ok = registry.TryRegisterInputBuffer(
                        shipyard, buffer, s_priorityProvider, lockBuffer: false,
                        extractFromBuffer: false, movableFarAway: false, isInventory: false);
                    if (!ok)
                    {
                        Debug.Log("[WG++] Trade: TryRegisterInputBuffer returned false for " + productId);
                        // The raised target stays stored and the buffer is not marked promoted, so
                        // the next call retries registration and adds its capacity on top.
                        return false;
                    }
                    s_promoted.Add(buffer);
                }
                return true;
            }
            catch (Exception ex)
            {
                Debug.Log("[WG++] Trade.RequestDelivery EXCEPTION: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Reads the current shipyard cargo for all products with an active trade target
        /// (not yet met) and their target capacities. Targets that are met are forgotten.
        /// Shipyard's m_cargo dictionary is private — read via reflection.
        /// </summary>
        public static List<KeyValuePair<string, int>> ReadCurrentWithCapacity(
            Shipyard shipyard, out Dictionary<string, int> capacities)
        {
            capacities = new Dictionary<string, int>();
            var result = new List<KeyValuePair<string, int>>();
            if (shipyard == null) return result;
            try
            {
                int entityId = shipyard.Id.Value;
                if (!s_targets.TryGetValue(entityId, out var perProduct))
                    return result;

                System.Collections.IEnumerable enumerable = TryGetCargoBufferEnumerable(shipyard);
                var byProduct = new Dictionary<string, IProductBuffer>();
                if (enumerable != null)
                    foreach (var entry in enumerable)
                        if (entry is IProductBuffer buf && buf.Product != null)
                            byProduct[buf.Product.Id.Value] = buf;

                List<string> done = null;
                foreach (var kvp in perProduct)
                {
                    int target = kvp.Value;
                    // A product with a target but no buffer counts as 0, so its target stays open.
                    int cur = byProduct.TryGetValue(kvp.Key, out var buf) ? buf.Quantity.Value : 0;
                    // Removal is deferred until after the loop, since removing from perProduct
                    // while enumerating it would throw.
                    if (cur >= target)
                    {
                        (done ?? (done = new List<string>())).Add(kvp.Key);
                        continue;
                    }
                    result.Add(new KeyValuePair<string, int>(kvp.Key, cur));
                    capacities[kvp.Key] = target;
                }
                // fulfilled targets → forget
                if (done != null)
                {
                    foreach (string key in done) perProduct.Remove(key);
                    // Dropping the empty inner map lets later reads for this shipyard return
                    // early.
                    if (perProduct.Count == 0) s_targets.Remove(entityId);
                }
            }
            catch (Exception ex)
            {
                Debug.Log("[WG++] Trade.ReadCurrentWithCapacity EXCEPTION: " + ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Called when the delivery timer fires: forgets all targets of the shipyard.
        /// </summary>
        public static void OnTimerFired(Shipyard shipyard)
        {
            if (shipyard == null) return;
            int entityId = shipyard.Id.Value;
            if (s_targets.ContainsKey(entityId))
                s_targets.Remove(entityId);
        }

        /// <summary>
        /// Registry with registered buffers — reflection on the private field
        /// (if the field is renamed, returns null and the imports don't happen).
        /// </summary>
        private static IVehicleBuffersRegistry GetRegistry(Shipyard shipyard)
        {
            try
            {
                if (s_registryField == null)
                    s_registryField = typeof(Shipyard).GetField(
                        "m_vehicleBuffersRegistry",
                        System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                // A field that is not found stays null, and the lookup is retried on every call.
                return s_registryField?.GetValue(shipyard) as IVehicleBuffersRegistry;
            }
            catch (Exception ex)
            {
                Debug.Log("[WG++] Trade.GetRegistry EXCEPTION: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// getOrCreateCargoBufferFor — private method in Shipyard, called via reflection.
        /// </summary>
        private static IProductBuffer GetOrCreateCargoBuffer(Shipyard shipyard, ProductProto product)
        {
            try
            {
                if (s_getOrCreateCargoBufferForMethod == null)
                    s_getOrCreateCargoBufferForMethod = typeof(Shipyard).GetMethod(
                        "getOrCreateCargoBufferFor",
                        System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                if (s_getOrCreateCargoBufferForMethod == null) return null;
                // Any non-IProductBuffer result becomes null, which the caller treats as failure.
                return s_getOrCreateCargoBufferForMethod.Invoke(shipyard, new object[] { product }) as IProductBuffer;
            }
            catch (Exception ex)
            {
                Debug.Log("[WG++] Trade.GetOrCreateCargoBuffer EXCEPTION: " + ex.Message);
                return null;
            }
        }

        private static System.Collections.IEnumerable TryGetCargoBufferEnumerable(Shipyard shipyard)
        {
            try
            {
                if (s_cargoDictField == null)
                    s_cargoDictField = typeof(Shipyard).GetField(
                        "m_cargo",
                        System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                object dictObj = s_cargoDictField?.GetValue(shipyard);
                if (dictObj == null) return null;
                var valuesProp = dictObj.GetType().GetProperty("Values");
                // Reads Values by reflection, so the dictionary's key and value types need not be
                // known here.
                return valuesProp?.GetValue(dictObj) as System.Collections.IEnumerable;
            }
            catch (Exception ex)
            {
                Debug.Log("[WG++] Trade.TryGetCargoBufferEnumerable EXCEPTION: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// IInputBufferPriorityProvider: tells lorries that our buffer has space up to target.
        /// </summary>
        [Mafi.Serialization.ManuallyWrittenSerialization]
        public sealed class TradeImportPriorityProvider : IInputBufferPriorityProvider
        {
            /// <summary>
            /// s_targets and s_bufferKeys live only in memory and the provider serializes no data.
            /// After a load, every buffer gets Ignore until RequestDelivery adds it again.
            /// </summary>
            public BufferStrategy GetInputPriority(IProductBuffer buffer, Mafi.Quantity pendingQuantity)
            {
                if (buffer == null)
                    return BufferStrategy.Ignore;
                // Buffers not recorded by RequestDelivery get Ignore, even when they are
                // registered with this provider.
                if (!s_bufferKeys.TryGetValue(buffer, out var key))
                    return BufferStrategy.Ignore;
                if (!s_targets.TryGetValue(key.EntityId, out var perProduct))
                    return BufferStrategy.Ignore;
                if (!perProduct.TryGetValue(key.ProductId, out int target))
                    return BufferStrategy.Ignore;

                int current = buffer.Quantity.Value;
                // Pending quantity is already on its way, so it counts toward the target. Example:
                // target 150, current 40, pending 30 leaves 80 to request.
                int remaining = target - current - pendingQuantity.Value;
                // The target is not removed here; only ReadCurrentWithCapacity forgets met
                // targets.
                if (remaining <= 0) return BufferStrategy.Ignore;

                // Buffer is below the desired level — lorry delivers up to target.
                return new BufferStrategy(
                    8,
                    new Mafi.Quantity(remaining));
            }

            // Stateless provider; no instance data to write.
            public static void Serialize(
                TradeImportPriorityProvider value,
                Mafi.Serialization.BlobWriter writer)
            {
                // Uses the two-step pattern of class start plus queued data; the data step writes
                // nothing because the provider has no fields.
                if (!writer.TryStartClassSerialization(value)) return;
                writer.EnqueueDataSerialization(value, s_serializeDataDelayedAction);
            }

            public static TradeImportPriorityProvider Deserialize(Mafi.Serialization.BlobReader reader)
            {
                TradeImportPriorityProvider value;
                if (!reader.TryStartClassDeserialization<TradeImportPriorityProvider>(out value))
                    return value;
                reader.EnqueueDataDeserialization(value, s_deserializeDataDelayedAction);
                return value;
            }

            private static readonly System.Action<object, Mafi.Serialization.BlobWriter> s_serializeDataDelayedAction =
                (obj, writer) => ((TradeImportPriorityProvider)obj).SerializeData(writer);
            private static readonly System.Action<object, Mafi.Serialization.BlobReader> s_deserializeDataDelayedAction =
                (obj, reader) => ((TradeImportPriorityProvider)obj).DeserializeData(reader);

            private void SerializeData(Mafi.Serialization.BlobWriter writer) { /* stateless — no-op */ }

            private void DeserializeData(Mafi.Serialization.BlobReader reader) { /* stateless — no-op */ }
        }

        private struct BufferKey
        {
            public int EntityId;
            public string ProductId;
        }
    }
}
