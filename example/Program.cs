// Plays the mod loader's and the game's part: loads the mod as BepInEx would, then runs a player
// through a few frames over the stand-ins in stubs/.
using System;
using System.Reflection;
using AthleticAnims;
using UnityEngine;

// BepInEx creates the plug-in, and the engine then calls its private Awake.
var mod = new Mod();
// Awake is private, so it is found with NonPublic and invoked on the instance before any player
// method below runs.
typeof(Mod).GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(mod, null);

var stock = new RuntimeAnimatorController {
    name = "stock player controller",
    animationClips = new[] {
        new AnimationClip { name = "Idle" }, new AnimationClip { name = "jump" }, new AnimationClip { name = "Cheer" }
    }
};
var animator = new Animator { runtimeAnimatorController = stock };
animator.behaviours.Add(new StateMachineBehaviour { name = "footsteps" });
// With m_intro true, InIntro returns true. The stub Start is empty, so if the line below prints
// true, the intro state was played by the mod's code.
var player = new Player { name = "Player", m_animator = animator, m_intro = true };
Player.m_localPlayer = player;

player.Start();
Console.WriteLine($"intro replayed: {animator.GetCurrentAnimatorStateInfo(0).IsName("Intro Valkyria")}");

// Each row is forward then sideways speed. Each speed is repeated over three 0.06 s frames, which
// ModTests shows a change between moving tiers needs. abs_speed should be the larger absolute
// value, so {3, -4.5} prints 4.5.
float[,] speeds = { { 0f, 0f }, { 1f, 0f }, { 3f, 0f }, { 3f, 0f }, { 3f, 0f }, { 3f, -4.5f }, { 3f, -4.5f }, { 3f, -4.5f }, { 0f, 0f } };
for (int i = 0; i < speeds.GetLength(0); i++) {
    animator.SetFloat(Animator.StringToHash("forward_speed"), speeds[i, 0]);
    animator.SetFloat(Animator.StringToHash("sideway_speed"), speeds[i, 1]);
    // The stub never advances Time by itself, so the host sets the frame time before every Update.
    Time.deltaTime = 0.06f;
    player.Update();
    Console.WriteLine($"forward {speeds[i, 0]}, sideways {speeds[i, 1]}: " +
                      $"speed_symbol {animator.GetInteger(Animator.StringToHash("speed_symbol"))}, " +
                      $"abs_speed {animator.GetFloat(Animator.StringToHash("abs_speed"))}");
}

// Should log "PatchSetAnimationState: 2", TwoHanded being value 2 of the enum.
player.SetAnimationState(ItemDrop.ItemData.AnimationState.TwoHanded);

// The item is recognised by its drop prefab; ModTests shows that an item without one doesn't
// switch the controller.
var ashbringer = new ItemDrop.ItemData { m_dropPrefab = new GameObject("Ashbringer") };
player.EquipItem(ashbringer);
// ToString prints "name (type)". If the controller isn't an override controller, the ?. yields
// null and the clip part prints empty; otherwise ModTests expects dude2-jog-unarmed.
Console.WriteLine($"with Ashbringer: {animator.runtimeAnimatorController}, ph-mv-0-jog-unarmed plays " +
                  $"{(animator.runtimeAnimatorController as AnimatorOverrideController)?["ph-mv-0-jog-unarmed"]}");
// Unequipping the sword should put the stock controller back.
player.UnequipItem(ashbringer);
Console.WriteLine($"with Ashbringer taken off: {animator.runtimeAnimatorController}");
player.EquipItem(new ItemDrop.ItemData { m_dropPrefab = new GameObject("AxeBronze") });
Console.WriteLine($"with another item: {animator.runtimeAnimatorController}");
