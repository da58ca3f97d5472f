// Stand-in for the game's own classes, only as far as the mod and the example use them; no game
// logic. The methods that the mod patches are kept from inlining so that the patches run.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour {
    public Animator m_animator;
}

public class Humanoid : Character {
    private readonly Inventory m_inventory = new Inventory();

    public Inventory GetInventory() {
        return m_inventory;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EquipItem(ItemDrop.ItemData item) {
        m_inventory.Add(item);
        item.m_equipped = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UnequipItem(ItemDrop.ItemData item) {
        item.m_equipped = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetAnimationState(ItemDrop.ItemData.AnimationState state) {
    }
}

public class Player : Humanoid {
    public static Player m_localPlayer;

    // Whether the intro is running; the host sets it.
    public bool m_intro;

    public bool InIntro() {
        return m_intro;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update() {
    }
}

public class Inventory {
    private readonly List<ItemDrop.ItemData> m_items = new List<ItemDrop.ItemData>();

    public void Add(ItemDrop.ItemData item) {
        if (!m_items.Contains(item)) {
            m_items.Add(item);
        }
    }

    public List<ItemDrop.ItemData> GetEquipedtems() {
        return m_items.FindAll(x => x.m_equipped);
    }
}

public class ItemDrop : MonoBehaviour {
    public class ItemData {
        public GameObject m_dropPrefab;
        public bool m_equipped;

        // The weapon kinds that the mod's movement placeholders are numbered by.
        public enum AnimationState {
            Unarmed, OneHanded, TwoHanded, Bow, Shield, TorchRight, TorchLeft, Atgeir, BattleAxe, FishingRod
        }
    }
}
