// Stand-in for the game itself (its types stand in the global namespace): the members the plug-ins
// call and patch, with the parameter and field names the patches bind to, and what the host needs.
// One peer owns every object; nothing is rendered or sent over a network.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

public class Game : MonoBehaviour
{
    public void Start() => Debug.Log("Game started");
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    private void Awake() => instance = this;
    public void OnMorning() => Debug.Log("Morning");
}

public class StoreGui : MonoBehaviour
{
    public static StoreGui instance;
    // The coins the host says the local player holds.
    public int m_playerCoins;
    private void Awake() => instance = this;
    /// <summary>
    /// Returns the number the host set; the game instead counts the coins in the local player's
    /// inventory.
    /// </summary>
    public int GetPlayerCoins() => this.m_playerCoins;
}

public class Localization
{
    public static readonly Localization instance = new Localization();
    private readonly Dictionary<string, string> words = new Dictionary<string, string>();
    public void AddWord(string key, string text) => this.words[key] = text;
    public string Localize(string text) => Regex.Replace(text, @"\$(\w+)", m => this.words.TryGetValue(m.Groups[1].Value, out string word) ? word : m.Value);
}

public class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

public class Hud
{
    public static readonly Hud instance = new Hud();
    public void StaminaBarNoStaminaFlash() => Debug.Log("The stamina bar flashes");
}

public class SEMan
{
    // No status effect changes the drain here.
    public void ModifyRunStaminaDrain(float baseDrain, ref float drain)
    {
    }
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public int m_stack = 1;
        public bool m_equiped;
    }
}

public class UITooltip : MonoBehaviour
{
    public string m_topic;
    public string m_text;
}

public readonly record struct ZDOID(long id)
{
    public static ZDOID None => default;
}

public class ZDO
{
    public readonly ZDOID m_uid;
    private readonly Dictionary<string, ZDOID> ids = new Dictionary<string, ZDOID>();
    public ZDO(ZDOID uid) => this.m_uid = uid;
    public void Set(string name, ZDOID id) => this.ids[name] = id;
    public ZDOID GetZDOID(string name) => this.ids.TryGetValue(name, out ZDOID id) ? id : ZDOID.None;
}

public class ZDOMan
{
    public static readonly ZDOMan instance = new ZDOMan();
    private readonly Dictionary<ZDOID, ZDO> objects = new Dictionary<ZDOID, ZDO>();

    public ZDO CreateNewZDO()
    {
        ZDO zdo = new ZDO(new ZDOID(this.objects.Count + 1));
        this.objects[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => this.objects.TryGetValue(id, out ZDO zdo) ? zdo : null;
}

public class ZNetScene
{
    public static readonly ZNetScene instance = new ZNetScene();
    public readonly Dictionary<ZDOID, GameObject> m_instances = new Dictionary<ZDOID, GameObject>();
    public GameObject FindInstance(ZDOID id) => this.m_instances.TryGetValue(id, out GameObject go) ? go : null;
}

public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;

    private void Awake()
    {
        this.m_zdo = ZDOMan.instance.CreateNewZDO();
        ZNetScene.instance.m_instances[this.m_zdo.m_uid] = this.gameObject;
    }

    public bool IsValid() => this.m_zdo != null;
    public ZDO GetZDO() => this.m_zdo;
}

public class ZRoutedRpc
{
    public static readonly ZRoutedRpc instance = new ZRoutedRpc();
    private readonly Dictionary<string, Delegate> functions = new Dictionary<string, Delegate>();

    public void Register<T>(string name, Action<long, T> f) => this.functions[name] = f;
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => this.functions[name] = f;

    // One peer: the call reaches the handler registered under that name.
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        // The handler receives the target peer id as its first argument, whereas across the game's
        // network it receives the sending peer's id.
        if (this.functions.TryGetValue(methodName, out Delegate f)) f.DynamicInvoke(parameters.Prepend(targetPeerID).ToArray());
    }
}

public class BaseAI : MonoBehaviour
{
    public bool m_smoothMovement = true;
    public float m_moveMinAngle = 10f;
    public float m_jumpInterval;
}

public class Character : MonoBehaviour
{
    public string m_name;
    public bool m_tamed;
    public ZNetView m_nview;
    public Vector3 m_moveDir;
    public Vector3 m_lookDir = Vector3.forward;
    public bool m_run;
    public readonly List<string> m_messages = new List<string>();

    protected virtual void Awake() => this.m_nview = this.GetComponent<ZNetView>();

    public string GetHoverName() => this.m_name;
    public bool IsTamed() => this.m_tamed;
    public GameObject GetVisual() => this.transform.GetChild(1).gameObject;
    public ZDOID GetZDOID() => this.m_nview.GetZDO().m_uid;
    /// <summary>
    /// Always 0 here; the game returns the owning peer's id from the object's ZDO.
    /// </summary>
    public long GetOwner() => 0L;
    public BaseAI GetBaseAI() => this.GetComponent<BaseAI>();
    public void SetMoveDir(Vector3 dir) => this.m_moveDir = dir;
    public void SetRun(bool run) => this.m_run = run;
    public void SetLookDir(Vector3 dir) => this.m_lookDir = dir;
    public void Jump() => Debug.Log(this.m_name + " jumps");

    public void Message(MessageHud.MessageType type, string msg)
    {
        Console.WriteLine($"[{type}] {msg}");
        this.m_messages.Add(msg);
    }

    // Lays a character out as the game's prefabs are: the visual is the root's second child and
    // holds a part of its own. A creature also gets its AI and Tameable.
    public static T Create<T>(string prefabName, string hoverName, bool tamed = false) where T : Character
    {
        GameObject root = new GameObject(prefabName + "(Clone)");
        new GameObject("EyePos").transform.parent = root.transform;
        GameObject visual = new GameObject("Visual");
        visual.transform.parent = root.transform;
        new GameObject("Body").transform.parent = visual.transform;
        root.AddComponent<ZNetView>();
        root.AddComponent<CapsuleCollider>();
        T character = root.AddComponent<T>();
        character.m_name = hoverName;
        character.m_tamed = tamed;
        if (!(character is Player))
        {
            root.AddComponent<BaseAI>();
            root.AddComponent<Tameable>();
        }
        return character;
    }
}

public class Humanoid : Character
{
    public virtual void AttachStart(Transform attachPoint, bool hideWeapons, bool isBed, string attachAnimation, Vector3 detachOffset)
    {
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();
    public CapsuleCollider m_collider;
    public SEMan m_seman = new SEMan();
    public bool m_attack;
    public float m_lastHoverInteractTime;
    public float m_stamina = 100f;
    public Transform m_attachPoint;

    protected override void Awake()
    {
        base.Awake();
        this.m_collider = this.GetComponent<CapsuleCollider>();
        s_players.Add(this);
    }

    public static List<Player> GetAllPlayers() => s_players;

    public void Interact(GameObject go, bool hold) => go.GetComponentInParent<Tameable>()?.Interact(this, hold);

    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun)
    {
        // Moving or any action gets a seated player up.
        if (this.IsAttached() && (movedir != Vector3.zero || attack || secondaryAttack || block || blockHold || jump || crouch)) this.AttachStop();
        // Only the move direction and attack are stored; the game's SetControls also acts on run,
        // block, jump and crouch.
        this.m_moveDir = movedir;
        this.m_attack = attack;
    }

    /// <summary>
    /// Returns the stored run flag and ignores moveDir and dt; the game checks stamina and drains
    /// it over dt while the player runs.
    /// </summary>
    public bool CheckRun(Vector3 moveDir, float dt) => this.m_run;

    public void OnDeath() => Debug.Log(this.m_name + " died");

    public override void AttachStart(Transform attachPoint, bool hideWeapons, bool isBed, string attachAnimation, Vector3 detachOffset)
    {
        this.m_attachPoint = attachPoint;
        this.transform.position = attachPoint.position;
    }

    public void AttachStop() => this.m_attachPoint = null;
    public bool IsAttached() => this.m_attachPoint != null;
    public void UseStamina(float v) => this.m_stamina = Math.Max(0f, this.m_stamina - v);
    public bool HaveStamina(float amount = 0f) => this.m_stamina > amount;
}

public class Tameable : MonoBehaviour
{
    private ZNetView m_nview;
    private Character m_character;

    public void Awake()
    {
        this.m_nview = this.GetComponent<ZNetView>();
        this.m_character = this.GetComponent<Character>();
    }

    // The game's own interaction: the user pets the creature.
    public bool Interact(Humanoid user, bool hold)
    {
        user.Message(MessageHud.MessageType.Center, this.m_character.GetHoverName() + " is pet");
        return true;
    }
}
