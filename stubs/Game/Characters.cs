// Stand-in for the game's characters and things that take hits: Character, Humanoid, Player, HitData,
// the breakables (Destructible, WearNTear, MineRock, MineRock5, TreeBase, TreeLog), Pickable, ItemDrop,
// MessageHud and the Interactable / Hoverable interfaces. Each does the plain thing its name says.
using System.Collections.Generic;
using UnityEngine;

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
    float GetHoverOffset();
}

public class MessageHud
{
    public enum MessageType { Center }
}

public class HitData
{
    public struct DamageTypes
    {
        public float m_blunt, m_slash, m_chop, m_pickaxe;
    }

    public enum DamageModifier { Normal }

    public DamageTypes m_damage;
    public float m_pushForce;
    public Vector3 m_point;
    public Vector3 m_dir;

    public float GetTotalDamage() { return m_damage.m_blunt + m_damage.m_slash + m_damage.m_chop + m_damage.m_pickaxe; }
}

/// <summary>A character keeps its health and takes the damage it is given.</summary>
public class Character : MonoBehaviour
{
    public enum Faction { Players, ForestMonsters }

    public Faction m_faction = Faction.ForestMonsters;
    public float m_health = 100f;
    public bool m_tamed;
    protected ZNetView m_nview;
    bool m_staggering;

    protected virtual void Awake() { m_nview = GetComponent<ZNetView>(); }

    public bool IsDead() { return m_health <= 0f; }
    public bool IsTamed() { return m_tamed; }
    public bool IsStaggering() { return m_staggering; }
    public void Stagger(Vector3 forceDirection) { m_staggering = true; }

    public void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod)
    {
        m_health -= hit.GetTotalDamage();
    }

    public ZDOID GetZDOID() { return m_nview && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None; }
}

public class Humanoid : Character { }

/// <summary>
/// The player. AttachStart attaches it to a point until AttachStop, and an attached player follows its
/// point each frame; its look is a yaw and pitch in degrees. Each peer (client) has its own local player.
/// </summary>
public class Player : Humanoid
{
    static readonly List<Player> s_players = new List<Player>();
    static readonly Dictionary<int, Player> s_local = new Dictionary<int, Player>();

    public Transform m_eye;
    public float m_lookYaw, m_lookPitch;
    bool m_attached;
    Transform m_attachPoint;

    /// <summary>The last message shown on the player's HUD.</summary>
    public string LastMessage { get; private set; }

    public static Player m_localPlayer
    {
        get { Player p; return s_local.TryGetValue(Host.Peer, out p) && p ? p : null; }
        set { s_local[Host.Peer] = value; }
    }

    /// <summary>The players that the current peer sees.</summary>
    public static List<Player> GetAllPlayers()
    {
        s_players.RemoveAll(p => !p);
        return s_players.FindAll(p => p.gameObject.peer == Host.Peer);
    }

    protected override void Awake()
    {
        base.Awake();
        m_faction = Faction.Players;
        s_players.Add(this);
    }

    void LateUpdate()
    {
        if (!m_attached) return;
        if (!m_attachPoint) { AttachStop(); return; }
        transform.SetPositionAndRotation(m_attachPoint.position, m_attachPoint.rotation);
    }

    public void AttachStart(Transform attachPoint, GameObject colliderRoot, bool hideWeapons, bool isBed, bool onShip,
                            string attachAnimation, Vector3 detachOffset, Transform cameraPos)
    {
        m_attached = true;
        m_attachPoint = attachPoint;
    }

    public void AttachStop()
    {
        m_attached = false;
        m_attachPoint = null;
    }

    public bool IsAttached() { return m_attached; }

    public Vector3 GetLookDir() { return Quaternion.Euler(m_lookPitch, m_lookYaw, 0f) * Vector3.forward; }

    /// <summary>Turns the look by x degrees of yaw and y of pitch.</summary>
    public void SetMouseLook(Vector2 mouseLook)
    {
        m_lookYaw += mouseLook.x;
        m_lookPitch = Mathf.Clamp(m_lookPitch - mouseLook.y, -89f, 89f);
    }

    /// <summary>Launches the player: its body takes the velocity.</summary>
    public void ForceJump(Vector3 impulse, bool resetVelocity)
    {
        var body = GetComponent<Rigidbody>();
        if (body) body.velocity = impulse;
    }

    public void Message(MessageHud.MessageType type, string msg) { LastMessage = msg; }
}

/// <summary>Shared by the breakables of this stand-in: health that hits take away; at zero the object goes.</summary>
public abstract class Breakable : MonoBehaviour
{
    public float m_health = 100f;

    public void Damage(HitData hit)
    {
        m_health -= hit.GetTotalDamage();
        if (m_health <= 0f) Object.Destroy(gameObject);
    }
}

public class Destructible : Breakable
{
    public void Destroy(HitData hit)
    {
        m_health = 0f;
        Object.Destroy(gameObject);
    }
}

public class WearNTear : Breakable { }
public class MineRock : Breakable { }
public class MineRock5 : Breakable { }
public class TreeBase : Breakable { }
public class TreeLog : Breakable { }
public class Pickable : MonoBehaviour { }

public class ItemDrop : MonoBehaviour
{
    public class ItemData { }
}
