// Stand-in for the game's deterministic physics (DetPhysics, colliders, bodies, platforms and
// player bodies), written for this project from the plug-in's calls: shapes are circles and
// rounded rectangles measured by signed distance on Fix values.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BoplFixedMath;
using UnityEngine;

public interface IPhysicsCollider
{
    Vec2 velocity { get; set; }
    Fix inverseMass { get; }
    Fix Scale { get; set; }
    bool IsDestroyed { get; }
    void UpdatePhysicsPositions();
}

/// <summary>A collider as the physics world lists it.</summary>
public struct PhysicsParent
{
    public FixTransform fixTrans;
    public IPhysicsCollider monobehaviourCollider;
    public int instanceId;
    public int layer;
    public static explicit operator bool(PhysicsParent pp) => pp.fixTrans != null;
}

public struct RaycastInformation
{
    public PhysicsParent pp;
    public Vec2 nearPos;
    public Fix nearDist;
    public static explicit operator bool(RaycastInformation r) => r.pp.fixTrans != null;
}

public class PhysicsBodyList
{
    public readonly List<PhysicsParent> physicsParents = new List<PhysicsParent>();
    public int Length => physicsParents.Count;
}

/// <summary>A collider of circle or rounded-rectangle shape, moved by the BoplBody beside it when there is one.</summary>
public abstract class DPhysicsShape : MonoUpdatable, IPhysicsCollider
{
    public Fix inverseMassValue = Fix.One;
    public Fix Scale { get; set; } = Fix.One;
    Vec2 ownVelocity;
    BoplBody Body => GetComponent<BoplBody>();
    public Vec2 velocity { get => Body != null ? Body.velocity : ownVelocity; set { if (Body != null) Body.velocity = value; else ownVelocity = value; } }
    public Fix inverseMass => inverseMassValue;
    public void UpdatePhysicsPositions() { }
    protected abstract bool IsBox { get; }
    /// <summary>Signed distance from p to the shape's edge: negative inside.</summary>
    public abstract Fix Distance(Vec2 p);

    protected virtual void Awake() => DetPhysics.Get().Add(this, IsBox);
    private void OnDestroy() => DetPhysics.Get().Remove(this);
}

public class DPhysicsCircle : DPhysicsShape
{
    public Fix radius = Fix.One / 2;
    protected override bool IsBox => false;
    public override Fix Distance(Vec2 p) => Vec2.Distance(p, GetComponent<FixTransform>().position) - radius * Scale;
}

public class DPhysicsRoundedRect : DPhysicsShape
{
    public Fix halfWidth = Fix.One, halfHeight = Fix.One / 2, bevel = Fix.One / 4;
    protected override bool IsBox => true;
    public void ManualInit() => initialised = true;

    Vec2 Local(Vec2 p)
    {
        var ft = GetComponent<FixTransform>();
        var d = p - ft.position;
        var r = new Vec2(-ft.rotation);
        return Vec2.ComplexMul(d, r);
    }

    public override Fix Distance(Vec2 p)
    {
        var l = Local(p);
        Fix qx = Fix.Abs(l.x) - (halfWidth - bevel) * Scale, qy = Fix.Abs(l.y) - (halfHeight - bevel) * Scale;
        var outside = Vec2.Magnitude(new Vec2(Fix.Max(qx, Fix.Zero), Fix.Max(qy, Fix.Zero)));
        return outside + Fix.Min(Fix.Max(qx, qy), Fix.Zero) - bevel * Scale;
    }

    /// <summary>The outward surface normal nearest to p.</summary>
    public Vec2 Normal(Vec2 p)
    {
        var l = Local(p);
        Fix qx = Fix.Abs(l.x) - (halfWidth - bevel) * Scale, qy = Fix.Abs(l.y) - (halfHeight - bevel) * Scale;
        Vec2 n = qx > Fix.Zero || qy > Fix.Zero
            ? Vec2.NormalizedSafe(new Vec2(Fix.Max(qx, Fix.Zero), Fix.Max(qy, Fix.Zero)))
            : qx > qy ? Vec2.right : Vec2.up;
        n = new Vec2(l.x < Fix.Zero ? -n.x : n.x, l.y < Fix.Zero ? -n.y : n.y);
        return Vec2.ComplexMul(n, new Vec2(GetComponent<FixTransform>().rotation));
    }
}

/// <summary>The physics world: registered shapes and the queries on them.</summary>
public class DetPhysics
{
    static readonly DetPhysics instance = new DetPhysics();
    public static DetPhysics Get() => instance;

    public readonly PhysicsBodyList boxes = new PhysicsBodyList(), circles = new PhysicsBodyList();
    public Fix gravityAccel = -30;
    readonly List<DPhysicsShape> shapes = new List<DPhysicsShape>();

    internal void Add(DPhysicsShape s, bool box)
    {
        shapes.Add(s);
        (box ? boxes : circles).physicsParents.Add(Parent(s));
    }

    internal void Remove(DPhysicsShape s)
    {
        shapes.Remove(s);
        boxes.physicsParents.RemoveAll(p => (object)p.monobehaviourCollider == s);
        circles.physicsParents.RemoveAll(p => (object)p.monobehaviourCollider == s);
    }

    static PhysicsParent Parent(DPhysicsShape s) => new PhysicsParent
    {
        fixTrans = s.GetComponent<FixTransform>(), monobehaviourCollider = s,
        instanceId = s.GetInstanceID(), layer = s.gameObject.layer
    };

    public static bool IsActive(PhysicsParent pp) => pp.monobehaviourCollider is DPhysicsShape s && Active(s);
    static bool Active(DPhysicsShape s) => s && !s.IsDestroyed && s.gameObject.activeInHierarchy;

    List<DPhysicsShape> Live(LayerMask mask) =>
        shapes.FindAll(s => Active(s) && s.GetComponent<FixTransform>() != null && (mask.value & (1 << s.gameObject.layer)) != 0);

    /// <summary>Every shape on the masked layers that touches the circle; returns the count written.</summary>
    public int CircleCastAll(Vec2 center, Fix radius, LayerMask mask, ref PhysicsParent[] results)
    {
        int n = 0;
        foreach (var s in Live(mask))
        {
            if (s.Distance(center) > radius) continue;
            if (n < results.Length) results[n] = Parent(s);
            n++;
        }
        return n < results.Length ? n : results.Length;
    }

    /// <summary>Marches along the ray by the nearest distance until it touches a shape on the masked layers.</summary>
    public RaycastInformation RaycastToClosest(Vec2 from, Vec2 dir, Fix distance, LayerMask mask)
    {
        Fix t = Fix.Zero, eps = Fix.One / 256;
        var live = Live(mask);
        for (int i = 0; i < 128 && t <= distance; i++)
        {
            var p = from + dir * t;
            Fix best = Fix.MaxValue; DPhysicsShape hit = null;
            foreach (var s in live) { var d = s.Distance(p); if (d < best) { best = d; hit = s; } }
            if (hit == null) break;
            if (best <= eps) return new RaycastInformation { pp = Parent(hit), nearPos = p, nearDist = t };
            t += best;
        }
        return default;
    }

    public PhysicsParent PointCheckAllRoundedRects(Vec2 p)
    {
        foreach (var s in Live(~0))
            if (s is DPhysicsRoundedRect && s.Distance(p) <= Fix.Zero) return Parent(s);
        return default;
    }
}

/// <summary>A simulated rigid body: gravity and velocity move it.</summary>
public class BoplBody : MonoUpdatable
{
    public Vec2 velocity, StartVelocity;
    public Fix gravityScale = Fix.One;
    public bool HasBeenInitialized { get; private set; }
    FixTransform Ft => GetComponent<FixTransform>();
    public Vec2 position { get => Ft.position; set => Ft.position = value; }
    public Fix rotation { get => Ft.rotation; set => Ft.rotation = value; }

    protected virtual void Awake() => Updater.RegisterUpdatable(this);
    public override void Init() { velocity = StartVelocity; HasBeenInitialized = true; }

    public override void UpdateSim(Fix dt)
    {
        velocity = velocity + Vec2.up * DetPhysics.Get().gravityAccel * gravityScale * dt;
        position = position + velocity * dt;
    }
}

/// <summary>A platform that players stand and stick on.</summary>
public class StickyRoundedRectangle : MonoUpdatable
{
    public DPhysicsRoundedRect rr => GetComponent<DPhysicsRoundedRect>();
    public Vec2 currentNormal(Vec2 position) => rr.Normal(position);
    public Vec2 currentNormal(PlayerBody body) => rr.Normal(body.position);
}

public class ResizablePlatform : MonoBehaviour
{
    public void ResizePlatform(Fix halfHeight, Fix halfWidth, Fix bevel, bool updateVisuals)
    {
        var rr = GetComponent<DPhysicsRoundedRect>();
        rr.halfHeight = halfHeight; rr.halfWidth = halfWidth; rr.bevel = bevel;
        transform.localScale = new Vector3(2 * (float)halfWidth, 2 * (float)halfHeight, 1);
    }

    public void RemovePlatform() => Updater.DestroyFix(gameObject);
}

/// <summary>Pulls a platform back toward its home position and rotation.</summary>
public class AnimateVelocity : MonoUpdatable
{
    public Vec2 HomePosition;
    public Fix homeRotation;
    public bool HomeIsMovable = true;
    public Fix springStrength = 4;
    bool suddenDeath;

    protected virtual void Awake() => Updater.RegisterUpdatable(this);
    public void Initialize(Vec2 home, Fix rotation) { HomePosition = home; homeRotation = rotation; }
    public void ActivateSuddenDeath(bool active, Fix timeStamp) => suddenDeath = active;

    public override void UpdateSim(Fix dt)
    {
        var ft = GetComponent<FixTransform>();
        var col = GetComponent<DPhysicsShape>();
        var v = (HomePosition - ft.position) * springStrength;
        if (suddenDeath) v = v + Vec2.down;
        if (col != null) col.velocity = v;
        ft.position = ft.position + v * dt;
        ft.rotation = ft.rotation + (homeRotation - ft.rotation) * Fix.Min(Fix.One, springStrength * dt);
    }
}

/// <summary>A blast: kills the players it touches when it goes off, then fades.</summary>
public class Explosion : MonoUpdatable
{
    public int PlayerOwnerId;
    Fix age;
    protected virtual void Awake() => Updater.RegisterUpdatable(this);

    public override void Init()
    {
        var circle = GetComponent<DPhysicsCircle>();
        var mask = (LayerMask)(1 << LayerMask.NameToLayer("Player"));
        var hits = new PhysicsParent[16];
        int n = circle != null ? DetPhysics.Get().CircleCastAll(GetComponent<FixTransform>().position, circle.radius * circle.Scale, mask, ref hits) : 0;
        for (int i = 0; i < n; i++) hits[i].fixTrans.GetComponent<PlayerCollision>()?.killPlayer(PlayerOwnerId, true, true);
    }

    public override void UpdateSim(Fix dt) { if ((age += dt) > Fix.One / 4) Updater.DestroyFix(gameObject); }
}

public class Projectile : MonoUpdatable, IPlayerIdHolder
{
    public int PlayerOwnerId;
    public int GetPlayerId() => PlayerOwnerId;
    public void SetPlayerId(int id) => PlayerOwnerId = id;
}
public class BlackHole : MonoUpdatable { public int OwnerId; public Vec2 velocity; }

/// <summary>A player's body: its position and the two velocities the game keeps apart.</summary>
public class PlayerBody : MonoUpdatable
{
    public Vec2 externalVelocity, selfImposedVelocity, prevPosition;
    public bool simulated = true;
    public GameObject ropeBody;
    public Vec2 topAttachment;
    public Vec2 Velocity => externalVelocity + selfImposedVelocity;
    public Vec2 position { get => GetComponent<FixTransform>().position; set => GetComponent<FixTransform>().position = value; }
    protected virtual void Awake() => Updater.RegisterUpdatable(this);
    public void AttachRope(GameObject rope, Vec2 attachment) { ropeBody = rope; topAttachment = attachment; }
}

/// <summary>Gravity, movement and standing on platforms for a player.</summary>
public class PlayerPhysics : MonoUpdatable
{
    /// <summary>Downward speed gained per airborne tick.</summary>
    public Fix gravity_accel = Fix.One / 2, gravity_modifier = Fix.One;
    StickyRoundedRectangle ground;

    protected virtual void Awake() => Updater.RegisterUpdatable(this);
    public bool IsGrounded() => ground != null && !ground.IsDestroyed;
    public StickyRoundedRectangle getAttachedGround() => ground;
    public void UnGround(bool keepVelocity, bool fromJump) => ground = null;
    public void AttachToGround(StickyRoundedRectangle rect, Vec2 position) { ground = rect; GetComponent<PlayerBody>().position = position; }

    public override void UpdateSim(Fix dt)
    {
        var body = GetComponent<PlayerBody>();
        if (body == null || !body.simulated) return;
        body.prevPosition = body.position;
        var player = PlayerHandler.Get().GetPlayer(GetComponent<SlimeController>()?.playerNumber ?? -1);
        if (IsGrounded())
        {
            // Walking with the direction keys; a jump, or walking off the edge, leaves the ground.
            if (player != null) body.selfImposedVelocity = new Vec2(player.InputVector().x * 10, player.JumpIsDown() ? 18 : Fix.Zero);
            if (player != null && player.JumpIsDown() || ground.rr.Distance(body.position) > (Fix)0.2) ground = null;
        }
        if (!IsGrounded()) body.selfImposedVelocity = body.selfImposedVelocity + Vec2.down * gravity_accel * gravity_modifier;
        var next = body.position + body.Velocity * dt;
        var under = DetPhysics.Get().PointCheckAllRoundedRects(next);
        var rect = (bool)under ? under.fixTrans.GetComponent<StickyRoundedRectangle>() : null;
        if (rect != null && body.Velocity.y <= Fix.Zero)
        {
            // Lands on the platform: put back on its surface, falling stops.
            ground = rect;
            body.position = next - rect.rr.Normal(next) * rect.rr.Distance(next);
            body.selfImposedVelocity = new Vec2(body.selfImposedVelocity.x, Fix.Zero);
            body.externalVelocity = Vec2.zero;
            return;
        }
        body.position = next;
        body.externalVelocity = body.externalVelocity * (Fix)0.98;
    }
}

/// <summary>Kills a player and ends their round.</summary>
public class PlayerCollision : MonoUpdatable
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool killPlayer(int idOfKiller, bool isExplosionDeath, bool allowDeathEffects)
    {
        var slime = GetComponent<SlimeController>();
        var player = slime != null ? PlayerHandler.Get().GetPlayer(slime.playerNumber) : null;
        if (player == null || !player.stillAliveThisRound) return false;
        player.stillAliveThisRound = false;
        Updater.DestroyFix(gameObject);
        return true;
    }
}
