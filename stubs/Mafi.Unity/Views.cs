// Stand-in for the host game (entity views and model factories), written from the mod's call sites.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Mafi.Core.Buildings.Cargo;
using Mafi.Core.Entities;
using Mafi.Unity.Buildings;
using UnityEngine;

namespace Mafi.Unity.Ecs
{
    // Keeps one view (a MonoBehaviour on its own GameObject) for each entity that has one: cargo depots.
    public sealed class EntityViewsManager : IDisposable
    {
        readonly EntitiesManager m_entities;
        readonly Dictionary<IEntity, MonoBehaviour> m_views = new Dictionary<IEntity, MonoBehaviour>();
        public EntityViewsManager(EntitiesManager entities)
        {
            m_entities = entities;
            foreach (var e in entities.GetAllEntitiesOfType<IEntity>()) onAdded(e);
            entities.EntityAdded += onAdded;
            entities.EntityRemoved += onRemoved;
        }

        public MonoBehaviour GetViewOrNull(IEntity entity) => m_views.TryGetValue(entity, out var v) ? v : null;

        void onAdded(IEntity entity)
        {
            if (entity is not CargoDepot depot || m_views.ContainsKey(entity)) return;
            var view = new GameObject("CargoDepot " + entity.Id).AddComponent<CargoDepotMb>();
            m_views[entity] = view;
            view.Initialize(depot);
        }

        void onRemoved(IEntity entity)
        {
            if (!m_views.Remove(entity, out var view)) return;
            UnityEngine.Object.Destroy(view.gameObject);
        }

        public void Dispose()
        {
            m_entities.EntityAdded -= onAdded;
            m_entities.EntityRemoved -= onRemoved;
            foreach (var v in m_views.Values) UnityEngine.Object.Destroy(v.gameObject);
            m_views.Clear();
        }
    }
}

namespace Mafi.Unity.Buildings
{
    public class CargoDepotMb : MonoBehaviour
    {
        public IEntity Entity { get; private set; }

        /// <summary>
        /// Only the depot is recorded. No model or other visuals are built for it here.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Initialize(CargoDepot depot) => Entity = depot;
    }
}

namespace Mafi.Unity.Entities.Static
{
    /// <summary>
    /// These factories only keep the assets database they are given and build no models.
    /// </summary>
    public class LayoutEntityModelFactory { public AssetsDb AssetsDb { get; } public LayoutEntityModelFactory(AssetsDb assetsDb) => AssetsDb = assetsDb; }
}

namespace Mafi.Unity.Ports.Io
{
    public class IoPortModelFactory { public AssetsDb AssetsDb { get; } public IoPortModelFactory(AssetsDb assetsDb) => AssetsDb = assetsDb; }
}

namespace Mafi.Unity.Factory.Transports
{
    public class TransportModelFactory { public AssetsDb AssetsDb { get; } public TransportModelFactory(AssetsDb assetsDb) => AssetsDb = assetsDb; }
}
