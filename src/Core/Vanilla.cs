/*
 * Finds the game's own platform and explosion prefabs among loaded assets, caches them, and uses
 * them to spawn explosions and resized, tinted platforms, and to remove platforms again. Each
 * prefab is looked up on first use through a component that holds a reference to it. Each spawn
 * method returns false or null when its prefab cannot be found, so callers must handle that.
 */
using UnityEngine;

namespace Mayhem.Core
{
    public static class Vanilla
    {
        private static StickyRoundedRectangle platformPrefab;
        private static Explosion explosionPrefab;

        /// <summary>
        /// Returns the first live T whose GameObject belongs to no valid scene, which picks prefab
        /// assets over instances placed in the level; returns null when there is none.
        /// </summary>
        private static T FindAsset<T>() where T : Component
        {
            foreach (var c in Resources.FindObjectsOfTypeAll<T>())
            {
                if (c != null && !c.gameObject.scene.IsValid()) return c;
            }
            return null;
        }

        public static StickyRoundedRectangle PlatformPrefab
        {
            get
            {
                // Unity's null check is also true for a destroyed object, so a cached prefab that
                // was unloaded triggers a fresh search.
                if (platformPrefab == null)
                {
                    var t = FindAsset<PlatformTransform>();
                    platformPrefab = t != null ? t.platformPrefab : null;
                }
                return platformPrefab;
            }
        }

        public static Explosion ExplosionPrefab
        {
            get
            {
                if (explosionPrefab == null)
                {
                    var g = FindAsset<GrenadeExplode>();
                    explosionPrefab = g != null ? g.explosion : null;
                }
                return explosionPrefab;
            }
        }

        /// <summary>Spawns the game's own grenade explosion at pos, scaled and owned by ownerId.</summary>
        public static bool Explode(Vec2 pos, int ownerId, BoplFixedMath.Fix scale)
        {
            var prefab = ExplosionPrefab;
            if (prefab == null) return false;
            var boom = FixTransform.InstantiateFixed(prefab, pos);
            var col = boom.GetComponent<IPhysicsCollider>();
            // A prefab with no IPhysicsCollider keeps its own size; ownership is still set.
            if (col != null) col.Scale = scale;
            boom.PlayerOwnerId = ownerId;
            return true;
        }

        /// <summary>Spawns a copy of the game's own platform prefab, resized and tinted.</summary>
        public static StickyRoundedRectangle SpawnPlatform(Vec2 pos, BoplFixedMath.Fix halfWidth,
                                                           BoplFixedMath.Fix halfHeight, BoplFixedMath.Fix bevel,
                                                           Color color)
        {
            var prefab = PlatformPrefab;
            if (prefab == null) return null;
            var plat = FixTransform.InstantiateFixed(prefab, pos);
            // The rounded rect's scale is reset to one and its physics initialised before
            // ResizePlatform sets the final half extents and bevel.
            plat.rr.Scale = BoplFixedMath.Fix.One;
            var resize = plat.GetComponent<ResizablePlatform>();
            plat.GetComponent<DPhysicsRoundedRect>().ManualInit();
            var sr = plat.GetComponent<SpriteRenderer>();
            if (sr != null) sr.color = color;
            if (resize != null) resize.ResizePlatform(halfHeight, halfWidth, bevel, true);
            var av = plat.GetComponent<AnimateVelocity>();
            if (av != null)
            {
                av.Initialize(pos, BoplFixedMath.Fix.Zero);
                // A platform created during sudden death must die with everything else.
                if (GameSessionHandler.SuddenDeathInProgress)
                    av.ActivateSuddenDeath(true, GameSessionHandler.SuddenDeathTimeStamp);
            }
            return plat;
        }

        public static void RemovePlatform(StickyRoundedRectangle rect)
        {
            // Null or already destroyed platforms are ignored; otherwise the ResizablePlatform's
            // own removal is used when present, with a direct fixed-update destroy as the
            // fallback.
            if (rect == null || rect.IsDestroyed) return;
            var resize = rect.GetComponent<ResizablePlatform>();
            if (resize != null) resize.RemovePlatform();
            else Updater.DestroyFix(rect.gameObject);
        }
    }
}
