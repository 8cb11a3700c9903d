// Stand-in for the game's player, saddle, input, animation sync and terrain. The player reads the
// keys each frame and hands them to SetControls; a ridden saddle passes them on to the mount as
// the game does, in a plain form.
using UnityEngine;

public interface IDoodadController
{
    void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block);
    void OnUseStop(Player player);
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public string m_playerName = "Tester";
    private readonly Skills m_skills = new Skills();
    private IDoodadController m_doodadController;
    private bool m_attached;

    protected override void Awake()
    {
        base.Awake();
        if (m_nview != null && m_nview.IsOwner()) m_localPlayer = this;
    }

    private void OnDestroy() { if (m_localPlayer == this) m_localPlayer = null; }

    /// <summary>WASD (or the left stick) moves, shift runs, space jumps, the mouse buttons attack, Q blocks, E dodges.</summary>
    private void Update()
    {
        if (this != m_localPlayer) return;
        var move = new Vector3((ZInput.GetKey(KeyCode.D) ? 1 : 0) - (ZInput.GetKey(KeyCode.A) ? 1 : 0), 0f,
            (ZInput.GetKey(KeyCode.W) ? 1 : 0) - (ZInput.GetKey(KeyCode.S) ? 1 : 0));
        Vector2 stick = ZInput.GetJoyLeftStick();
        if (move.sqrMagnitude == 0f) move = new Vector3(stick.x, 0f, -stick.y);
        SetControls(move, ZInput.GetKeyDown(KeyCode.Mouse0), ZInput.GetKey(KeyCode.Mouse0), ZInput.GetKeyDown(KeyCode.Mouse1), ZInput.GetKey(KeyCode.Mouse1),
            ZInput.GetKey(KeyCode.Q), ZInput.GetKey(KeyCode.Q), ZInput.GetKeyDown(KeyCode.Space), false,
            ZInput.GetKey(KeyCode.LeftShift), ZInput.GetKeyDown(KeyCode.R), ZInput.GetKeyDown(KeyCode.E));
    }

    /// <summary>
    /// One frame's controls. Riding, they go to the saddle, and jump, attack or dodge get the
    /// player off; on foot the player walks by the move direction relative to its look.
    /// </summary>
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold,
        bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge)
    {
        Vector3 look = GetLookDir();
        if (m_doodadController != null)
        {
            if (jump || attack || secondaryAttack || dodge)
            {
                StopDoodadControl();
                AttachStop();
                return;
            }
            m_doodadController.ApplyControlls(movedir, look, run, autoRun, blockHold);
            return;
        }
        Vector3 right = Vector3.Cross(Vector3.up, look);
        SetMoveDir((look * movedir.z + right * movedir.x).normalized);
        SetRun(run);
    }

    public string GetPlayerName() => m_playerName;
    public Skills GetSkills() => m_skills;
    public IDoodadController GetDoodadController() => m_doodadController;
    public bool IsRiding() => m_doodadController is Sadle;
    public bool IsAttached() => m_attached;

    public void StartDoodadControl(IDoodadController controller)
    {
        m_doodadController = controller;
        m_attached = true;
        SetMoveDir(Vector3.zero);
    }

    public void StopDoodadControl()
    {
        IDoodadController controller = m_doodadController;
        m_doodadController = null;
        controller?.OnUseStop(this);
    }

    public void AttachStop() { m_attached = false; }

    protected override void FixedUpdate()
    {
        if (m_doodadController is Sadle saddle && saddle.m_attachPoint != null)
        {
            transform.position = saddle.m_attachPoint.position;
            transform.rotation = saddle.m_attachPoint.rotation;
            return;
        }
        base.FixedUpdate();
    }
}

/// <summary>The saddle: takes the rider's controls as the Controls RPC and drives the mount by them.</summary>
public class Sadle : MonoBehaviour, IDoodadController
{
    public enum Speed { NoChange, Stop, Walk, Run, Turn }

    public Transform m_attachPoint;
    public string m_attachAnimation = "attach_lox";
    public float m_runStaminaDrain = 10f;
    public float m_maxStamina = 100f;

    private Character m_character;
    private ZNetView m_nview;
    private MonsterAI m_monsterAI;
    private Speed m_speed = Speed.Stop;
    private Vector3 m_controlDir;
    private float m_stamina;

    private void Awake()
    {
        m_character = GetComponentInParent<Character>();
        m_nview = m_character != null ? m_character.GetComponent<ZNetView>() : null;
        m_monsterAI = m_character != null ? m_character.GetComponent<MonsterAI>() : null;
        m_stamina = m_maxStamina;
        m_nview?.Register<Vector3, int, float>("Controls", RPC_Controls);
    }

    private void FixedUpdate()
    {
        if (m_nview == null || !m_nview.IsOwner()) return;
        if (!UpdateRiding(Time.fixedDeltaTime) && m_speed != Speed.Stop) ResetControlls();
    }

    /// <summary>Forward keys walk (run with run held), back stops, otherwise the speed stays.</summary>
    public void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block)
    {
        Speed speed = moveDir.z > 0.5f ? (run ? Speed.Run : Speed.Walk) : moveDir.z < -0.5f ? Speed.Stop : Speed.NoChange;
        float skill = Player.m_localPlayer != null ? Player.m_localPlayer.GetSkills().GetSkillFactor(Skills.SkillType.Ride) : 0f;
        m_nview.InvokeRPC("Controls", lookDir, (int)speed, skill);
    }

    private void RPC_Controls(long sender, Vector3 rideDir, int rideSpeed, float skill)
    {
        m_controlDir = rideDir;
        if ((Speed)rideSpeed != Speed.NoChange) m_speed = (Speed)rideSpeed;
    }

    /// <summary>Drives the ridden mount for one step; false when nobody rides it.</summary>
    private bool UpdateRiding(float dt)
    {
        if (!HaveValidUser()) return false;
        if (m_controlDir.sqrMagnitude > 0f) m_character.SetLookDir(m_controlDir);
        bool moving = m_speed == Speed.Walk || m_speed == Speed.Run;
        bool run = m_speed == Speed.Run && m_stamina > 0f;
        m_character.SetMoveDir(moving ? m_controlDir.normalized : Vector3.zero);
        m_character.SetRun(run);
        if (run) m_stamina = Mathf.Max(0f, m_stamina - m_runStaminaDrain * dt);
        return true;
    }

    public void ResetControlls()
    {
        m_controlDir = Vector3.zero;
        m_speed = Speed.Stop;
        m_character?.SetMoveDir(Vector3.zero);
        m_character?.SetRun(false);
    }

    public bool HaveValidUser()
    {
        long user = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_user) : 0;
        return user != 0 && ZNet.instance != null && ZNet.instance.GetAllCharacterZDOS().Exists(z => z.m_uid.UserID == user && z != m_nview.GetZDO());
    }

    public float GetStamina() => m_stamina;

    /// <summary>Gets the player on when the saddle is free.</summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (!(user is Player player) || HaveValidUser() || !gameObject.activeInHierarchy) return false;
        m_nview.GetZDO().Set(ZDOVars.s_user, player.GetZDOID().UserID);
        player.StartDoodadControl(this);
        return true;
    }

    public void OnUseStop(Player player)
    {
        m_nview.GetZDO().Set(ZDOVars.s_user, 0L);
        ResetControlls();
    }
}

/// <summary>Writes the animation values to the animator and, for the owner, to the ZDO.</summary>
public class ZSyncAnimation : MonoBehaviour
{
    internal const int ZdoKeyBase = 438569;
    public static readonly int ForwardSpeed = GetHash("forward_speed");
    private Animator m_animator;
    private ZNetView m_nview;

    private void Awake()
    {
        m_animator = GetComponentInChildren<Animator>();
        m_nview = GetComponent<ZNetView>();
    }

    public static int GetHash(string name) => Animator.StringToHash(name);

    public void SetFloat(int hash, float value)
    {
        m_animator?.SetFloat(hash, value);
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner()) m_nview.GetZDO().Set(ZdoKeyBase + hash, value);
    }
}

/// <summary>The game's input layer over Unity's; the left stick reads LeftStick, set by the host.</summary>
public static class ZInput
{
    public static Vector2 LeftStick { get; set; }
    public static Vector2 GetJoyLeftStick() => LeftStick;
    public static bool GetKey(KeyCode key, bool logWhenNotAllowed = true) => Input.GetKey(key);
    public static bool GetKeyDown(KeyCode key, bool logWhenNotAllowed = true) => Input.GetKeyDown(key);
}

/// <summary>The terrain: flat ground at height 0.</summary>
public class ZoneSystem
{
    public static ZoneSystem instance { get; internal set; }

    public bool GetGroundHeight(Vector3 p, out float height)
    {
        height = 0f;
        return true;
    }
}
