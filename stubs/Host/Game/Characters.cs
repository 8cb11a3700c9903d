// Stand-in for the game's creatures, players and their items: plain state and a simple frame
// loop (move by direction and speed, turn toward the look or move direction, fall and land on
// flat ground). No animation, no physics engine.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Each physics step turns a character toward its move direction (or its look direction when
/// still), eases its velocity toward the move direction times the walk or run speed, and adds
/// gravity while airborne. It then lands on the terrain height, or on the highest enabled solid box
/// top under the new point that is no more than 0.05 above the feet. Humanoid fills an inventory
/// from default item prefabs and can equip only items held there. Its attack hits the given target,
/// or else the nearest non-player character ahead within reach, and then blocks new attacks for one
/// second. Tameable's SetSaddle RPC shows or hides the saddle child.
/// </summary>
public class Character : MonoBehaviour
{
    public string m_name = "";
    public float m_walkSpeed = 1.6f;
    public float m_speed = 4f;
    public float m_runSpeed = 8f;
    public float m_turnSpeed = 120f;
    public float m_runTurnSpeed = 90f;
    public float m_acceleration = 1f;
    public float m_jumpForce = 8f;
    public float m_health = 100f;

    protected ZNetView m_nview;
    protected ZSyncAnimation m_zanim;
    protected Rigidbody m_body;
    private Vector3 m_moveDir;
    private Vector3 m_lookDir = Vector3.forward;
    private bool m_run;
    private Vector3 m_currentVel;
    private float m_lastGroundTouch;
    private bool m_onGround = true;
    private bool m_tamed;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_zanim = GetComponent<ZSyncAnimation>();
        m_body = GetComponent<Rigidbody>() ?? gameObject.AddComponent<Rigidbody>();
        m_lookDir = transform.forward;
    }

    /// <summary>One physics step: turn, accelerate toward the wanted velocity, move, fall and land.</summary>
    protected virtual void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        UpdateRotation(m_run ? m_runTurnSpeed : m_turnSpeed, dt);
        Vector3 wanted = m_moveDir * (m_run ? m_runSpeed : m_speed);
        m_currentVel = Vector3.Lerp(m_currentVel, wanted, Mathf.Clamp01(m_acceleration * dt * 10f));
        float up = m_body.linearVelocity.y;
        if (!m_onGround)
        {
            up += Physics.gravity.y * dt;
            m_lastGroundTouch += dt;
        }
        Vector3 p = transform.position + new Vector3(m_currentVel.x, up, m_currentVel.z) * dt;
        float ground = GroundBelow(p, transform.position.y);
        if (p.y <= ground && up <= 0f)
        {
            p.y = ground;
            up = 0f;
            m_onGround = true;
            m_lastGroundTouch = 0f;
        }
        transform.position = p;
        m_body.linearVelocity = new Vector3(m_currentVel.x, up, m_currentVel.z);
        m_zanim?.SetFloat(ZSyncAnimation.ForwardSpeed, Vector3.Dot(m_currentVel, transform.forward) / Mathf.Max(m_speed, 0.01f));
    }

    /// <summary>The terrain, or the top of a box collider under p that is not above the feet.</summary>
    private float GroundBelow(Vector3 p, float feet)
    {
        float ground = ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(p, out float h) ? h : 0f;
        foreach (BoxCollider box in FindObjectsOfType<BoxCollider>())
        {
            Bounds b = box.bounds;
            if (box.enabled && !box.isTrigger && b.max.y <= feet + 0.05f && b.max.y > ground
                && p.x >= b.min.x && p.x <= b.max.x && p.z >= b.min.z && p.z <= b.max.z) ground = b.max.y;
        }
        return ground;
    }

    /// <summary>Turns toward the move direction, or the look direction while not moving.</summary>
    private void UpdateRotation(float turnSpeed, float dt)
    {
        Vector3 to = m_moveDir.sqrMagnitude > 0.0001f ? m_moveDir : m_lookDir;
        to.y = 0f;
        if (to.sqrMagnitude < 0.0001f) return;
        transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(to.normalized), turnSpeed * dt);
    }

    public void SetMoveDir(Vector3 dir) { m_moveDir = dir; }
    public Vector3 GetMoveDir() => m_moveDir;
    public void SetLookDir(Vector3 dir, float transitionTime = 0f) { if (dir.sqrMagnitude > 0f) m_lookDir = dir.normalized; }
    public Vector3 GetLookDir() => m_lookDir;
    public void SetRun(bool run) { m_run = run; }
    public bool IsOnGround() => m_onGround;
    public Vector3 GetVelocity() => m_body != null ? m_body.linearVelocity : Vector3.zero;
    public bool IsRunning() => m_run && m_moveDir.sqrMagnitude > 0f;
    /// <summary>
    /// This stub always gives a radius of 1, where the game gives the creature's collider radius;
    /// StartAttack's reach is built on this value.
    /// </summary>
    public float GetRadius() => 1f;
    public float GetHealth() => m_health;
    public bool IsDead() => m_health <= 0f;
    public bool IsTamed() => m_tamed;
    public void SetTamed(bool tamed) { m_tamed = tamed; }
    public virtual bool InAttack() => false;
    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;

    /// <summary>Leaves the ground with the jump force, if on it.</summary>
    public void Jump(bool force = false)
    {
        if (!m_onGround && !force) return;
        ForceJump(new Vector3(m_currentVel.x, m_jumpForce, m_currentVel.z));
    }

    public void ForceJump(Vector3 velocity, bool resetGround = true)
    {
        m_currentVel = new Vector3(velocity.x, 0f, velocity.z);
        m_body.linearVelocity = velocity;
        if (velocity.y > 0f) m_onGround = false;
    }

    public void Damage(float damage)
    {
        m_health = Mathf.Max(0f, m_health - damage);
        if (IsDead()) m_nview?.Destroy();
    }
}

public class Humanoid : Character
{
    public GameObject[] m_defaultItems = new GameObject[0];
    private Inventory m_inventory;
    private ItemDrop.ItemData m_rightItem;
    private float m_attackUntil;

    protected override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory();
        foreach (GameObject prefab in m_defaultItems)
        {
            ItemDrop drop = prefab.GetComponent<ItemDrop>();
            if (drop != null) m_inventory.GetAllItems().Add(drop.m_itemData.Clone(prefab));
        }
    }

    public Inventory GetInventory() => m_inventory;
    public bool IsItemEquiped(ItemDrop.ItemData item) => item != null && m_rightItem == item;
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !m_inventory.GetAllItems().Contains(item)) return false;
        m_rightItem = item;
        return true;
    }

    public override bool InAttack() => Time.time < m_attackUntil;

    /// <summary>Starts the equipped item's attack; it hits the nearest other creature in reach ahead.</summary>
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        if (m_rightItem == null || InAttack()) return false;
        m_attackUntil = Time.time + 1f;
        float reach = GetRadius() + 2f;
        Character hit = target ?? FindObjectsOfType<Character>()
            .Where(c => c != this && !(c is Player) && Vector3.Dot(c.transform.position - transform.position, transform.forward) > 0f
                        && Vector3.Distance(c.transform.position, transform.position) <= reach + c.GetRadius())
            .OrderBy(c => Vector3.Distance(c.transform.position, transform.position)).FirstOrDefault();
        hit?.Damage(m_rightItem.m_shared.m_damage);
        return true;
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> _items = new List<ItemDrop.ItemData>();
    public List<ItemDrop.ItemData> GetAllItems() => _items;
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;

        public bool HavePrimaryAttack() => m_shared.m_attack != null && !string.IsNullOrEmpty(m_shared.m_attack.m_attackAnimation);

        internal ItemData Clone(GameObject prefab) => new ItemData { m_shared = m_shared, m_dropPrefab = prefab };

        public class SharedData
        {
            public string m_name = "";
            public float m_damage = 10f;
            public Attack m_attack;
        }
    }
}

public class Attack
{
    public string m_attackAnimation = "";
}

public class Skills
{
    public enum SkillType { None = 0, Ride = 110 }
    /// <summary>
    /// This stub always gives 0 and ignores the skill, where the game gives the skill's level as a
    /// fraction; the saddle's Controls RPC therefore always carries a skill of 0.
    /// </summary>
    public float GetSkillFactor(SkillType skill) => 0f;
}

public class BaseAI : MonoBehaviour { }

public class MonsterAI : BaseAI
{
    private Character m_targetCreature;
    private Vector3 m_randomMoveTarget;
    private bool m_reachedRandomMoveTarget = true;
    private GameObject m_follow;

    public void StopMoving() { GetComponent<Character>()?.SetMoveDir(Vector3.zero); }
    public GameObject GetFollowTarget() => m_follow;
    public bool IsAlerted() => m_targetCreature != null;
}

/// <summary>Takes the saddle: the SetSaddle RPC shows or hides the saddle child.</summary>
public class Tameable : MonoBehaviour
{
    private void Awake()
    {
        GetComponent<ZNetView>()?.Register<bool>("SetSaddle", (sender, on) =>
        {
            Sadle saddle = GetComponentInChildren<Sadle>(true);
            if (saddle != null) saddle.gameObject.SetActive(on);
        });
    }
}
