// Stand-in for the game, which cannot run here: only the members that the plug-in calls, with the
// names and signatures that its Harmony patches find. A stagger goes Stagger -> ZSyncAnimation.SetTrigger
// -> RPC_SetTrigger -> the animator; there is no network, and MessageHud and DamageText print what
// they would show.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    public enum Faction { Players, ForestMonsters, Boss }

    private static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public Faction m_faction;
    public bool m_boss;
    public bool m_staggerWhenBlocked = true;
    public float m_staggerDamageFactor;
    public float m_health = 100f;
    public EffectList m_hitEffects = new EffectList();
    public EffectList m_critHitEffects = new EffectList();
    private ZSyncAnimation m_zanim;
    private Animator m_animator;

    protected virtual void Awake()
    {
        // Nothing removes a character from this list here, so destroyed ones stay in it; the game
        // removes them in OnDestroy.
        s_characters.Add(this);
        m_zanim = GetComponent<ZSyncAnimation>();
        m_animator = GetComponent<Animator>();
    }

    public static List<Character> GetAllCharacters() => s_characters;

    public bool IsBoss() => m_boss;
    public bool IsPlayer() => this is Player;
    public bool IsDead() => m_health <= 0f;
    public float GetHealth() => m_health;
    /// <summary>
    /// Maximum health is the current m_health here, while the game keeps a separate maximum.
    /// </summary>
    public float GetMaxHealth() => m_health;
    public Vector3 GetCenterPoint() => transform.position + Vector3.up;
    public Vector3 GetTopPoint() => transform.position + Vector3.up * 2f;
    public ZDOID GetZDOID() => new ZDOID();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Stagger(Vector3 forceDirection) => m_zanim.SetTrigger("stagger");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsStaggering() => m_animator.GetCurrentAnimatorStateInfo(0).tagHash == ZSyncAnimation.GetHash("stagger");
}

public class Humanoid : Character
{
    protected override void Awake() => base.Awake();
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
}

public class ZSyncAnimation : MonoBehaviour
{
    private Animator m_animator;

    private void Awake() => m_animator = GetComponent<Animator>();

    public static int GetHash(string name) => Animator.StringToHash(name);

    public void SetTrigger(string name) => RPC_SetTrigger(0L, name);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_SetTrigger(long sender, string name) => m_animator.SetTrigger(name);
}

/// <summary>The network id of an object; there is no network here.</summary>
public struct ZDOID { }

public class EffectList
{
    public class EffectData
    {
        public GameObject m_prefab;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    /// <summary>Instantiates each prefab as a child of the parent, at the given position.</summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent, float scale, int variant, ZDOID ownerId)
    {
        var created = new List<GameObject>();
        foreach (EffectData data in m_effectPrefabs)
        {
            var go = new GameObject(data.m_prefab.name + "(Clone)");
            go.transform.position = basePos;
            go.transform.SetParent(baseParent, true);
            created.Add(go);
        }
        return created.ToArray();
    }
}

public class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance = new MessageHud();

    public void ShowMessage(MessageType type, string text, int amount, object icon, bool showAmount, bool addToLog) =>
        Console.WriteLine($"[HUD {type}] {text}");
}

public class DamageText
{
    public enum TextType { Bonus }

    public static DamageText instance = new DamageText();

    public void ShowText(TextType type, Vector3 pos, string text, bool mySelf) =>
        Console.WriteLine($"[floating text {type} at {pos}] {text}");
}
