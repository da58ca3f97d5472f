/*
 * Builds and applies alternate player animations in Valheim through BepInEx and Harmony patches.
 * When a Player starts, a prefix reads two asset bundles embedded in this assembly, gathers the
 * stock and custom clips, and maps placeholder names to clip names. It then builds an override
 * controller and keeps it, along with the animator's existing controller, in static fields. A
 * prefix on Player.Update sorts the current movement speed into one of four tiers and writes it to
 * animator parameters each frame, with a short delay before changing between two moving tiers. A
 * postfix on equipping and unequipping switches the local player's animator between the two stored
 * controllers, depending on whether an item with drop prefab "Ashbringer" is equipped, so it
 * depends on the Start prefix having run first.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace AthleticAnims
{
    /// <summary>
    /// BepInEx identifies the plugin by the id and name given in this attribute; MOD_GUID below is
    /// passed only to Harmony.
    /// </summary>
    [BepInPlugin("melsara.swordanims", "SwordAnims", "1.0")]
    // this tells bepinex to limit this mod to the game process "valheim.exe"
    [BepInProcess("valheim.exe")]
    public class Mod : BaseUnityPlugin
    {
        #region base
        private const string MOD_NAME = "AthleticAnims";
        private const string MOD_GUID = "melsara.athleticanims";
        private const string MOD_VERSION = "1.2";
        /// <summary>
        /// The Harmony id keeps these patches apart from other mods' patches on the same game
        /// methods.
        /// </summary>
        private readonly Harmony mHarmony = new Harmony(MOD_GUID);
        /// <summary>
        /// The constructor runs before Awake, so Globals is created and holds the logger before any
        /// patch below can execute.
        /// </summary>
        public Mod()
        {
            new Globals();
            Globals.Instance().BepInExLogger = Logger;
        }
        /// <summary>
        /// PatchAll also finds the nested Patches and PatchAnimOnEquip classes, because both carry
        /// the HarmonyPatch attribute.
        /// </summary>
        private void Awake()
        {
            // load patches from classes that use the HarmonyPatch attribute
            mHarmony.PatchAll();
        }
        #endregion

        [HarmonyPatch]
        public class Patches
        {
            #region commonvars
            /// <summary>
            /// This is set to true as soon as loading has been attempted, even when one of the
            /// bundles came back null.
            /// </summary>
            private static bool loadedbundle = false;
            private static AssetBundle assetBundle;
            private static AssetBundle newanim;
            /// <summary>
            /// These statics are shared by every Player, and each Player.Start run overwrites them,
            /// so they reflect the most recently started player.
            /// </summary>
            internal static RuntimeAnimatorController ORIGINALcontroller;
            /// <summary>
            /// Stays null until a Start prefix finishes building it, and is set to null again if
            /// MakeAOC returns null.
            /// </summary>
            internal static AnimatorOverrideController animatorOverrideController;
            #endregion
            #region patchcode
            /// <summary>
            /// Every exit path returns true, so the game's own Start always runs afterwards,
            /// whether or not the override was built.
            /// </summary>
            [HarmonyPatch(typeof(Player), "Start")]
            [HarmonyPrefix]
            static bool PStartPatch(ref Animator ___m_animator, ref Player __instance)
            {
                Log.Writer writer = Log.Get("PStartPatch");
                // Listing the behaviours only writes to the log; nothing later in the method reads
                // them.
                StateMachineBehaviour[] behaviours = ___m_animator.GetBehaviours<StateMachineBehaviour>();
                writer.Info($"animator has {behaviours.Length} behaviours");
                foreach (StateMachineBehaviour behaviour in behaviours)
                {
                    writer.Info($". {behaviour.name}");
                }

                writer.Info("getting params");

                // StringToHash is deterministic, so repeated Start calls store the same ints, and
                // Update can then use the hashes instead of parameter strings.
                Globals.Instance().SpeedSymbolHash = Animator.StringToHash("speed_symbol");
                Globals.Instance().AbsSpeedHash = Animator.StringToHash("abs_speed");
                Globals.Instance().MotionTimeHash = Animator.StringToHash("motion_time");
                Globals.Instance().ForwardSpeedHash = Animator.StringToHash("forward_speed");
                Globals.Instance().SidewaySpeedHash = Animator.StringToHash("sideway_speed");

                writer.Info("loading bundle");
                Assembly assembly = Assembly.GetExecutingAssembly();
                // Single throws unless exactly one resource name ends with this suffix, so a
                // missing or duplicated bundle ends the prefix at this point with an exception.
                var bundlename = assembly.GetManifestResourceNames().Single(str => str.EndsWith("athletic-anims-bundle"));
                assetBundle = AssetBundle.LoadFromStream(assembly.GetManifestResourceStream(bundlename));
                var newanimname = assembly.GetManifestResourceNames().Single(str => str.EndsWith("testanim"));
                newanim = AssetBundle.LoadFromStream(assembly.GetManifestResourceStream(newanimname));
                // Set before the null checks, so it does not mean that both bundles are usable.
                loadedbundle = true;

                // On failure, the surviving bundle is released and Start runs unmodified, while
                // the static controllers keep whatever an earlier Start left in them.
                if (null == assetBundle)
                {
                    writer.Warning("failed to load bundle");
                    if (null != newanim) newanim.Unload(false);
                    return true;
                }

                if (null == newanim)
                {
                    writer.Warning("Failed to get new animations");
                    assetBundle.Unload(false);
                    return true;
                }

                writer.Info("loading assets");
                // The `as` cast gives null if the asset is missing or is not a
                // RuntimeAnimatorController, and the check below handles both cases.
                var athleticBase = assetBundle.LoadAsset("Assets/_stuff/custom-player-animator.controller") as RuntimeAnimatorController;
                if (null == athleticBase)
                {
                    writer.Warning("failed to load custom RAC");
                    assetBundle.Unload(false);
                    newanim.Unload(false);
                    return true;
                }

                writer.Info("adding stock clips");
                // Stock clips from the live controller are collected first, so MakeAOC receives
                // the game's originals as well as the bundle clips.
                var stockClips = new AnimSwitcher.ClipList();
                stockClips.AddFromRAC(___m_animator.runtimeAnimatorController);

                writer.Info("adding custom clips");
                // Each AddFromBundle result is used for the next call, so the chain relies on it
                // returning the same list.
                stockClips
                    .AddFromBundle(assetBundle, "Assets/_stuff/dude2-idle-2hshoulder.anim")
                    .AddFromBundle(assetBundle, "Assets/_stuff/dude2-walk-unarmed.anim")
                    .AddFromBundle(assetBundle, "Assets/_stuff/dude2-walk-2hshoulder.anim")
                    .AddFromBundle(assetBundle, "Assets/_stuff/dude2-jog-unarmed.anim")
                    .AddFromBundle(assetBundle, "Assets/_stuff/dude2-jog-1h.anim")
                    .AddFromBundle(assetBundle, "Assets/_stuff/dude2-jog-2hshoulder.anim")
                    .AddFromBundle(assetBundle, "Assets/_stuff/dude2-jog-shield.anim")
                    .AddFromBundle(assetBundle, "Assets/_stuff/dude2-jog-torch-left.anim")
                    .AddFromBundle(assetBundle, "Assets/_stuff/dude2-jog-torch-right.anim")
                    .AddFromBundle(assetBundle, "Assets/_stuff/dude2-sprint-2hshoulder.anim")
                    .AddFromBundle(assetBundle, "Assets/_stuff/dude2-sprint-shield.anim")
                    .AddFromBundle(assetBundle, "Assets/_stuff/dude2-sprint-unarmed.anim")
                    .AddFromBundle(newanim, "Assets/NewAnimations/ZAttack1.anim")
                    .AddFromBundle(newanim, "Assets/NewAnimations/ZAttack2.anim")
                    .AddFromBundle(newanim, "Assets/NewAnimations/ZAttack3.anim")
                    .AddFromBundle(newanim, "Assets/NewAnimations/JogBack.anim")
                    .AddFromBundle(newanim, "Assets/NewAnimations/JogBR45.anim")
                    .AddFromBundle(newanim, "Assets/NewAnimations/JogForward.anim")
                    .AddFromBundle(newanim, "Assets/NewAnimations/JogFR45.anim")
                    .AddFromBundle(newanim, "Assets/NewAnimations/JogL90.anim")
                    .AddFromBundle(newanim, "Assets/NewAnimations/JogLB45.anim")
                    .AddFromBundle(newanim, "Assets/NewAnimations/JogLF45.anim")
                    .AddFromBundle(newanim, "Assets/NewAnimations/JogR90.anim")
                    .AddFromBundle(newanim, "Assets/NewAnimations/JogRB45.anim")
                    .AddFromBundle(newanim, "Assets/NewAnimations/ZIdle.anim")
                    .AddFromBundle(newanim, "Assets/NewAnimations/UpperAttack.anim")
                    .AddFromBundle(newanim, "Assets/NewAnimations/ZRun2.anim")
                    .AddFromBundle(newanim, "Assets/NewAnimations/ZSpecial.anim")
                    .AddFromBundle(newanim, "Assets/NewAnimations/ZWalk.anim")
                    .AddFromBundle(newanim, "Assets/NewAnimations/ZRun.anim")
                    ;

                writer.Info("unloading bundle");
                // Unload(false) frees the bundle data but keeps objects already loaded from it,
                // such as the controller and the clips, so all loading has to happen above this
                // point.
                assetBundle.Unload(false);
                newanim.Unload(false);

                writer.Info("patching animations");
                // Keys carry the "ph-" prefix and values name clips, for example "ZWalk" or
                // "dude2-jog-1h" from the bundles above; several keys may share one value, as
                // ph-attack-1 and ph-battleaxe-1 both map to ZAttack1.
                var remappings = new AnimSwitcher.ReplacementMap();
                remappings
                    .Add("ph-2hand-spear-attack-1", "2Hand-Spear-Attack1")
                    .Add("ph-2hand-spear-attack-3", "2Hand-Spear-Attack3")
                    .Add("ph-2hand-spear-attack-9", "2Hand-Spear-Attack9")
                    .Add("ph-atgeir-360-attack", "Atgeir360Attack")
                    .Add("ph-attack-1", "ZAttack1")
                    .Add("ph-attack-2", "ZAttack2")
                    .Add("ph-attack-3", "ZAttack3")
                    .Add("ph-axe-combo-2", "Axe combo 2")
                    .Add("ph-axe-combo-3", "Axe combo 3")
                    .Add("ph-battleaxe-1", "ZAttack1")
                    .Add("ph-battleaxe-2", "ZAttack2")
                    .Add("ph-battleaxe-alt-attack", "UpperAttack")
                    .Add("ph-battleaxe-combo-3", "ZAttack3")
                    .Add("ph-block-idle", "Block idle")
                    .Add("ph-bomb-throw", "BombThrow")
                    .Add("ph-bow-aim-idle", "Bow Aim Idle 01")
                    .Add("ph-bow-aim-recoil", "Bow Aim Recoil")
                    .Add("ph-bow-aim-walk-back", "Bow Aim Walk Back")
                    .Add("ph-bow-aim-walk-forward", "Bow Aim Walk Forward")
                    .Add("ph-bow-aim-walk-left", "Bow Aim Walk Left")
                    .Add("ph-bow-aim-walk-right", "Bow Aim Walk Right")
                    .Add("ph-challenge-accepted", "ChallengeAccepted")
                    .Add("ph-cheer", "Cheer")
                    .Add("ph-cooking", "Cooking")
                    .Add("ph-crouch-idle", "Crouch Idle")
                    .Add("ph-dive-0", "Dive")
                    .Add("ph-dying-backwards", "Dying Backwards")
                    .Add("ph-eat", "Eat")
                    .Add("ph-encumbered-idle", "Encumbered idle")
                    .Add("ph-encumbered-walk", "Encumbered walk")
                    .Add("ph-equip-back", "EquipBack")
                    .Add("ph-equip-loop", "EquipLoop")
                    .Add("ph-equip-mid", "EquipMid")
                    .Add("ph-forge", "Forge")
                    .Add("ph-greatsword-walk-back", "Great sword walk back")
                    .Add("ph-greatsword-walk-f", "Great sword walk f")
                    .Add("ph-guardian-power", "GuardianPower")
                    .Add("ph-hard-landing", "Hard Landing")
                    .Add("ph-hold-the-dragon", "Hold The Dragon")
                    .Add("ph-hold-the-mast", "Hold The Mast")
                    .Add("ph-interact", "Interact")
                    .Add("ph-interact-forward", "Interact_forward")
                    .Add("ph-javelin-stab", "Javelin Stab")
                    .Add("ph-jog-strafe-left", "Jog Strafe Left")
                    .Add("ph-jog-strafe-left-mirrored", "Jog Strafe Left mirrored")
                    .Add("ph-kick-step", "Kickstep")
                    .Add("ph-knife-jump-attack", "Knife JumpAttack")
                    .Add("ph-laying-sleeping", "Laying Sleeping")
                    .Add("ph-load", "Load")
                    .Add("ph-mace-alt-attack", "MaceAltAttack")
                    .Add("ph-no-no-no", "No no no")
                    .Add("ph-point", "Point")
                    .Add("ph-pre-landing", "Pre landing")
                    .Add("ph-punch-step-1", "Punchstep 1")
                    .Add("ph-punch-step-2", "Punchstep 2")
                    .Add("ph-reelin", "ReelIn")
                    .Add("ph-sitting-idle", "Sitting idle")
                    .Add("ph-sitting-chair", "SittingChair")
                    .Add("ph-sledge-attack-1", "ZSpecial")
                    .Add("ph-sneak-walk", "Sneak walk")
                    .Add("ph-standing-up", "Standing Up")
                    .Add("ph-standing-up-from-sit", "Standing Up from sit")
                    .Add("ph-swimming", "Swimming")
                    .Add("ph-sword-and-shield-idle", "Sword And Shield Idle")
                    .Add("ph-sword-and-shield-run-back", "Sword And Shield Run back")
                    .Add("ph-sword-and-shield-strafe-left", "Sword And Shield Strafe left")
                    .Add("ph-sword-and-shield-strafe-right", "Sword And Shield Strafe right")
                    .Add("ph-sword-and-shield-strafe-run-left", "Sword And Shield Strafe run left")
                    .Add("ph-sword-and-shield-strafe-run-right", "Sword And Shield Strafe run right")
                    .Add("ph-sword-and-shield-walk", "Sword And Shield Walk")
                    .Add("ph-sword-and-shield-walk-back", "Sword And Shield Walk Back")
                    .Add("ph-sword-attack-r4", "UpperAttack")
                    .Add("ph-throw", "Throw")
                    .Add("ph-thumbsup", "Thumbsup")
                    .Add("ph-treading-water", "Treading Water")
                    .Add("ph-waving", "Waving")
                    .Add("ph-workbench", "Workbench")
                    .Add("ph-axe-swing", "axe_swing")
                    .Add("ph-drink", "drink")
                    .Add("ph-fight-idle", "fight idle")
                    .Add("ph-flying-0", "flying")
                    .Add("ph-hammer-swing", "hammer_Swing")
                    .Add("ph-jump", "jump")
                    .Add("ph-knife-slash-0", "knife_slash0")
                    .Add("ph-knife-slash-1", "knife_slash1")
                    .Add("ph-knife-slash-2", "knife_slash2")
                    .Add("ph-player-stagger", "player_stagger")
                    .Add("ph-strafe-left", "strafe left")
                    .Add("ph-strafe-right", "strafe right")
                    .Add("ph-swing-hoe", "swing_hoe")
                    .Add("ph-swing-pickaxe", "swing_pickaxe")
                    .Add("ph-throw-spear", "throw_spear")

                    // see https://valheim.fandom.com/wiki/Modding:Player_animations
                    .Add("ph-mv-0-idle-unarmed", "Idle")
                    .Add("ph-mv-1-idle-1h", "Idle")
                    .Add("ph-mv-2-idle-2h-pickaxe", "ZIdle")
                    .Add("ph-mv-3-idle-bow", "Idle")
                    .Add("ph-mv-4-idle-shield", "Idle")
                    .Add("ph-mv-5-idle-torch-right", "Standing Torch Idle right")
                    .Add("ph-mv-6-idle-torch-left", "Standing Torch Idle left")
                    .Add("ph-mv-7-idle-atgeir", "ZIdle")
                    .Add("ph-mv-8-idle-battleaxe", "ZIdle")
                    .Add("ph-mv-9-idle-fishrod", "Idle_Fishing")

                    // in game: walk
                    .Add("ph-mv-0-walk-unarmed", "dude2-walk-unarmed")
                    .Add("ph-mv-1-walk-1h", "dude2-walk-unarmed")
                    .Add("ph-mv-2-walk-2h-pickaxe", "ZWalk")
                    .Add("ph-mv-3-walk-bow", "dude2-walk-unarmed")
                    .Add("ph-mv-4-walk-shield", "dude2-walk-unarmed")
                    .Add("ph-mv-5-walk-torch-right", "dude2-walk-unarmed")
                    .Add("ph-mv-6-walk-torch-left", "dude2-walk-unarmed")
                    .Add("ph-mv-7-walk-atgeir", "ZWalk")
                    .Add("ph-mv-8-walk-battleaxe", "ZWalk")
                    .Add("ph-mv-9-walk-fishrod", "ZWalk")

                    // known placeholders for jog and run
                    .Add("ph-mv-0-jog-unarmed", "dude2-jog-unarmed")
                    .Add("ph-mv-1-jog-1h", "dude2-jog-1h")
                    .Add("ph-mv-2-jog-2h-pickaxe", "JogForward")
                    .Add("ph-mv-3-jog-bow", "dude2-jog-unarmed")
                    .Add("ph-mv-4-jog-shield", "dude2-jog-shield")
                    .Add("ph-mv-5-jog-torch-right", "dude2-jog-torch-right")
                    .Add("ph-mv-6-jog-torch-left", "dude2-jog-torch-left")
                    .Add("ph-mv-7-jog-atgeir", "JogForward")
                    .Add("ph-mv-8-jog-battleaxe", "JogForward")
                    .Add("ph-mv-9-jog-fishrod", "JogForward")
                    .Add("ph-mv-0-run-unarmed", "dude2-sprint-unarmed")
                    .Add("ph-mv-1-run-1h", "dude2-sprint-shield")
                    .Add("ph-mv-2-run-2h-pickaxe", "ZRun2")
                    .Add("ph-mv-3-run-bow", "dude2-sprint-unarmed")
                    .Add("ph-mv-4-run-shield", "dude2-sprint-shield")
                    .Add("ph-mv-5-run-torch-right", "dude2-sprint-shield")
                    .Add("ph-mv-6-run-torch-left", "dude2-sprint-shield")
                    .Add("ph-mv-7-run-atgeir", "ZRun2")
                    .Add("ph-mv-8-run-battleaxe", "ZRun2")
                    .Add("ph-mv-9-run-fishrod", "ZRun2");

                writer.Info("making AOC");
                // The controller is captured before the override is built, so the equip postfix
                // can restore it later; this reads the same animator that ___m_animator refers to.
                ORIGINALcontroller = __instance.m_animator.runtimeAnimatorController;
                animatorOverrideController = AnimSwitcher.MakeAOC(
                    athleticBase,
                    remappings,
                    stockClips,
                    __instance.m_animator.runtimeAnimatorController);
                // On this path ORIGINALcontroller has already been replaced while the override is
                // null, and the game's Start still runs.
                if (null == animatorOverrideController)
                {
                    writer.Warning("failed to make AOC");
                    return true;
                }

                // Only players still in the intro get this call, which replays the "Intro
                // Valkyria" state on the animator after the setup above.
                if (__instance.InIntro())
                {
                    writer.Info("(bugfix) restarting intro state");
                    ___m_animator.Play("Intro Valkyria");
                }
                writer.Info("done");
                return true;
            }

            /// <summary>
            /// Runs before every Player.Update and returns true, so the game's update still
            /// follows.
            /// </summary>
            [HarmonyPatch(typeof(Player), "Update")]
            [HarmonyPrefix]
            static bool PatchPlayerUpdate(ref Animator ___m_animator)
            {
                Globals globals = Globals.Instance();
                // Each animator keeps its own tier and wait, so players don't share them.
                Globals.SpeedTier tier = globals.SpeedTiers.GetOrCreateValue(___m_animator);
                var currentStateInfo = ___m_animator.GetCurrentAnimatorStateInfo(0);

                // Both speeds are read back from the animator, so this depends on values written
                // earlier in the animator parameters.
                var forwardSpeed = ___m_animator.GetFloat(globals.ForwardSpeedHash);
                var sidewaySpeed = ___m_animator.GetFloat(globals.SidewaySpeedHash);
                // The larger magnitude wins: with forward -2.0 and sideways 0.5, absSpeed is 2.0,
                // which passes 1.61 but not 4.05, so speedSym becomes 2.
                var absSpeed = Mathf.Max(Mathf.Abs(forwardSpeed), Mathf.Abs(sidewaySpeed));
                int speedSym = 0;

                // Every bound is exclusive: exactly 4.05 gives tier 2, exactly 1.61 gives tier 1,
                // and 0.05 or less gives tier 0.
                if (absSpeed > 4.05f)
                {
                    speedSym = 3;
                }
                else if (absSpeed > 1.61)
                {
                    speedSym = 2;
                }
                else if (absSpeed > 0.05)
                {
                    speedSym = 1;
                }

                // A change between two nonzero tiers waits until more than 0.1 s of consecutive
                // frames have asked for a change; at 0.02 s per frame it lands after about seven
                // frames. Changes to or from tier 0 apply at once, so starts and stops are not
                // delayed.
                if (tier.CurrentSpeedSym != speedSym)
                {
                    if (tier.DeltaSinceSymSwitchRequest > 0.1f || speedSym == 0 || tier.CurrentSpeedSym == 0)
                    {
                        ___m_animator.SetInteger(globals.SpeedSymbolHash, speedSym);
                        // Resetting the wait here means the next change between moving tiers has
                        // to build up its own delay.
                        tier.DeltaSinceSymSwitchRequest = 0.0f;
                        tier.CurrentSpeedSym = speedSym;
                    }
                    else
                        tier.DeltaSinceSymSwitchRequest += Time.deltaTime;
                }
                else
                    tier.DeltaSinceSymSwitchRequest = 0;

                // Unlike the tier, abs_speed is written every frame with no delay.
                ___m_animator.SetFloat(globals.AbsSpeedHash, absSpeed);

                return true;
            }

            /// <summary>
            /// Writes the numeric state to standard output on each call and leaves the ref argument
            /// untouched, so the original method receives it as passed.
            /// </summary>
            [HarmonyPatch(typeof(Humanoid), "SetAnimationState")]
            [HarmonyPrefix]
            static bool PatchSetAnimationState(ref ItemDrop.ItemData.AnimationState state)
            {
                Console.Out.WriteLine($"PatchSetAnimationState: {(int)state}");
                return true;
            }
            #endregion

            /// <summary>
            /// TargetMethods supplies the two methods to patch, so one postfix serves both
            /// equipping and unequipping.
            /// </summary>
            [HarmonyPatch]
            internal static class PatchAnimOnEquip
            {
                // Unequipping runs the same switch, so taking the sword off restores the stock
                // controller.
                static IEnumerable<MethodBase> TargetMethods()
                {
                    // AccessTools.Method finds the method by name alone, including non-public
                    // ones.
                    yield return AccessTools.Method(typeof(Humanoid), "EquipItem");
                    yield return AccessTools.Method(typeof(Humanoid), "UnequipItem");
                }

                static void Postfix()
                {
                    // The postfix runs for every Humanoid that equips or unequips an item, but it
                    // always switches the local player's animator. The switch is evaluated against
                    // the local player's current equipment, not against the humanoid that made the
                    // call.
                    if (Player.m_localPlayer == null) return;

                    // The comparison is exact and case-sensitive, and the ?. operator makes an
                    // item without a drop prefab count as no match.
                    bool has_ash = Player.m_localPlayer.GetInventory().GetEquipedtems().Exists(i => i.m_dropPrefab?.name == "Ashbringer");

                    if (has_ash)
                    {
                        Debug.Log("Changing Animations to 2h");
                        // This relies on PStartPatch having built the override; before that, or
                        // after a failed build, the field holds null.
                        AnimatorEx.SwitchAnimatorController(Player.m_localPlayer.m_animator, Mod.Patches.animatorOverrideController);
                    }
                    else
                    {
                        Debug.Log("Changing Animations to Stock");
                        // Restores whatever controller the most recent Player.Start captured,
                        // which may belong to a different Player instance than the local one.
                        AnimatorEx.SwitchAnimatorController(Player.m_localPlayer.m_animator, Mod.Patches.ORIGINALcontroller);
                    }
                }
            }
        }
    }

    public class Util
    {
    }

}
