/*
 * Lets a player ride tamed Lox, Boars and Wolves, and optionally other players, by patching game
 * methods through Harmony. Awake binds the settings and applies every patch class nested here. A
 * postfix on Tameable.Awake adds MountPoint children to each animal, and the Tameable.Interact
 * prefix, when the modifier key is held, attaches the player to one of them and writes the rider
 * or passenger ZDOID into the animal's ZDO. While the player is riding, the SetControls prefix
 * turns their input into a world direction and sends it by routed RPC to the animal's owner, who
 * moves the animal. The static isMounted, isPassenger and mount fields hold this client's ride
 * state, which dismount, death and OnDestroy clear.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace MountUp
{
    [BepInPlugin("Ralnelor.MountUp", "Mount Up", "0.10.0")]
    [BepInProcess("valheim.exe")]
    public class Mount : BaseUnityPlugin
    {
        /// <summary>
        /// The Harmony id ties every patch applied through this instance to it, which is what
        /// UnpatchSelf in OnDestroy removes.
        /// </summary>
        private readonly Harmony harmony = new Harmony("Ralnelor.MountUp");
        // Called by Unity when the game first loads. Think of this like "Main".
        private void Awake()
        {
            // Config.Bind reads the key from this plugin's config file or creates it with the
            // given default; the patches read each entry's Value when they run, not once here.
            canMountLox = Config.Bind("General", "CanMountLox", true, "Can Lox be mounted");
            canMountWolf = Config.Bind("General", "CanMountWolf", true, "Can Wolves be mounted");
            canMountBoar = Config.Bind("General", "CanMountBoar", true, "Can Boars be mounted");
            // Off by default; this is the only gate for PlayerInteract_Patch besides the modifier
            // key.
            canMountPlayer = Config.Bind("General", "CanMountPlayer", false, "Experimental: Can Players be mounted");

            // Only a Lox gets a passenger seat, because the Tameable Awake postfix creates
            // PassengerMountPoint only for that name.
            loxPassenger = Config.Bind("General", "LoxPassenger", true, "Can Lox carry a second passenger");

            // Checked with Input.GetKey at the moment of interaction, so the key must already be
            // held when the interact key is pressed; without it, interaction behaves as in the
            // base game.
            mountModifierKey = Config.Bind("General", "MountModifierKey", KeyCode.LeftShift, "This key plus your interact key will attempt to mount");

            // Gates both the extra drain in the CheckRun prefix and the empty-stamina run check in
            // the SetControls prefix.
            runningMountsUseStamina = Config.Bind("Stamina", "RunningMountsUseStamina", false, "If you run with a mount, it uses Stamina");
            // Each modifier scales a base drain of 5 per second; with the Lox default of 0.5 the
            // base becomes 2.5 before status effects adjust it.
            LoxStaminaModifier = Config.Bind("Stamina", "LoxStaminaModifier", .5F, "Modifier to stamina usage with running Lox");
            WolfStaminaModifier = Config.Bind("Stamina", "WolfStaminaModifier", .75F, "Modifier to stamina usage with running Wolf");
            BoarStaminaModifier = Config.Bind("Stamina", "BoarStaminaModifier", 1F, "Modifier to stamina usage with running Boar");

            // PatchAll scans this assembly for [HarmonyPatch] classes, so every nested patch class
            // below becomes active from here on.
            harmony.PatchAll();
            // Kept in a static field so the static patch methods, which have no plugin instance,
            // can log.
            logger = Logger;
        }

        // Called when plugin is no longer active, do cleanup here. Might not actually be called.
        private void OnDestroy()
        {
            // Resetting the static ride state means the player is treated as unmounted if the
            // plugin is loaded again in the same process.
            harmony.UnpatchSelf();
            isMounted = false;
            isPassenger = false;
            mount = null;
        }

        /// <summary>
        /// Static because Harmony patch methods are static and read these directly.
        /// </summary>
        private static ConfigEntry<bool> canMountLox;
        private static ConfigEntry<bool> canMountBoar;
        private static ConfigEntry<bool> canMountWolf;
        private static ConfigEntry<bool> canMountPlayer;

        private static ConfigEntry<bool> loxPassenger;
        private static ConfigEntry<KeyCode> mountModifierKey;

        private static ConfigEntry<bool> runningMountsUseStamina;
        private static ConfigEntry<float> LoxStaminaModifier;
        private static ConfigEntry<float> BoarStaminaModifier;
        private static ConfigEntry<float> WolfStaminaModifier;

        public static ManualLogSource logger;

        /// <summary>
        /// True while the local player is the driver; set in the Interact prefix and cleared by the
        /// SetControls and OnDeath prefixes.
        /// </summary>
        public static bool isMounted = false;
        /// <summary>
        /// True while the local player sits in a Lox's passenger seat; it does not set isMounted,
        /// so no controls are forwarded.
        /// </summary>
        public static bool isPassenger = false;
        /// <summary>
        /// The Character being ridden in either role, or null when the local player rides nothing.
        /// </summary>
        public static Character mount = null;

        


        // Handles RPCs coming from MountControl calls.
        // To allow non-owners to control the mounts
        [HarmonyPatch(typeof(Tameable), "Awake")]
        private static class Tameable_Awake_Patch
        {
            /// <summary>
            /// Runs on the animal's owner when a MountControl RPC arrives; if the ZDOID has no
            /// instance on this client, nothing happens. A zero direction stops the animal, any
            /// other direction steers it.
            /// </summary>
            public static void RPC_MountControl(long sender, ZDOID characterID, Vector3 movedir, bool run)
            {
                GameObject animal = ZNetScene.instance.FindInstance(characterID);
                if (animal != null)
                {
                    Character character = animal.GetComponent<Character>();
                    if (character)
                    {
                        if (movedir != Vector3.zero)
                        {
                            MoveTowards(character, movedir, run);
                        }
                        else
                        {
                            StopMoving(character);
                        }
                    }
                }
            }

            /// <summary>
            /// Disables the animal's BaseAI on the owner's client so that only MountControl calls
            /// set its movement there.
            /// </summary>
            public static void RPC_Mount(long sender, ZDOID characterID)
            {
                GameObject animal = ZNetScene.instance.FindInstance(characterID);
                if (animal != null)
                {
                    Character character = animal.GetComponent<Character>();
                    if (character)
                    {
                        character.GetBaseAI().enabled = false;
                    }
                }
            }
            /// <summary>
            /// Turns the owner's BaseAI back on; sent by the rider when dismounting or dying.
            /// </summary>
            public static void RPC_Unmount(long sender, ZDOID characterID)
            {
                GameObject animal = ZNetScene.instance.FindInstance(characterID);
                if (animal != null)
                {
                    Character character = animal.GetComponent<Character>();
                    if (character)
                    {
                        character.GetBaseAI().enabled = true;
                    }
                }
            }

            /// <summary>
            /// Local offsets under the animal's child 1; the Lox rider seat sits higher and further
            /// forward than its passenger seat.
            /// </summary>
            static Vector3 loxMountPos = new Vector3(0f, 2.989f, 1.27f);
            static Vector3 loxPassengerPos = new Vector3(0f, 2.54f, -.36f);
            static Vector3 boarMountPos = new Vector3(0f, .406f, 0f);
            static Vector3 wolfMountPos = new Vector3(0f, .541f, .257f);

            /// <summary>
            /// If the last child of child 1 is already called MountPoint, nothing is added, so a
            /// second Awake on the same object creates no duplicates. PassengerMountPoint is
            /// created before MountPoint, leaving MountPoint last and the passenger seat
            /// second-to-last, the order the Interact prefix reads by childCount - 1 and - 2.
            /// </summary>
            static void Postfix(ref Tameable __instance, ZNetView ___m_nview)
            {
                Transform attachPoint = __instance.transform.GetChild(1).GetChild(__instance.transform.GetChild(1).childCount - 1);
                if (!attachPoint.name.Equals("MountPoint"))
                {
                    logger.LogInfo("Created MountPoint for: " + __instance.name);
                    // Remains zero for any tameable whose name is not in the switch below, so its
                    // MountPoint sits at the parent's origin.
                    Vector3 pos = Vector3.zero;

                    if (__instance.name.Equals("Lox(Clone)"))
                    {
                        GameObject passengerMountPoint = new GameObject("PassengerMountPoint");
                        passengerMountPoint.transform.parent = __instance.transform.GetChild(1);
                        passengerMountPoint.transform.rotation = __instance.transform.rotation;
                        passengerMountPoint.transform.localPosition = loxPassengerPos;
                    }

                    GameObject mountPoint = new GameObject("MountPoint");
                    mountPoint.transform.parent = __instance.transform.GetChild(1);
                    mountPoint.transform.rotation = __instance.transform.rotation;
                    // Instantiated Unity objects get the "(Clone)" suffix, so the match is on the
                    // spawned name.
                    switch (__instance.name)
                    {

                        case "Lox(Clone)":
                            pos = loxMountPos;
                            break;
                        case "Boar(Clone)":
                            pos = boarMountPos;
                            break;
                        case "Wolf(Clone)":
                            pos = wolfMountPos;
                            break;
                    }
                    mountPoint.transform.localPosition = pos;
                }
            }


            /// <summary>
            /// Shared by every animal this client moves; a jump fires and resets it once it has
            /// reached the AI's jump interval.
            /// </summary>
            static float m_jumpTimer = 0;
            /// <summary>
            /// With smooth movement the animal moves along its own facing, and speed drops with the
            /// angle to the wanted direction: with m_moveMinAngle 90 and an angle of 45,
            /// speedFactor is 1 - 0.5 = 0.5, and at 90 or more it is 0. Without smooth movement it
            /// moves only once it faces within m_moveMinAngle; otherwise it stops and only turns.
            /// </summary>
            private static void MoveTowards(Character character, Vector3 dir, bool run)
            {
                dir = dir.normalized;
                LookTowards(character, dir);
                if (character.GetBaseAI().m_smoothMovement)
                {
                    float angle = Vector3.Angle(dir, character.GetVisual().transform.forward);
                    float speedFactor = 1f - Mathf.Clamp01(angle / character.GetBaseAI().m_moveMinAngle);
                    Vector3 moveDir = character.GetVisual().transform.forward * speedFactor;
                    // Keeps the vertical part of the requested direction, which the facing-based
                    // vector would otherwise replace.
                    moveDir.y = dir.y;
                    character.SetMoveDir(moveDir);
                    character.SetRun(run);
                    if (character.GetBaseAI().m_jumpInterval > 0f && m_jumpTimer >= character.GetBaseAI().m_jumpInterval)
                    {
                        m_jumpTimer = 0f;
                        character.Jump();
                    }
                }
                else if (IsLookingTowards(character, dir, character.GetBaseAI().m_moveMinAngle))
                {
                    character.SetMoveDir(dir);
                    character.SetRun(run);
                    if (character.GetBaseAI().m_jumpInterval > 0f && m_jumpTimer >= character.GetBaseAI().m_jumpInterval)
                    {
                        m_jumpTimer = 0f;
                        character.Jump();
                    }
                }
                else
                {
                    StopMoving(character);
                }
            }

            /// <summary>
            /// Setting the look direction to the current facing stops any turn that is still in
            /// progress.
            /// </summary>
            private static void StopMoving(Character character)
            {
                character.SetMoveDir(Vector3.zero);
                Vector3 dir = character.GetVisual().transform.forward;
                LookTowards(character, dir);
            }

            /// <summary>
            /// Both vectors are flattened, so only horizontal heading counts, and the comparison is
            /// strict: an angle equal to minAngle is not facing.
            /// </summary>
            private static bool IsLookingTowards(Character character, Vector3 dir, float minAngle)
            {
                dir.y = 0f;
                Vector3 forward = character.GetVisual().transform.forward;
                forward.y = 0f;
                return Vector3.Angle(dir, forward) < minAngle;
            }

            private static void LookTowards(Character character, Vector3 dir)
            {
                character.SetLookDir(dir);
            }
        }

        // Sends RPCs to the owner of the character being mounted
        [HarmonyPatch(typeof(Game), "Start")]
        private static class Game_Start_Patch
        {
            /// <summary>
            /// Registered on Game.Start so the handlers exist before any ride begins; each name and
            /// argument type list must match the InvokeRoutedRPC calls (ZDOID, Vector3, bool for
            /// MountControl).
            /// </summary>
            private static void Postfix()
            {
                ZRoutedRpc instance = ZRoutedRpc.instance;
                instance.Register<ZDOID, Vector3, bool>("MountControl", Tameable_Awake_Patch.RPC_MountControl);
                instance.Register<ZDOID>("Mount", Tameable_Awake_Patch.RPC_Mount);
                instance.Register<ZDOID>("Unmount", Tameable_Awake_Patch.RPC_Unmount);
            }
        }

        // Allows mounting by changing the Tameable's interact function
        [HarmonyPatch(typeof(Tameable), "Interact")]
        class Tameable_Interact_Patch
        {
            /// <summary>
            /// Returning true lets the original Interact run; returning false skips it. Hold
            /// interactions, invalid net views, untamed animals, species disabled in config, and
            /// presses without the modifier key all fall through to the normal behaviour.
            /// </summary>
            static bool Prefix(ref Humanoid user, ref bool hold, ZNetView ___m_nview, Character ___m_character)
            {
                if (hold)
                {
                    return true;
                }

                if (!___m_nview.IsValid())
                {
                    return true;
                }

                if (___m_character.IsTamed())
                {
                    if ((___m_character.name.Equals("Lox(Clone)") && canMountLox.Value) ||
                        (___m_character.name.Equals("Boar(Clone)") && canMountBoar.Value) ||
                        (___m_character.name.Equals("Wolf(Clone)") && canMountWolf.Value))
                    {
                        logger.LogInfo(user.GetHoverName() + " wants to interact with " + ___m_character.GetHoverName());

                        if (Input.GetKey(mountModifierKey.Value))
                        {
                            // A player already driving or sitting as a passenger cannot start a
                            // second ride.
                            if (!(isMounted || isPassenger))
                            {
                                logger.LogInfo(user.GetHoverName() + " wants to mount " + ___m_character.GetHoverName());
                                GameObject mount = ___m_character.GetVisual();
                                Transform attachPoint;
                                Vector3 detachOffset = Vector3.zero;
                                string attachAnimation = "attach_chair";

                                // Both indices depend on the child order set up by the Tameable
                                // Awake postfix.
                                Transform mountPoint = mount.transform.GetChild(mount.transform.childCount - 1);
                                Transform passengerMountPoint = mount.transform.GetChild(mount.transform.childCount - 2);

                                // Mount Point
                                if (CanMount(user, ___m_character))
                                {
                                    logger.LogInfo(user.GetHoverName() + " is mounting " + ___m_character.GetHoverName());
                                    attachPoint = mountPoint.transform;
                                    isMounted = true;
                                    // isMounted is set before AttachStart so the AttachStart
                                    // prefix sees it and shrinks the player's collider.
                                    user.AttachStart(attachPoint, false, false, attachAnimation, detachOffset);

                                    Mount.mount = ___m_character;
                                    // Writing the rider's ZDOID into the animal's ZDO is what
                                    // CanMount on other clients reads to see the seat is taken.
                                    ZDOMan.instance.GetZDO(___m_character.GetZDOID()).Set("rider", user.GetZDOID());
                                    // The owner disables its AI through the RPC, and the AI is
                                    // also disabled locally because this client may not be the
                                    // owner.
                                    ZRoutedRpc.instance.InvokeRoutedRPC(___m_character.GetOwner(), "Mount", Mount.mount.GetZDOID());
                                    Mount.mount.GetBaseAI().enabled = false;

                                    // Gives up control of the player's input to allow mount control
                                    return false;
                                } else if (___m_character.name.Equals("Lox(Clone)") && loxPassenger.Value && CanRide(user, ___m_character))
                                { // Passenger Mount Point
                                    logger.LogInfo(user.GetHoverName() + " is riding passenger on " + ___m_character.GetHoverName());
                                    attachPoint = passengerMountPoint.transform;
                                    // A passenger only sets isPassenger and the ZDO field; the AI
                                    // stays on, no RPC is sent, and the collider keeps its full
                                    // size because isMounted is false.
                                    isPassenger = true;
                                    Mount.mount = ___m_character;

                                    ZDOMan.instance.GetZDO(___m_character.GetZDOID()).Set("passenger", user.GetZDOID());
                                    user.AttachStart(attachPoint, false, false, attachAnimation, detachOffset);
                                    
                                    // Gives up control of the player's input to allow mount control
                                    return false;
                                }
                                else
                                {
                                    // Falls through to return true, so the original Interact still
                                    // runs.
                                    logger.LogInfo(user.GetHoverName() + " failed to mount " + ___m_character.GetHoverName());
                                    // returns to continue with normal behaviour to stop lockup
                                }
                            }
                        }
                    }
                }
                return true;
            }

            /// <summary>
            /// The seat is free when the stored rider is this player or ZDOID.None. Otherwise it
            /// can be taken only when the stored rider is not among the loaded players, or stands
            /// more than 4 units from the mount point: 3.5 units away gives false, 5 units gives
            /// true.
            /// </summary>
            static bool CanMount(Character rider, Character mount)
            {
                ZDO animalZDO = ZDOMan.instance.GetZDO(mount.GetZDOID());
                ZDOID riderZDO = rider.GetZDOID();
                ZDOID currentRiderZDO = animalZDO.GetZDOID("rider");

                Transform mountPoint = mount.transform.GetChild(mount.transform.childCount - 1);

                if (riderZDO == currentRiderZDO /*Same Rider*/ || animalZDO.GetZDOID("rider") == ZDOID.None /*No Rider*/)
                {
                    Debug.Log("Same Rider ID or Current Rider None");
                    return true;
                }

                foreach (Player player in Player.GetAllPlayers())
                {
                    if (player.GetZDOID() == currentRiderZDO)
                    {
                        logger.LogInfo(string.Format("Distance: {0}", Vector3.Distance(player.transform.position, mountPoint.transform.position)));
                        if (Vector3.Distance(player.transform.position, mountPoint.position) > 4)
                        {
                            logger.LogInfo("Current Rider Distant");
                            return true;
                        } else
                        {
                            logger.LogInfo("Current Rider Near");
                            return false;
                        }
                        
                    }
                }
                logger.LogInfo("Current Rider not online");
                return true; // Rider not found... Either offline or other odd case
            }

            /// <summary>
            /// Same rules as CanMount, applied to the "passenger" ZDO field and the second-to-last
            /// child, the passenger seat.
            /// </summary>
            static bool CanRide(Character rider, Character mount)
            {
                ZDO animalZDO = ZDOMan.instance.GetZDO(mount.GetZDOID());
                ZDOID riderZDO = rider.GetZDOID();
                ZDOID currentPassZDO = animalZDO.GetZDOID("passenger");

                Transform passMountPoint = mount.transform.GetChild(mount.transform.childCount - 2);

                if (riderZDO == currentPassZDO /*Same Rider*/ || currentPassZDO == ZDOID.None /*No Rider*/)
                {
                    Debug.Log("Same Passenger ID or Current Passenger None");
                    return true;
                }

                foreach (Player player in Player.GetAllPlayers())
                {
                    if (player.GetZDOID() == currentPassZDO)
                    {
                        logger.LogInfo(string.Format("Distance: {0}", Vector3.Distance(player.transform.position, passMountPoint.transform.position)));
                        if (Vector3.Distance(player.transform.position, passMountPoint.position) > 4)
                        {
                            logger.LogInfo("Current Passenger Distant");
                            return true;
                        }
                        else
                        {
                            logger.LogInfo("Current Passenger Near");
                            return false;
                        }

                    }
                }
                logger.LogInfo("Current Passenger not online");
                return true; // Passenger not found... Either offline or other odd case
            }
        }

        // Allows to mount other players (Hehe)
        [HarmonyPatch(typeof(Player), "Interact", new System.Type[] { typeof(GameObject), typeof(bool) })]
        class PlayerInteract_Patch
        {
            // Runs after Player.Interact: when the target belongs to a player, player mounting is
            // on and the modifier key is held, it rebuilds a MountPoint on the target's visual and
            // attaches the interacting player to it. isMounted is not set, so no controls are
            // forwarded and the collider keeps its full size.
            static void Postfix(GameObject go, bool hold, ref float ___m_lastHoverInteractTime, Player __instance)
            {
                Player player = go.GetComponentInParent<Player>();

                bool keyInput = Input.GetKey(mountModifierKey.Value);
                if (player != null && canMountPlayer.Value && keyInput)
                {
                    // Updating the hover interact time marks the interaction as just used.
                    ___m_lastHoverInteractTime = Time.time;
                    GameObject visual = player.GetVisual();
                    // Remove Previous Mount if Exists
                    if (visual.transform.GetChild(visual.transform.childCount - 1).gameObject.name.Equals("MountPoint"))
                    {
                        Transform mountPoint = visual.transform.GetChild(visual.transform.childCount - 1);
                        // Destroy takes effect only at the end of the frame, so unparenting first
                        // takes the old point out of the child list right away.
                        mountPoint.parent = null;
                        UnityEngine.Object.Destroy(mountPoint.gameObject);
                    }
                    // Build New Mount
                    GameObject mountPointGO = new GameObject("MountPoint");
                    mountPointGO.transform.parent = visual.transform;
                    mountPointGO.transform.rotation = visual.transform.rotation;
                    mountPointGO.transform.localPosition = new Vector3(0, 0.6997871f, -.2250879f);
                    Transform attachPoint = mountPointGO.transform;
                    Vector3 detachOffset = Vector3.zero;
                    string attachAnimation = "attach_chair";
                    __instance.AttachStart(attachPoint, false, false, attachAnimation, detachOffset);
                }
            }
        }

        // Stamina Management
        [HarmonyPatch(typeof(Player), "CheckRun")]
        class Player_CheckRun_patch
        {
            /// <summary>
            /// Adds drain on top of the game's own run cost while driving and running: 5 per second
            /// times the species modifier, then adjusted by status effects, then times dt. A Wolf
            /// at 0.75 gives 3.75 per second, so a dt of 0.02 uses 0.075 stamina; an unmatched name
            /// keeps the modifier at 1.
            /// </summary>
            static void Prefix(float dt, Player __instance)
            {
                if (isMounted && runningMountsUseStamina.Value && __instance.m_run)
                {
                    float modifier = 1f;
                    switch (mount.name)
                    {
                        case"Lox(Clone)":
                            modifier = LoxStaminaModifier.Value;
                            break;
                        case "Wolf(Clone)":
                            modifier = WolfStaminaModifier.Value;
                            break;
                        case "Boar(Clone)":
                            modifier = BoarStaminaModifier.Value;
                            break;
                    }
                    float runStaminaDrain = 5f * modifier;
                    // The status effect manager takes the base drain and writes the adjusted value
                    // back into the same variable.
                    __instance.m_seman.ModifyRunStaminaDrain(runStaminaDrain, ref runStaminaDrain);
                    __instance.UseStamina(dt * runStaminaDrain);
                }
                
            }
        }

        // Main Player Update, used to send controls to a mount or read controls
        [HarmonyPatch(typeof(Player), "SetControls")]
        class Player_move_patch
        {
            /// <summary>
            /// Time of the last MountControl send; one static throttle for the local player.
            /// </summary>
            static float m_sendMountControlTime = 0f;
            /// <summary>
            /// Runs before each SetControls call; movedir is by ref so the player's own movement
            /// can be replaced.
            /// </summary>
            static void Prefix(ref Vector3 movedir, ref bool attack, bool attackHold, bool secondaryAttack, bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, Player __instance, Vector3 ___m_lookDir, ZNetView ___m_nview, ref bool ___m_attack)
            {
                if (isPassenger)
                {
                    // A passenger leaves on any movement input, any action key, losing the
                    // attachment, or a missing mount; returning early leaves movedir untouched, so
                    // the player moves normally on that frame.
                    if (movedir != Vector3.zero || mount == null || !__instance.IsAttached() || attack | secondaryAttack | block | blockHold | jump | crouch)
                    {
                        if (mount != null)
                        {
                            ZDOMan.instance.GetZDO(mount.GetZDOID()).Set("passenger", ZDOID.None);
                        }
                        isPassenger = false;
                        mount = null;
                        return;
                    }
                }
                if (isMounted)
                {
                    // Unlike a passenger, movement input does not dismount the driver because it
                    // steers the animal; dismount turns the AI back on locally, clears the rider
                    // field and asks the owner to do the same.
                    if (mount == null || !__instance.IsAttached() || attack | secondaryAttack | block | blockHold | jump | crouch)
                    {
                        if (mount != null)
                        {
                            mount.GetBaseAI().enabled = true;
                            ZDOMan.instance.GetZDO(mount.GetZDOID()).Set("rider", ZDOID.None);
                            ZRoutedRpc.instance.InvokeRoutedRPC(mount.GetOwner(), "Unmount", mount.GetZDOID());
                        }
                        isMounted = false;
                        mount = null;
                        return;
                    }
                    // Flattened to the horizontal plane and normalized so that looking up or down
                    // does not change speed or tilt the direction.
                    Vector3 lookDir = ___m_lookDir;
                    lookDir.y = 0;
                    lookDir.Normalize();
                    if (movedir != Vector3.zero)
                    {
                        if (runningMountsUseStamina.Value)
                        {
                            // With stamina on, running is refused when stamina is empty and the
                            // HUD flashes; m_run is what the CheckRun prefix reads.
                            if (run && !__instance.HaveStamina())
                            {
                                Hud.instance.StaminaBarNoStaminaFlash();
                                run = false;
                            }
                            __instance.m_run = run;
                        }
                        
                        
                        // Turns camera-relative input into a world direction: z along the look
                        // direction, x along Cross(up, look), its right side. Looking along
                        // (0,0,1), pressing right gives Cross((0,1,0),(0,0,1)) = (1,0,0).
                        movedir = movedir.z * lookDir + movedir.x * (Vector3.Cross(Vector3.up, lookDir));
                    }

                    // Sends new movedir information to the animal once evey 0.2 seconds
                    if ((Time.time - m_sendMountControlTime) > 0.2f)
                    {
                        // At most five sends per second; a zero movedir is sent as well, which
                        // makes the owner stop the animal.
                        m_sendMountControlTime = Time.time;
                        ZRoutedRpc.instance.InvokeRoutedRPC(mount.GetOwner(), "MountControl", mount.GetZDOID(), movedir, run);
                    }
                    

                    // Stops input for the player to keep him grounded
                    movedir = Vector3.zero;

                }
            }
        }

        // Used to remove mounts once the rider or passengers have left
        [HarmonyPatch(typeof(Player), "OnDeath")]
        class Player_OnDeath_patch
        {
            /// <summary>
            /// Clears the ride state before death handling, releasing the ZDO seat and, for a
            /// driver, restoring the animal's AI on this client and the owner's.
            /// </summary>
            static void Prefix()
            {

                if (isMounted)
                {
                    isMounted = false;
                    ZDOMan.instance.GetZDO(mount.GetZDOID()).Set("rider", ZDOID.None);
                    mount.GetBaseAI().enabled = true;
                    ZRoutedRpc.instance.InvokeRoutedRPC(mount.GetOwner(), "Unmount", mount.GetZDOID());
                    mount = null;
                }

                if (isPassenger)
                {
                    isPassenger = false;
                    ZDOMan.instance.GetZDO(mount.GetZDOID()).Set("passenger", ZDOID.None);
                    mount = null;
                }
            }

        }

        // Settings the player's capsule collider to fit the animal
        [HarmonyPatch(typeof(Player), "AttachStart")]
        class Player_AttachStart_patch
        {
            /// <summary>
            /// A capsule 0.75 high centred at 1.475 spans 1.1 to 1.85, the same top as the standing
            /// 1.85 capsule, so only the lower part of the collider is removed.
            /// </summary>
            private static Vector3 smushCenter = new Vector3(0f, 1.475f, 0f);
            private static float smushHeight = 0.75f;
            /// <summary>
            /// Shrinks the collider only when isMounted is set, which the Interact prefix does
            /// before AttachStart; passengers and players mounted on players keep the full size.
            /// </summary>
            static void Prefix(Player __instance)
            {
                if (isMounted)
                {
                    CapsuleCollider capsuleCollider = __instance.m_collider;
                    capsuleCollider.height = smushHeight;
                    capsuleCollider.center = smushCenter;
                }
            }
        }

        // Resetting player's capsule collider after they dismount
        [HarmonyPatch(typeof(Player), "AttachStop")]
        class Player_AttachStop_patch
        {
            private static Vector3 origCenter = new Vector3(0f, 0.925f, 0f);
            private static float origHeight = 1.85f;
            /// <summary>
            /// Restores a capsule spanning 0 to 1.85 on every AttachStop, whatever the attachment
            /// was.
            /// </summary>
            static void Prefix(Player __instance)
            {
                CapsuleCollider capsuleCollider = __instance.m_collider;
                capsuleCollider.height = origHeight;
                capsuleCollider.center = origCenter;
            }
        }
    }
}
