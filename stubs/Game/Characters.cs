// Stand-in for the game's creatures: characters and players, their AI, taming and saddles, hits,
// attacks and projectiles, in the plain form that lets the plugin's patches run. Methods the plugin
// patches keep its parameter names and are not inlined, so each patch applies.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using Object = UnityEngine.Object;

public static class Skills
{
    public enum SkillType { None, ElementalMagic }
}

public class HitData
{
    public enum HitType { Undefined, EnemyHit, PlayerHit, Burning }

    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public float GetTotalDamage() =>
            m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;
    }

    public DamageTypes m_damage;
    public HitType m_hitType;
    public ZDOID m_attacker;

    public void SetAttacker(Character attacker) => m_attacker = attacker != null ? attacker.GetZDOID() : ZDOID.None;

    public Character GetAttacker()
    {
        GameObject go = ZNetScene.instance.FindInstance(m_attacker);
        return go != null ? go.GetComponent<Character>() : null;
    }

    public float GetTotalDamage() => m_damage.GetTotalDamage();
}

[Serializable]
public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    public bool HasEffects() => Array.Exists(m_effectPrefabs, e => e != null && e.m_enabled && e.m_prefab != null);

    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f)
    {
        var created = new List<GameObject>();
        foreach (EffectData effect in m_effectPrefabs)
        {
            if (effect != null && effect.m_enabled && effect.m_prefab != null)
                created.Add(Object.Instantiate(effect.m_prefab, basePos, baseRot));
        }
        return created.ToArray();
    }
}

public class Ragdoll : MonoBehaviour
{
    public EffectList m_removeEffect = new EffectList();
}

/// <summary>Records the triggers set, in place of an animator.</summary>
public class ZSyncAnimation : MonoBehaviour
{
    [NonSerialized] public readonly List<string> m_triggers = new List<string>();

    public void SetTrigger(string name) => m_triggers.Add(name);
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;
    public TMP_Text m_messageText;
    public TMP_Text m_messageCenterText;

    private void Awake() => instance = this;

    public void ShowMessage(MessageType type, string text)
    {
        (type == MessageType.Center ? m_messageCenterText : m_messageText).text = text;
    }
}

public interface IDoodadController { }

public class Character : MonoBehaviour
{
    public enum Faction { Players, AnimalsVeg, PlainsMonsters, MistlandsMonsters }

    private static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public Faction m_faction;
    public float m_health = 100f;
    public float m_runSpeed = 7f;
    public float m_swimDepth = 2f;
    public bool m_aiSkipTarget;
    public EffectList m_deathEffects = new EffectList();
    public Action m_onDeath;
    protected ZNetView m_nview;
    protected ZSyncAnimation m_zanim;
    private BaseAI m_baseAI;
    private float m_lavaHeatLevel;
    private bool m_dead;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_zanim = GetComponent<ZSyncAnimation>();
        m_baseAI = GetComponent<BaseAI>();
        s_characters.Add(this);
        m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
    }

    protected virtual void OnDestroy() => s_characters.Remove(this);

    protected virtual void FixedUpdate()
    {
        if (m_nview.IsOwner())
            UpdateLava(Time.fixedDeltaTime);
    }

    public static List<Character> GetAllCharacters() => s_characters;

    public ZDOID GetZDOID() => m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    public bool IsTamed() => m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_tamed);
    public bool IsDead() => m_dead;
    /// <summary>
    /// The maximum here is always the m_health field, whereas the game's character reads its
    /// maximum from its network object and uses m_health only as the default.
    /// </summary>
    public float GetMaxHealth() => m_health;
    public float GetHealth() => m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health);
    public void SetHealth(float health) => m_nview.GetZDO().Set(ZDOVars.s_health, health);
    /// <summary>
    /// Swimming is judged here only by height: with a water level of 30 and m_swimDepth of 2, a
    /// character counts as swimming once its y is below 28. The game's character instead keeps a
    /// swimming flag that its water and physics update sets.
    /// </summary>
    public bool IsSwimming() => transform.position.y < ZoneSystem.instance.m_waterLevel - m_swimDepth;

    public virtual void Message(MessageHud.MessageType type, string msg) { }

    /// <summary>
    /// showText is ignored here; the game's character shows the healed amount as floating text when
    /// it is true.
    /// </summary>
    public void Heal(float hp, bool showText = true) => SetHealth(Mathf.Clamp(GetHealth() + hp, 0f, GetMaxHealth()));

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetSlideAngle() => 45f;

    /// <summary>Heat builds up while standing in lava and cools off outside it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateLava(float dt)
    {
        bool inLava = ZoneSystem.instance.IsLava(transform.position);
        m_lavaHeatLevel = Mathf.Clamp(m_lavaHeatLevel + (inLava ? dt : -dt), 0f, 1f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (m_nview.IsValid())
            m_nview.InvokeRPC("RPC_Damage", hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Damage(long sender, HitData hit)
    {
        if (!m_nview.IsOwner() || m_dead)
            return;
        float damage = hit.GetTotalDamage();
        SetHealth(GetHealth() - damage);
        if (m_baseAI != null)
            m_baseAI.OnDamaged(damage, hit.GetAttacker());
        if (GetHealth() <= 0f)
            OnDeath();
    }

    private void OnDeath()
    {
        m_dead = true;
        m_onDeath?.Invoke();
        ZNetScene.instance.Destroy(gameObject);
    }
}

public class Humanoid : Character
{
    [SerializeField] internal Transform m_rightHand;
    protected Inventory m_inventory;
    private ItemDrop.ItemData m_rightItem;
    private Attack m_currentAttack;

    protected override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory("Inventory", null, 8, 4);
    }

    public Inventory GetInventory() => m_inventory;
    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem;

    /// <summary>A consumable is eaten, a weapon is taken in hand.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        ItemDrop.ItemData.ItemType type = item.m_shared.m_itemType;
        if (type == ItemDrop.ItemData.ItemType.Consumable)
        {
            (inventory ?? m_inventory).RemoveOneItem(item);
        }
        else if (type == ItemDrop.ItemData.ItemType.OneHandedWeapon || type == ItemDrop.ItemData.ItemType.TwoHandedWeapon)
        {
            m_rightItem = item;
            item.m_equipped = true;
        }
    }

    /// <summary>The attack's trigger fires on the next frame, in place of the animation event.</summary>
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        if (m_rightItem == null || m_currentAttack != null)
            return false;
        Attack attack = (secondaryAttack ? m_rightItem.m_shared.m_secondaryAttack : m_rightItem.m_shared.m_attack).Clone();
        if (!attack.Start(this, m_rightItem))
            return false;
        m_currentAttack = attack;
        return true;
    }

    protected virtual void Update()
    {
        Attack attack = m_currentAttack;
        m_currentAttack = null;
        attack?.OnAttackTrigger();
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public float m_maxInteractDistance = 3f;
    private long m_playerID;
    private string m_playerName = "";
    private GameObject m_hovering;
    private IDoodadController m_doodadController;

    public void SetPlayerID(long playerID, string name)
    {
        m_playerID = playerID;
        m_playerName = name;
    }

    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_playerName;
    public GameObject GetHoverObject() => m_hovering;
    public IDoodadController GetDoodadController() => m_doodadController;
    public bool IsAttached() => m_doodadController != null;
    public void StartDoodadControl(IDoodadController controller) => m_doodadController = controller;
    public void StopDoodadControl() => m_doodadController = null;

    public override void Message(MessageHud.MessageType type, string msg)
    {
        if (this == m_localPlayer && MessageHud.instance != null)
            MessageHud.instance.ShowMessage(type, msg);
    }

    protected override void Update()
    {
        base.Update();
        if (this == m_localPlayer)
            UpdateHover();
    }

    /// <summary>Hovers the nearest other creature within reach, in place of the camera ray.</summary>
    private void UpdateHover()
    {
        m_hovering = null;
        float best = m_maxInteractDistance;
        foreach (Character c in GetAllCharacters())
        {
            float distance = Vector3.Distance(c.transform.position, transform.position);
            if (c != this && distance <= best)
            {
                best = distance;
                m_hovering = c.gameObject;
            }
        }
    }
}

public class BaseAI : MonoBehaviour
{
    public float m_viewRange = 50f;
    protected Character m_character;
    protected ZNetView m_nview;

    protected virtual void Awake()
    {
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
    }

    private void FixedUpdate()
    {
        if (m_nview.IsOwner() && !m_character.IsDead())
            UpdateAI(Time.fixedDeltaTime);
    }

    protected virtual void UpdateAI(float dt) { }

    /// <summary>Players and tamed creatures against the rest; plant eaters are no one's enemy.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b)
            return false;
        bool aPlayerSide = a.m_faction == Character.Faction.Players || a.IsTamed();
        bool bPlayerSide = b.m_faction == Character.Faction.Players || b.IsTamed();
        if (aPlayerSide == bPlayerSide)
            return false;
        return (aPlayerSide ? b : a).m_faction != Character.Faction.AnimalsVeg;
    }

    /// <summary>The nearest living enemy in view that is not skipped as a target.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Character FindEnemy()
    {
        Character best = null;
        float bestDistance = m_viewRange;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c.IsDead() || c.m_aiSkipTarget || !IsEnemy(m_character, c))
                continue;
            float distance = Vector3.Distance(c.transform.position, transform.position);
            if (distance <= bestDistance)
            {
                best = c;
                bestDistance = distance;
            }
        }
        return best;
    }

    public virtual void OnDamaged(float damage, Character attacker) { }

    /// <summary>The stand-in's AI neither alerts others nor shares its target, nor patrols.</summary>
    private void SetAlerted(bool alert) { }
    private void SetTargetInfo(ZDOID targetID) { }

    public void SetPatrolPoint() { }
    public void ResetPatrolPoint() { }
}

public class MonsterAI : BaseAI
{
    public List<ItemDrop> m_consumeItems = new List<ItemDrop>();
    public float m_consumeRange = 2f;
    public Action<ItemDrop> m_onConsumedItem;
    private Character m_targetCreature;
    private GameObject m_follow;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void Awake() => base.Awake();

    protected override void UpdateAI(float dt)
    {
        UpdateTarget(m_character, dt, out _, out _);
        UpdateConsumeItem();
    }

    public Character GetTargetCreature() => m_targetCreature;
    public GameObject GetFollowTarget() => m_follow;
    public void SetFollowTarget(GameObject go) => m_follow = go;

    /// <summary>Keeps a living target, else looks for one; it is seen and heard while in view.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateTarget(Character character, float dt, out bool canHearTarget, out bool canSeeTarget)
    {
        if (m_targetCreature != null && m_targetCreature.IsDead())
            m_targetCreature = null;
        if (m_targetCreature == null)
            m_targetCreature = FindEnemy();
        canHearTarget = canSeeTarget = m_targetCreature != null &&
            Vector3.Distance(m_targetCreature.transform.position, transform.position) <= m_viewRange;
    }

    /// <summary>The attacker becomes the target.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnDamaged(float damage, Character attacker)
    {
        if (attacker != null)
            m_targetCreature = attacker;
    }

    /// <summary>Eats a dropped item in reach when its prefab is one of the consume items.</summary>
    private void UpdateConsumeItem()
    {
        foreach (ItemDrop drop in ItemDrop.s_instances.ToArray())
        {
            if (drop == null || Vector3.Distance(drop.transform.position, transform.position) > m_consumeRange)
                continue;
            string prefab = ZNetView.GetPrefabName(drop.gameObject);
            if (!m_consumeItems.Exists(item => item != null && item.gameObject.name == prefab))
                continue;
            m_onConsumedItem?.Invoke(drop);
            ZNetScene.instance.Destroy(drop.gameObject);
            return;
        }
    }
}

public class Tameable : MonoBehaviour
{
    public Vector3 m_dropSaddleOffset = new Vector3(0f, 1f, -1f);
    public float m_dropItemVel = 5f;
    public Sadle m_saddle;
    public ItemDrop m_saddleItem;
    private ZNetView m_nview;
    private Character m_character;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
        if (!m_nview.IsValid())
            return;
        m_nview.Register("AddSaddle", RPC_AddSaddle);
        MonsterAI ai = GetComponent<MonsterAI>();
        if (ai != null)
            ai.m_onConsumedItem = OnConsumedItem;
        if (HaveSaddle())
            SetSaddle(true);
    }

    public bool IsTamed() => m_character.IsTamed();
    public void Tame() => m_nview.GetZDO().Set(ZDOVars.s_tamed, true);
    public bool HaveSaddle() => m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_haveSaddleHash);
    public string GetHoverName() => m_character.m_name;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        string text = GetHoverName();
        if (IsTamed())
            text += " ( $hud_tame )\n[<color=yellow><b>$KEY_Use</b></color>] $hud_pet";
        return text;
    }

    /// <summary>No item has a use on a creature here.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    /// <summary>A press on a tamed creature tells it to follow the user, or to stay.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        MonsterAI ai = GetComponent<MonsterAI>();
        if (hold || !IsTamed() || ai == null)
            return false;
        bool follow = ai.GetFollowTarget() == null;
        ai.SetFollowTarget(follow ? user.gameObject : null);
        user.Message(MessageHud.MessageType.Center, GetHoverName() + (follow ? " $hud_tamefollow" : " $hud_tamestay"));
        return true;
    }

    private void RPC_AddSaddle(long sender)
    {
        if (!m_nview.IsOwner() || HaveSaddle())
            return;
        m_nview.GetZDO().Set(ZDOVars.s_haveSaddleHash, true);
        SetSaddle(true);
    }

    /// <summary>Takes the saddle off and throws its item away from the user.</summary>
    public bool DropSaddle(Vector3 userPoint)
    {
        if (!HaveSaddle())
            return false;
        m_nview.GetZDO().Set(ZDOVars.s_haveSaddleHash, false);
        SetSaddle(false);
        SpawnSaddle(transform.position - userPoint);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetSaddle(bool enabled)
    {
        if (m_saddle != null)
            m_saddle.gameObject.SetActive(enabled);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SpawnSaddle(Vector3 flyDirection)
    {
        GameObject drop = Object.Instantiate(m_saddleItem.gameObject, transform.TransformPoint(m_dropSaddleOffset), Quaternion.identity);
        Rigidbody body = drop.GetComponent<Rigidbody>();
        if (body != null)
            body.AddForce((Vector3.up + flyDirection.normalized) * m_dropItemVel, ForceMode.VelocityChange);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnConsumedItem(ItemDrop item) => m_nview.GetZDO().Set(ZDOVars.s_tameLastFeeding, Time.time);
}

public class Sadle : MonoBehaviour, IDoodadController
{
    public float m_maxStamina = 200f;
    public float m_swimStaminaDrain = 10f;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponentInParent<ZNetView>();
        m_nview.Register<Vector3>("RemoveSaddle", RPC_RemoveSaddle);
    }

    public Tameable GetTameable() => GetComponentInParent<Tameable>();
    public Character GetCharacter() => GetComponentInParent<Character>();
    public float GetMaxStamina() => m_maxStamina;
    public float GetStamina() => m_nview.GetZDO().GetFloat(ZDOVars.s_stamina, m_maxStamina);

    /// <summary>A press mounts the player; the alternative press takes the saddle off.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || !(character is Player player) || !GetTameable().HaveSaddle())
            return false;
        if (alt)
        {
            m_nview.InvokeRPC("RemoveSaddle", character.transform.position);
            return true;
        }
        m_nview.GetZDO().Set(ZDOVars.s_user, player.GetZDOID().UserID);
        player.StartDoodadControl(this);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_RemoveSaddle(long sender, Vector3 userPoint)
    {
        if (m_nview.IsOwner())
            GetTameable().DropSaddle(userPoint);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseStamina(float v) => m_nview.GetZDO().Set(ZDOVars.s_stamina, Mathf.Clamp(GetStamina() - v, 0f, m_maxStamina));

    private void FixedUpdate()
    {
        if (Player.m_localPlayer != null && ReferenceEquals(Player.m_localPlayer.GetDoodadController(), this))
            UpdateRiding(Time.fixedDeltaTime);
    }

    /// <summary>Swimming under a rider costs stamina.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateRiding(float dt)
    {
        if (GetCharacter().IsSwimming())
            UseStamina(m_swimStaminaDrain * dt);
    }
}

[Serializable]
public class Attack
{
    public string m_attackAnimation = "";
    public float m_attackStamina;
    public float m_attackEitr;
    public float m_attackHealthPercentage;
    public bool m_consumeItem;
    public GameObject m_attackProjectile;
    public float m_projectileVel = 10f;
    public EffectList m_startEffect = new EffectList();
    public EffectList m_triggerEffect = new EffectList();
    public EffectList m_trailStartEffect = new EffectList();
    public EffectList m_hitEffect = new EffectList();
    private Humanoid m_character;
    private ItemDrop.ItemData m_weapon;

    public Attack Clone() => (Attack)MemberwiseClone();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Start(Humanoid character, ItemDrop.ItemData weapon)
    {
        m_character = character;
        m_weapon = weapon;
        m_startEffect.Create(character.transform.position, character.transform.rotation);
        return true;
    }

    /// <summary>A projectile attack throws its projectile ahead; a consumed item is used up.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnAttackTrigger()
    {
        Transform t = m_character.transform;
        m_triggerEffect.Create(t.position, t.rotation);
        if (m_attackProjectile != null)
        {
            GameObject go = Object.Instantiate(m_attackProjectile, t.position + Vector3.up * 1.5f + t.forward, t.rotation);
            go.GetComponent<Projectile>().Setup(m_character, t.forward * m_projectileVel);
        }
        if (m_consumeItem)
            m_character.GetInventory().RemoveOneItem(m_weapon);
    }
}

public class Projectile : MonoBehaviour
{
    public float m_gravity = 9.81f;
    public EffectList m_hitEffects = new EffectList();
    private ZNetView m_nview;
    private Character m_owner;
    private Vector3 m_vel;
    private bool m_didHit;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    public void Setup(Character owner, Vector3 velocity)
    {
        m_owner = owner;
        m_vel = velocity;
    }

    /// <summary>Flies under gravity and hits the ground.</summary>
    private void FixedUpdate()
    {
        if (!m_nview.IsOwner() || m_didHit)
            return;
        m_vel += Vector3.up * (-m_gravity * Time.fixedDeltaTime);
        Vector3 p = transform.position + m_vel * Time.fixedDeltaTime;
        transform.position = p;
        float ground = ZoneSystem.instance.GetSolidHeight(p);
        if (p.y <= ground)
            OnHit(null, new Vector3(p.x, ground, p.z), false, Vector3.up);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnHit(Collider collider, Vector3 hitPoint, bool water, Vector3 normal)
    {
        if (m_didHit)
            return;
        m_didHit = true;
        m_hitEffects.Create(hitPoint, Quaternion.identity);
        ZNetScene.instance.Destroy(gameObject);
    }
}

public class VisEquipment : MonoBehaviour
{
    /// <summary>Attaches a copy of the item's held or back visual to the joint.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private GameObject AttachItem(int itemHash, int variant, Transform joint, bool enableEquipEffects = true, bool backAttach = false)
    {
        GameObject prefab = ObjectDB.instance.GetItemPrefab(itemHash);
        Transform attach = prefab == null ? null : (backAttach ? prefab.transform.Find("attach_back") : null) ?? prefab.transform.Find("attach");
        if (attach == null)
            return null;
        GameObject go = Object.Instantiate(attach.gameObject, joint, false);
        go.transform.localPosition = Vector3.zero;
        go.transform.localRotation = Quaternion.identity;
        return go;
    }
}

public class Game : MonoBehaviour
{
    public static Game instance;

    private void Awake() => instance = this;

    /// <summary>Spawns the local player at the origin.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        GameObject go = Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), Vector3.zero, Quaternion.identity);
        Player.m_localPlayer = go.GetComponent<Player>();
        Player.m_localPlayer.SetPlayerID(ZNet.GetUID() * 1000L + 1L, "Player");
    }
}
