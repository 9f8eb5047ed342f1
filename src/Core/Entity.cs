/*
 * Gives every spell and trap one lifecycle on the game's fixed-point updater. Spawn builds the
 * object and registers it. Each sim tick ages it by scaled time and calls the subclass Tick, and
 * an expired or killed object leaves through Despawn. The static list All holds live instances:
 * Awake adds to it, while Despawn, OnDestroy and OnDestroyUpdatable remove from it, and the static
 * Collect, Count and Cap queries read it and skip destroyed entries. Subclasses do their setup in
 * OnSpawned, because owner and tint are written only after Awake has run.
 */
using System;
using System.Collections.Generic;
using BoplFixedMath;
using UnityEngine;

namespace Mayhem.Core
{
    /// <summary>
    /// Base for every spell and trap: an object that lives for a while, ticks with
    /// the game clock and is removed through one path, so all of them share the
    /// same lifecycle rules.
    /// </summary>
    public abstract class Entity : MonoUpdatable
    {
        /// <summary>
        /// Kept in creation order, since Awake appends to it; Cap relies on this to remove the
        /// oldest objects first. ResetForNewLevel empties it without despawning anything.
        /// </summary>
        public static readonly List<Entity> All = new List<Entity>();

        public int OwnerId;
        public Color Tint = Color.white;

        public FixTransform Ft { get; private set; }
        /// <summary>
        /// Advanced only in UpdateSim, by the time-scaled dt, and never while time is stopped.
        /// </summary>
        public Fix Age { get; private set; }
        /// <summary>
        /// Zero or negative means the object never expires on its own. Example: a Lifetime of 2
        /// with a dt of 0.5 per tick expires on the fourth tick, when Age reaches 2.
        /// </summary>
        public Fix Lifetime;
        public Vec2 Velocity;

        protected abstract void Tick(Fix dt);

        public Vec2 Position
        {
            get => Ft.position;
            set => Ft.position = value;
        }

        public virtual bool Movable => false;
        /// <summary>
        /// Defaults to whatever Movable returns, so overriding Movable also changes this unless
        /// Interactable is overridden too.
        /// </summary>
        public virtual bool Interactable => Movable;
        public virtual Fix Radius => Fix.One;

        protected virtual void Awake()
        {
            // Updatables that are not registered never tick.
            Updater.RegisterUpdatable(this);
            // Spawn adds the FixTransform before the subclass component, so it is already present
            // when this Awake runs inside AddComponent.
            Ft = GetComponent<FixTransform>();
            Entity.All.Add(this);
        }

        public override void Init() { }

        /// <summary>
        /// Sealed so that subclasses put their per-tick work in Tick and cannot bypass the
        /// destroyed, time-stop and lifetime checks.
        /// </summary>
        public sealed override void UpdateSim(Fix simDeltaTime)
        {
            // A destroyed object may still receive this update; it must not act any more.
            if (IsDestroyed)
                return;

            // While time is stopped, ages and lifetimes do not advance.
            if (GameTime.IsTimeStopped())
            {
                OnTimeStopped();
                return;
            }

            // Scaling by PlayerTimeScale keeps these objects in step with player slow-downs; Tick
            // receives the same scaled dt that Age gained.
            Fix dt = simDeltaTime * GameTime.PlayerTimeScale;
            Age += dt;
            Tick(dt);

            // Tick may have despawned the object itself; checking again keeps Expire from running
            // on it.
            if (IsDestroyed)
                return;

            if (Lifetime > Fix.Zero && Age >= Lifetime)
                Expire();
        }

        protected virtual void OnTimeStopped() { }

        /// <summary>
        /// By default the object is removed as soon as its lifetime runs out; overrides may react
        /// differently.
        /// </summary>
        protected virtual void Expire() => Despawn();

        /// <summary>
        /// Removes the object: runs OnDespawn, drops it from the lookup list and destroys it.
        /// </summary>
        public void Despawn()
        {
            // Makes any second call a no-op, so Expire, Cap and subclass code can all ask to
            // despawn the same object.
            if (IsDestroyed)
                return;

            // If OnDespawn throws, the error is logged and the object is still removed and
            // destroyed.
            try { OnDespawn(); }
            catch (Exception e) { Plugin.Log.LogError($"{GetType().Name}.OnDespawn failed: {e}"); }

            Entity.All.Remove(this);
            Updater.DestroyFix(gameObject);
        }

        /// <summary>
        /// Runs on the object while it is still alive, right before it is destroyed.
        /// </summary>
        protected virtual void OnDespawn() { }

        /// <summary>
        /// Both destroy paths also remove the object, so it leaves All even when it is destroyed
        /// without Despawn; List.Remove does nothing if the entry is already gone.
        /// </summary>
        public override void OnDestroyUpdatable() => All.Remove(this);
        private void OnDestroy() => All.Remove(this);

        /// <summary>
        /// Looked up by OwnerId on every access rather than stored.
        /// </summary>
        public Player Owner => PlayerHandler.Get().GetPlayer(OwnerId);

        /// <summary>
        /// Create one of these at a position, on the effect layer, registered with the updater.
        /// </summary>
        public static T Spawn<T>(Vec2 position, int ownerId, Color tint) where T : Entity
        {
            // End is in a finally block so a throw cannot leave the prefab registration open.
            Updater.BeginRegisterPrefab();
            T e;
            try
            {
                var go = new GameObject($"Mayhem.{typeof(T).Name}") { layer = Constants.effectLayer };
                var ft = go.AddComponent<FixTransform>();
                ft.position = position;
                ft.rotation = Fix.Zero;
                ft.startScale = Vector3.one;
                go.transform.position = (Vector3)position;
                // AddComponent runs Awake right away, before OwnerId and Tint are set below, which
                // is why that setup belongs in OnSpawned.
                e = go.AddComponent<T>();
                e.HierarchyNumber = 1;
                e.OwnerId = ownerId;
                e.Tint = tint;
            }
            finally { Updater.EndRegisterPrefab(); }
            // Called after EndRegisterPrefab, outside the try, so a throw here cannot leave the
            // prefab registration open.
            e.OnSpawned();
            return e;
        }

        /// <summary>
        /// Runs once the object has been created and its owner, tint and position are set.
        /// </summary>
        protected virtual void OnSpawned() { }

        /// <summary>
        /// Forgets every tracked object at the start of a new level.
        /// </summary>
        public static void ResetForNewLevel() => All.Clear();

        public static void Collect<T>(List<T> into) where T : Entity
        {
            // The list is cleared first, so callers can reuse one buffer across ticks.
            into.Clear();
            for (int i = 0; i < All.Count; i++)
                if (All[i] is T t && !t.IsDestroyed)
                    into.Add(t);
        }

        public static int Count<T>(int ownerId) where T : Entity
        {
            int n = 0;
            for (int i = 0; i < All.Count; i++)
                if (All[i] is T t && !t.IsDestroyed && t.OwnerId == ownerId) n++;
            return n;
        }

        /// <summary>
        /// Despawns the owner's oldest objects of type T until at most keep remain. Example: with
        /// five owned and keep set to 3, the first two found in All are despawned.
        /// </summary>
        public static void Cap<T>(int ownerId, int keep = 0) where T : Entity
        {
            int n = Count<T>(ownerId);
            for (int i = 0; i < All.Count && n > keep; i++)
                if (All[i] is T t && !t.IsDestroyed && t.OwnerId == ownerId)
                {
                    t.Despawn();
                    n--;
                    // Despawn removes the entry from All, so the next entry slides into index i;
                    // stepping back keeps that entry from being skipped.
                    i--;
                }
        }
    }
}
