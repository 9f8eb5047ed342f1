/*
 * Wraps the deterministic physics world in one value type, Thing, so abilities can find and affect
 * players, projectiles, boulders, platforms, black holes and mod entities through one set of
 * calls. Query casts a circle in DetPhysics on the layers that the requested kinds map to and runs
 * each hit through Classify. It then drops duplicates and appends mod entities from Entity.All
 * by distance. Players and FindPlayer instead scan every box and circle. The velocity, nudge,
 * teleport and ownership helpers switch on Thing.Kind to write to the component that each kind
 * moves by. The hit buffer, the seen list and the player scratch list are static and shared.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Mayhem.Core
{
    /// <summary>One simulated object. Cheap struct; reacquire per frame rather than caching across ticks.</summary>
    public struct Thing
    {
        public Kind Kind;              // Player, ModEntity, Projectile, Boulder, Affector or Platform
        public FixTransform Ft;
        public IPhysicsCollider Col;     // null for ModEntity
        public BoplBody Body;            // only for projectiles, boulders and platforms
        public PlayerBody PBody;         // only for players
        public PlayerPhysics PPhys;      // only for players
        public BlackHole Hole;           // only for affectors
        public Entity Mod;               // only for ModEntity
        public int PlayerId;             // owning player, or Constants.ENVIRONMENTAL_PLAYER_ID
        public int Key;                  // instanceId, stable identity across frames
        /// <summary>
        /// Module entities use their own liveness check; everything else needs a live transform
        /// and, when a collider is present, one that is not destroyed.
        /// </summary>
        public bool Valid
        {
            get
            {
                if (Kind == Kind.ModEntity) return Alive.Is(Mod);
                return Alive.Is(Ft) && (Col == null || !Col.IsDestroyed);
            }
        }
        public Vec2 Position { get { return Kind == Kind.ModEntity ? Mod.Position : Ft.position; } }
    }

    /// <summary>Queries the deterministic physics world: players, projectiles, boulders, platforms, blackholes.
    /// Everything here rides DetPhysics.</summary>
    public static class World
    {
        /// <summary>
        /// These defaults hold until ResolveLayers first runs, so reading the properties before any
        /// query or Classify call returns the defaults.
        /// </summary>
        public static int PlayerLayer { get; private set; } = 8;
        public static int ProjectileLayer { get; private set; } = 9;
        public static int ItemLayer { get; private set; } = 10;
        public static int WallLayer { get; private set; } = 11;
        public static int ExplosionLayer { get; private set; } = 18;
        public static int AffectorLayer { get; private set; } = 23;
        public static int OrbLayer { get; private set; } = 26;

        /// <summary>
        /// Because these buffers are shared, results from Query and Players are valid only until
        /// the next call, and the two must not run nested, since both clear seen.
        /// </summary>
        private static PhysicsParent[] hitBuffer = new PhysicsParent[512];
        private static readonly List<int> seen = new List<int>(256);
        private static readonly List<Thing> playerScratch = new List<Thing>(16);

        private static bool layersResolved;
        private static void ResolveLayers()
        {
            if (layersResolved) return;
            // The flag is set before the lookups, so resolution happens only once even if a name
            // is missing.
            layersResolved = true;
            PlayerLayer = Layer("Player", 8);
            ProjectileLayer = Layer("Projectile", 9);
            ItemLayer = Layer("item", 10);
            WallLayer = Layer("wall", 11);
            ExplosionLayer = Layer("Explosion", 18);
            AffectorLayer = Layer("RigidBodyAffector", 23);
            OrbLayer = Layer("orb", 26);
        }

        private static int Layer(string name, int fallback)
        {
            // NameToLayer returns -1 for an unknown name, in which case the fallback index is
            // kept.
            int i = LayerMask.NameToLayer(name);
            return i < 0 ? fallback : i;
        }

        private static int MaskFor(Kind kinds)
        {
            ResolveLayers();
            int m = 0;
            // With default layers, Kind.Player alone gives 1 << 8 = 256. Kind.ModEntity
            // contributes no bits, so a request for mod entities only yields 0 and skips the
            // physics cast.
            if ((kinds & Kind.Player) != 0) m |= 1 << PlayerLayer;
            if ((kinds & Kind.Projectile) != 0) m |= (1 << ProjectileLayer) | (1 << ItemLayer) | (1 << OrbLayer);
            // Boulders and platforms share the wall layer, so asking for either brings back both;
            // Query filters by kind afterwards.
            if ((kinds & (Kind.Boulder | Kind.Platform)) != 0) m |= 1 << WallLayer;
            if ((kinds & Kind.Affector) != 0) m |= 1 << AffectorLayer;
            return m;
        }

        /// <summary>Classify one physics result. Boulders and platforms both live on the wall layer;
        /// the tag is what tells them apart.</summary>
        public static bool Classify(PhysicsParent pp, out Thing t)
        {
            ResolveLayers();
            t = new Thing();
            FixTransform ft = pp.fixTrans;
            // Dead transforms and missing or destroyed colliders are rejected before any layer
            // check.
            if (!Alive.Is(ft) || pp.monobehaviourCollider == null || pp.monobehaviourCollider.IsDestroyed) return false;
            int layer = ft.gameObject.layer;
            t.Ft = ft;
            t.Col = pp.monobehaviourCollider;
            t.Key = pp.instanceId;
            // PlayerId stays environmental unless a branch below finds an owner, for example a
            // projectile with neither Projectile nor IPlayerIdHolder.
            t.PlayerId = Constants.ENVIRONMENTAL_PLAYER_ID;

            if (layer == PlayerLayer)
            {
                t.PBody = ft.GetComponent<PlayerBody>();
                if (t.PBody == null || !t.PBody.simulated) return false;  // dying or forced out of the round
                t.PPhys = ft.GetComponent<PlayerPhysics>();
                var holder = ft.GetComponent<IPlayerIdHolder>();
                if (holder == null) return false;
                t.PlayerId = holder.GetPlayerId();
                t.Kind = Kind.Player;
                return true;
            }
            if (layer == AffectorLayer)
            {
                t.Hole = ft.GetComponent<BlackHole>();
                if (t.Hole == null) return false;
                t.PlayerId = t.Hole.OwnerId;
                t.Kind = Kind.Affector;
                return true;
            }
            if (layer == WallLayer)
            {
                t.Body = ft.GetComponent<BoplBody>();
                // Tagged boulders need a BoplBody. An untagged wall object counts as a platform
                // only when it carries StickyRoundedRectangle, and plain level walls are rejected.
                if (ft.CompareTag("boulder"))
                {
                    if (t.Body == null) return false;
                    t.Kind = Kind.Boulder; return true;
                }
                if (ft.GetComponent<StickyRoundedRectangle>() != null) { t.Kind = Kind.Platform; return true; }
                return false;
            }
            if (layer == ProjectileLayer || layer == ItemLayer || layer == OrbLayer)
            {
                t.Body = ft.GetComponent<BoplBody>();
                // Zero mass and unsimulated items (held grenades) are deliberately never returned.
                if (t.Body == null || t.Col.inverseMass <= BoplFixedMath.Fix.Zero) return false;
                // The owner comes from Projectile first, then from IPlayerIdHolder; objects on all
                // three projectile layers are reported as Kind.Projectile.
                var proj = ft.GetComponent<Projectile>();
                if (proj != null) t.PlayerId = proj.PlayerOwnerId;
                else { var holder = ft.GetComponent<IPlayerIdHolder>(); if (holder != null) t.PlayerId = holder.GetPlayerId(); }
                t.Kind = Kind.Projectile;
                return true;
            }
            return false;
        }

        /// <summary>Everything of the given kinds within radius of center. Reuse the same list each frame.
        ///
        /// Native entities lead the list; mod entities append after them.</summary>
        public static void Query(Vec2 center, BoplFixedMath.Fix radius, Kind kinds, List<Thing> results)
        {
            // Both lists are cleared up front, so a caller passing the same list every frame gets
            // only this frame's hits.
            results.Clear();
            seen.Clear();
            int mask = MaskFor(kinds);
            var det = DetPhysics.Get();
            if (mask != 0 && det != null)
            {
                int n = det.CircleCastAll(center, radius, (LayerMask)mask, ref hitBuffer);
                // When a cast fills the buffer, its size is doubled for later queries, keeping this
                // query's hits.
                if (n >= hitBuffer.Length) System.Array.Resize(ref hitBuffer, hitBuffer.Length * 2);
                for (int k = 0; k < n; k++)
                {
                    if (!Classify(hitBuffer[k], out var t)) continue;
                    // Filtering by kind is needed after classification because one layer can hold
                    // several kinds.
                    if ((t.Kind & kinds) == 0) continue;
                    int id = t.Ft.GetInstanceID();
                    if (seen.Contains(id)) continue;          // a collider can come back more than once
                    seen.Add(id);
                    results.Add(t);
                }
            }
            if ((kinds & Kind.ModEntity) != 0)
            {
                for (int i = 0; i < Entity.All.Count; i++)
                {
                    var e = Entity.All[i];
                    if (e.IsDestroyed || !e.Interactable) continue;
                    // Reach adds the entity's own radius, so touching counts: with radius 5 and
                    // entity radius 1, an entity at distance 5.5 gives 30.25 <= 36 and is
                    // included. Squared distances avoid a square root.
                    var reach = radius + e.Radius;
                    if (Vec2.SqrMagnitude(e.Position - center) > reach * reach) continue;
                    results.Add(Wrap(e));
                }
            }
        }

        /// <summary>View one mod entity as a Thing, so queries can return a mixed list.</summary>
        public static Thing Wrap(Entity e)
        {
            // Col stays null and Key is the entity's instance ID; Valid and Position then read
            // from Mod.
            return new Thing
            {
                Kind = Kind.ModEntity, Mod = e, Ft = e.Ft,
                PlayerId = e.OwnerId, Key = e.GetInstanceID()
            };
        }

        /// <summary>Live players only.</summary>
        public static void Players(List<Thing> results)
        {
            results.Clear();
            // Scans every box and circle in DetPhysics rather than casting, so players are found
            // anywhere on the stage; a transform reached through both arrays is added once.
            var det = DetPhysics.Get();
            if (det == null) return;
            ResolveLayers();
            seen.Clear();
            AddPlayers(det.boxes.Length, i => det.boxes.physicsParents[i], results);
            AddPlayers(det.circles.Length, i => det.circles.physicsParents[i], results);
        }

        private static void AddPlayers(int count, System.Func<int, PhysicsParent> at, List<Thing> results)
        {
            for (int i = 0; i < count; i++)
            {
                var pp = at(i);
                if (!DetPhysics.IsActive(pp) || pp.fixTrans == null) continue;
                if (pp.fixTrans.gameObject.layer != PlayerLayer) continue;
                if (!Classify(pp, out var t) || t.Kind != Kind.Player) continue;
                int id = t.Ft.GetInstanceID();
                if (seen.Contains(id)) continue;
                seen.Add(id);
                results.Add(t);
            }
        }

        public static bool FindPlayer(int playerId, Vec2 near, out Thing found)
        {
            // Reuses playerScratch, so any earlier Players result in that list is replaced. Among
            // players with this id, the one nearest to near wins, and ties keep the first found
            // because the compare is strict.
            Players(playerScratch);
            found = new Thing();
            BoplFixedMath.Fix best = BoplFixedMath.Fix.MaxValue;
            bool any = false;
            for (int i = 0; i < playerScratch.Count; i++)
            {
                if (playerScratch[i].PlayerId != playerId) continue;
                var sq = Vec2.SqrMagnitude(playerScratch[i].Position - near);
                if (sq < best) { best = sq; found = playerScratch[i]; any = true; }
            }
            return any;
        }

        public static bool SameTeam(int a, int b)
        {
            // Equal ids always count as the same team without a lookup; otherwise both players
            // must exist and share Team.
            if (a == b) return true;
            var pa = PlayerHandler.Get().GetPlayer(a);
            var pb = PlayerHandler.Get().GetPlayer(b);
            return pa != null && pb != null && pa.Team == pb.Team;
        }

        /// <summary>Current velocity of any thing we can move.</summary>
        public static Vec2 GetVelocity(in Thing t)
        {
            switch (t.Kind)
            {
                case Kind.Player: return t.PBody.Velocity;
                case Kind.ModEntity: return t.Mod.Velocity;
                case Kind.Affector: return t.Hole.velocity;
                // Projectiles, boulders and platforms read the collider's velocity, or zero when
                // there is no collider.
                default: return t.Col != null ? t.Col.velocity : Vec2.zero;
            }
        }

        /// <summary>Set a thing's velocity directly. For a player this drives the externalVelocity path the
        /// game uses for knockback.</summary>
        public static void SetVelocity(in Thing t, Vec2 v)
        {
            switch (t.Kind)
            {
                case Kind.Player:
                    // For v = (10, 20) the player is lifted off the ground and then gets
                    // externalVelocity (10, 10) and selfImposedVelocity (0, 10), replacing both.
                    Unground(t);
                    // Halve vertical so control stays fair.
                    t.PBody.externalVelocity = new Vec2(v.x, v.y * (BoplFixedMath.Fix)0.5);
                    t.PBody.selfImposedVelocity = new Vec2(BoplFixedMath.Fix.Zero, v.y * (BoplFixedMath.Fix)0.5);
                    break;
                case Kind.ModEntity: if (t.Mod.Movable) t.Mod.Velocity = v; break;
                case Kind.Affector: t.Hole.velocity = v; break;
                case Kind.Platform: break;  // platforms travel on their own authored path
                // Bodies with zero inverse mass are left unchanged.
                default: if (t.Col != null && t.Col.inverseMass > BoplFixedMath.Fix.Zero) t.Col.velocity = v; break;
            }
        }

        /// <summary>Add a velocity change in full. Players get it through externalVelocity and are lifted
        /// off the ground when pushed away from it; platforms take only a quarter of it; bodies without
        /// mass are left alone.</summary>
        public static void Nudge(in Thing t, Vec2 dv)
        {
            switch (t.Kind)
            {
                case Kind.Player:
                    // A grounded push does not carry, so a strong push away from the ground lifts the player off it.
                    if (t.PPhys != null && t.PPhys.IsGrounded() && Vec2.Dot(dv, CurrentNormal(t)) > 4)
                        Unground(t);
                    // Example with the ground normal pointing up: dv = (0, 6) has dot 6 and
                    // ungrounds, while dv = (10, 3) has dot 3 and leaves the player grounded;
                    // either way dv is added to externalVelocity.
                    t.PBody.externalVelocity = t.PBody.externalVelocity + dv;
                    break;
                case Kind.ModEntity:
                    if (t.Mod.Movable) t.Mod.Velocity = t.Mod.Velocity + dv;
                    break;
                case Kind.Affector:
                    t.Hole.velocity = t.Hole.velocity + dv;
                    break;
                case Kind.Platform:
                    // Platforms are authored with a fixed velocity profile; damp hard so a strike barely affects it.
                    if (t.Col != null && t.Col.inverseMass > BoplFixedMath.Fix.Zero)
                        t.Col.velocity = t.Col.velocity + dv * (BoplFixedMath.Fix)0.25;
                    break;
                default:
                    if (t.Col != null && t.Col.inverseMass > BoplFixedMath.Fix.Zero)
                        t.Col.velocity = t.Col.velocity + dv;
                    break;
            }
        }

        private static Vec2 CurrentNormal(in Thing t)
        {
            var ground = t.PPhys != null ? t.PPhys.getAttachedGround() : null;
            // Falls back to straight up when the player has no attached ground or the ground was
            // destroyed.
            return ground != null && !ground.IsDestroyed ? ground.currentNormal(t.PBody) : Vec2.up;
        }

        public static void Unground(in Thing t)
        {
            if (t.Kind != Kind.Player) return;
            // Detach any rope first, then leave the ground.
            if (t.PBody != null && t.PBody.ropeBody != null) t.PBody.AttachRope(null, t.PBody.topAttachment);
            // UnGround is called only while grounded, so on an airborne player this only drops the
            // rope.
            if (t.PPhys != null && !t.PPhys.IsDestroyed && t.PPhys.IsGrounded())
                t.PPhys.UnGround(true, false);
        }

        /// <summary>Move a thing outright. For players both the position and the previous position are set.</summary>
        public static void Teleport(in Thing t, Vec2 to)
        {
            switch (t.Kind)
            {
                case Kind.Player:
                    Unground(t);
                    t.PBody.position = to;
                    t.PBody.prevPosition = to;
                    break;
                case Kind.ModEntity:
                    t.Mod.Position = to;
                    break;
                case Kind.Platform:
                    // A platform travels relative to its home position; move the home with it or it snaps back.
                    var mover = t.Ft.GetComponent<AnimateVelocity>();
                    // Example: with home (0, 0) and the platform at (2, 0), a move to (5, 0)
                    // shifts home by (3, 0), to (3, 0).
                    if (mover != null) mover.HomePosition = mover.HomePosition + (to - t.Ft.position);
                    t.Ft.position = to;
                    break;
                default:
                    t.Ft.position = to;
                    break;
            }
            // Each kind with a collider pushes the new position into the physics state; mod
            // entities have none.
            if (t.Col != null && t.Kind != Kind.ModEntity) t.Col.UpdatePhysicsPositions();
        }

        /// <summary>Re-attribute a thing to a new owner so its hits score for the thief. Players cannot be
        /// re-owned, so this is a no-op for them.</summary>
        public static void TakeOwnership(in Thing t, int newOwner)
        {
            if (t.Kind == Kind.ModEntity) { t.Mod.OwnerId = newOwner; return; }
            if (t.Kind == Kind.Affector)
            {
                if (t.Hole != null) t.Hole.OwnerId = newOwner;
                return;
            }
            // Platforms and players keep their owner. Projectiles and boulders update the owners
            // on both Projectile and Explosion when those components exist.
            if (t.Kind != Kind.Projectile && t.Kind != Kind.Boulder) return;
            var proj = t.Ft.GetComponent<Projectile>();
            if (proj != null) proj.PlayerOwnerId = newOwner;
            var boom = t.Ft.GetComponent<Explosion>();
            if (boom != null) boom.PlayerOwnerId = newOwner;
        }

        /// <summary>Mass in game units.</summary>
        public static BoplFixedMath.Fix Mass(in Thing t)
        {
            if (t.Kind == Kind.Player) return BoplFixedMath.Fix.One;
            if (t.Kind == Kind.ModEntity) return BoplFixedMath.Fix.One;
            // An inverse mass of 0.5 gives mass 2; a missing collider or a non-positive inverse
            // mass gives 1000.
            return t.Col != null && t.Col.inverseMass > BoplFixedMath.Fix.Zero
                ? BoplFixedMath.Fix.One / t.Col.inverseMass
                : 1000;   // unsimulated (held grenade): effectively immovable
        }

        public static bool RoundOver { get { return GameSessionHandler.HasGameEnded(); } }

        /// <summary>Reflect a velocity off a surface normal (normal need not be unit for the reflection
        /// itself, but is in practice).</summary>
        public static void Reflect(ref Vec2 v, Vec2 normal)
        {
            // Example: v = (3, -4) off normal (0, 1) has dot -4, so v becomes (3, -4) + 8·(0, 1) =
            // (3, 4).
            v = v - 2 * Vec2.Dot(v, normal) * normal;
        }

        public static Vec2 Rotate(Vec2 v, BoplFixedMath.Fix radians)
        {
            return Vec2.ComplexMul(v, new Vec2(radians));
        }

        /// <summary>Raycast against the wall layer; used to find where a platform would land.</summary>
        public static bool RayToGround(Vec2 from, Vec2 dir, BoplFixedMath.Fix distance, out RaycastInformation hit)
        {
            ResolveLayers();
            // Only the wall layer is cast, so boulders, platforms and level walls all stop the
            // ray; the bool conversion of the result reports a hit.
            hit = DetPhysics.Get().RaycastToClosest(from, dir, distance, (LayerMask)(1 << WallLayer));
            return (bool)hit;
        }

        public static bool InsideGround(Vec2 p)
        {
            var rr = DetPhysics.Get().PointCheckAllRoundedRects(p);
            // True only when some rounded rect contains p and that rect is on the wall layer.
            return (bool)rr && rr.layer == WallLayer;
        }
    }
}
