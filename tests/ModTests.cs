/*
 * Drives the Player methods that the mod patches, the way the game would, and checks what they
 * leave on the stub animator. Frame sets both speed floats and a 0.06 s deltaTime before each
 * Update. The tests then read speed_symbol and abs_speed back, check that Start builds the
 * override controller and replays the intro, and check the log line from SetAnimationState and the
 * controller switch when Ashbringer is equipped.
 */
using System;
using AthleticAnims;
using UnityEngine;
using Xunit;

public class ModTests {
    /// <summary>
    /// StringToHash gives the same number for the same name, so these keys match whatever the mod
    /// reads and writes.
    /// </summary>
    static readonly int Forward = Animator.StringToHash("forward_speed");
    static readonly int Sideway = Animator.StringToHash("sideway_speed");
    static readonly int SpeedSymbol = Animator.StringToHash("speed_symbol");
    static readonly int AbsSpeed = Animator.StringToHash("abs_speed");

    static void Frame(Player player, float forward, float sideway) {
        player.m_animator.SetFloat(Forward, forward);
        player.m_animator.SetFloat(Sideway, sideway);
        Time.deltaTime = 0.06f;
        player.Update();
    }

    [Fact]
    public void ModLoadsAndItsPatchesApply() {
        var player = Host.LocalPlayer();
        Host.Output(() => {
            player.Start();
            Frame(player, 0f, 0f);
            Frame(player, 1f, 0f);
        });

        Assert.Equal(1, player.m_animator.GetInteger(SpeedSymbol));
        Assert.Equal(1f, player.m_animator.GetFloat(AbsSpeed));
        // Host's static constructor already created the one Mod, so a second Globals is expected
        // to throw.
        Assert.Throws<Exception>(() => new Globals());
    }

    [Fact]
    public void PlayerUpdateSetsSpeedTiersAndHoldsChangesBetweenMovingTiers() {
        var player = Host.LocalPlayer();
        Host.Output(player.Start);
        // forward, sideways, then speed_symbol after the frame; each frame takes 0.06 s.
        float[,] frames = {
            { 0f, 0f, 0 }, { 0.04f, 0f, 0 }, { 0.1f, 0f, 1 },
            { 2f, 0f, 1 }, { 0.1f, 0f, 1 }, { 2f, 0f, 1 }, { 2f, 0f, 1 }, { 2f, 0f, 2 },
            { 0f, -5f, 2 }, { 0f, -5f, 2 }, { 0f, -5f, 3 },
            { 0f, 0f, 0 }, { 5f, 0f, 3 },
        };
        // Traced: starting from 0, a speed of 0.04 stays tier 0 and 0.1 reaches tier 1 at once. At
        // 2, tier 1 holds until the third frame in a row, 0.18 s, and the 0.1 frame in between
        // restarts that count. Sideways -5 needs three frames to reach tier 3. Speed 0 drops to
        // tier 0 at once, and 5 from tier 0 jumps straight to 3.
        for (int i = 0; i < frames.GetLength(0); i++) {
            Frame(player, frames[i, 0], frames[i, 1]);
            Assert.Equal((int)frames[i, 2], player.m_animator.GetInteger(SpeedSymbol));
            // abs_speed is expected to be the larger absolute value of the two speeds, so {0, -5}
            // gives 5.
            Assert.Equal(Math.Max(Math.Abs(frames[i, 0]), Math.Abs(frames[i, 1])), player.m_animator.GetFloat(AbsSpeed));
        }

        // Another player's frames neither hold nor reset this one's tier.
        var other = new Player { m_animator = new Animator() };
        Frame(other, 0f, 0f);
        Frame(player, 5f, 0f);
        // The other player's tier is 0, so speed 2 gives it tier 2 in one frame, with no hold
        // carried over from the first player.
        Frame(other, 2f, 0f);
        Assert.Equal(2, other.m_animator.GetInteger(SpeedSymbol));
    }

    [Fact]
    public void SetAnimationStatePrintsTheState() {
        var player = Host.LocalPlayer();
        string output = Host.Output(() => player.SetAnimationState(ItemDrop.ItemData.AnimationState.TwoHanded));
        // TwoHanded is the third enum member, value 2.
        Assert.Contains("PatchSetAnimationState: 2", output);
    }

    [Fact]
    public void PlayerStartBuildsTheOverrideControllerAndReplaysTheIntro() {
        var player = Host.LocalPlayer();
        // InIntro then returns true, and the test expects Start to play "Intro Valkyria".
        player.m_intro = true;
        string output = Host.Output(() => {
            player.Start();
            player.EquipItem(new ItemDrop.ItemData { m_dropPrefab = new GameObject("Ashbringer") });
        });

        Assert.Contains("(PStartPatch) done", output);
        Assert.True(player.m_animator.GetCurrentAnimatorStateInfo(0).IsName("Intro Valkyria"));
        var aoc = Assert.IsType<AnimatorOverrideController>(player.m_animator.runtimeAnimatorController);
        // The jog placeholder takes the mod's clip, and both attack placeholders take ZAttack1.
        // The idle placeholder falls through to the stock Idle. 'Block idle' isn't found, so
        // ph-block-idle keeps its own clip.
        Assert.Equal("dude2-jog-unarmed", aoc["ph-mv-0-jog-unarmed"].name);
        Assert.Equal("ZAttack1", aoc["ph-attack-1"].name);
        Assert.Equal("ZAttack1", aoc["ph-battleaxe-1"].name);
        Assert.Equal("Idle", aoc["ph-mv-0-idle-unarmed"].name);
        Assert.Equal("ph-block-idle", aoc["ph-block-idle"].name);
        Assert.Contains("replacement clip 'Block idle' not found", output);
    }

    [Fact]
    public void EquippingAshbringerSwitchesToTheOverrideControllerAndBack() {
        var player = Host.LocalPlayer();
        var stock = player.m_animator.runtimeAnimatorController;
        var ashbringer = new ItemDrop.ItemData { m_dropPrefab = new GameObject("Ashbringer") };
        Host.Output(() => {
            player.Start();
            player.EquipItem(ashbringer);
        });
        Assert.IsType<AnimatorOverrideController>(player.m_animator.runtimeAnimatorController);

        // An item with no drop prefab doesn't match, and unequipping the sword puts the stock back.
        Host.Output(() => player.EquipItem(new ItemDrop.ItemData()));
        // An item with a null drop prefab leaves the override controller on.
        Assert.IsType<AnimatorOverrideController>(player.m_animator.runtimeAnimatorController);
        Host.Output(() => player.UnequipItem(ashbringer));
        // The very same stock instance comes back, not a copy.
        Assert.Same(stock, player.m_animator.runtimeAnimatorController);
    }
}
