// Stand-in for the game's world start: Game.Start brings up the network objects, the prefabs and
// the local player on flat ground at the origin.
using UnityEngine;

public class Game : MonoBehaviour
{
    public static Game instance { get; private set; }

    private void Awake() { instance = this; }

    /// <summary>Starts the world: network, terrain, prefabs and the local player.</summary>
    private void Start()
    {
        ZNet.instance = new ZNet();
        ZDOMan.instance = new ZDOMan();
        ZRoutedRpc.instance = new ZRoutedRpc(ZDOMan.GetSessionID());
        ZoneSystem.instance = new ZoneSystem();
        ZNetScene.instance = new ZNetScene();
        foreach (GameObject prefab in Prefabs.All()) ZNetScene.instance.AddPrefab(prefab);
        Instantiate(ZNetScene.instance.GetPrefab("Player"), Vector3.zero, Quaternion.identity);
    }

    /// <summary>
    /// Another client on this machine: its RPC table joins the routed RPCs, and its player's
    /// character, owned by that client, appears at the given spot.
    /// </summary>
    public static ZRoutedRpc AddPeer(long session, Vector3 at)
    {
        var rpc = new ZRoutedRpc(session);
        ZRoutedRpc.Peers.Add(rpc);
        GameObject peer = ZNetScene.instance.CreateObject(ZNetScene.instance.GetPrefab("Player"), ZDOMan.instance.CreateNewZDO(at, session));
        peer.GetComponent<Player>().m_playerName = "Peer" + session;
        return rpc;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
        ZRoutedRpc.instance = null;
        ZNetScene.instance = null;
        ZDOMan.instance = null;
        ZNet.instance = null;
        ZoneSystem.instance = null;
        ZRoutedRpc.Peers.Clear();
    }
}

/// <summary>The prefabs the world knows: the player, the Lox and Boar creatures and a few rocks.</summary>
internal static class Prefabs
{
    internal static GameObject[] All()
    {
        return new[]
        {
            Creature<Player>("Player", "Tester", 4f, 7f),
            Mount(),
            Creature<Humanoid>("Boar", "$enemy_boar", 3f, 6f, Weapon("Boar_base_attack", "$item_boar_bite", "bite")),
            Rock("rock1_mountain", new Vector3(6f, 4f, 6f)),
            Rock("rock4_coast", new Vector3(4f, 3f, 5f)),
        };
    }

    private static GameObject Creature<T>(string name, string displayName, float speed, float runSpeed, params GameObject[] items) where T : Character
    {
        GameObject go = GameObject.Prefab(name);
        go.AddComponent<ZNetView>();
        go.AddComponent<Animator>();
        go.AddComponent<ZSyncAnimation>();
        go.AddComponent<Rigidbody>();
        go.AddComponent<CapsuleCollider>();
        T character = go.AddComponent<T>();
        character.m_name = displayName;
        character.m_speed = speed;
        character.m_runSpeed = runSpeed;
        go.GetComponent<Animator>().runtimeAnimatorController = new RuntimeAnimatorController
        {
            animationClips = new[] { new AnimationClip { name = "idle" }, new AnimationClip { name = "walk" }, new AnimationClip { name = "run" } },
        };
        if (character is Humanoid humanoid) humanoid.m_defaultItems = items;
        return go;
    }

    /// <summary>A tamable creature with three attacks and a hidden saddle child.</summary>
    private static GameObject Mount()
    {
        GameObject go = Creature<Humanoid>("Lox", "$enemy_lox", 3f, 7f,
            Weapon("lox_bite", "$item_lox_bite", "attack_bite"), Weapon("lox_stomp", "$item_lox_stomp", "attack_stomp"),
            Weapon("lox_ram", "$item_lox_ram", "attack_ram"));
        go.AddComponent<MonsterAI>();
        go.AddComponent<Tameable>();
        GameObject saddleObject = GameObject.Prefab("saddle", go.transform);
        saddleObject.SetActive(false);
        Sadle saddle = saddleObject.AddComponent<Sadle>();
        saddle.m_attachPoint = GameObject.Prefab("attach", saddleObject.transform).transform;
        saddle.m_attachPoint.localPosition = new Vector3(0f, 2.5f, 0f);
        return go;
    }

    private static GameObject Weapon(string name, string itemName, string animation)
    {
        GameObject go = GameObject.Prefab(name);
        ItemDrop drop = go.AddComponent<ItemDrop>();
        drop.m_itemData.m_shared.m_name = itemName;
        drop.m_itemData.m_shared.m_attack = new Attack { m_attackAnimation = animation };
        return go;
    }

    private static GameObject Rock(string name, Vector3 size)
    {
        GameObject go = GameObject.Prefab(name);
        go.AddComponent<ZNetView>();
        GameObject body = GameObject.Prefab("body", go.transform);
        body.transform.localPosition = new Vector3(0f, size.y / 2f, 0f);
        body.AddComponent<MeshRenderer>().size = size;
        body.AddComponent<BoxCollider>().size = size;
        return go;
    }
}
