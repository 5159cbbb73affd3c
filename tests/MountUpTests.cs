/*
 * Exercises the Mount plugin through the player's interactions, controls, stamina use and death,
 * and through the routed calls "Mount", "Unmount" and "MountControl". Results are read from
 * Mount's static state, from the attach points added under each creature's visual, and from the
 * "rider" and "passenger" ZDOIDs kept in the creature's ZDO. That static state is shared by all
 * tests, so the constructor dismounts, turns stamina use off and moves Time.time on by a second,
 * past any control-sending wait left by an earlier test. A second player, friend, is written into
 * those entries to act as someone already riding.
 */
using System.Linq;
using System.Reflection;
using HarmonyLib;
using MountUp;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class MountUpTests
    {
        /// <summary>
        /// One extra player shared by all tests; Rides writes its ZDOID into a creature's entry and
        /// moves it, so the plugin sees the seat as taken or free.
        /// </summary>
        private static readonly Player friend = Character.Create<Player>("Player", "Friend");
        private readonly Player you = World.You;

        public MountUpTests()
        {
            this.GetUp();
            World.MountSetting("runningMountsUseStamina").BoxedValue = false;
            Time.time += 1f;
        }

        /// <summary>
        /// Clears the static mount flags and detaches the player, so the next Interact starts on
        /// foot; tests also call it between cases.
        /// </summary>
        private void GetUp()
        {
            Mount.isMounted = false;
            Mount.isPassenger = false;
            Mount.mount = null;
            this.you.AttachStop();
        }

        /// <summary>
        /// Creates a character from the species prefab, tamed unless told otherwise.
        /// </summary>
        private static Character Creature(string species, bool tamed = true) => Character.Create<Character>(species, species, tamed);

        /// <summary>
        /// Finds the one child of the visual with that name; Single throws when there is none or
        /// more than one, so a duplicated attach point fails any test that uses this.
        /// </summary>
        private static Transform Point(Character creature, string name) => Enumerable.Range(0, creature.GetVisual().transform.childCount).Select(creature.GetVisual().transform.GetChild).Single(t => t.name == name);

        /// <summary>
        /// Reads the ZDOID the plugin stored under an entry name in the creature's ZDO.
        /// </summary>
        private static ZDOID Entry(Character creature, string name) => ZDOMan.instance.GetZDO(creature.GetZDOID()).GetZDOID(name);

        /// <summary>
        /// LeftShift is the default mount key; it is held only for this call and then released, so
        /// later calls see no key held. hold chooses a held interaction instead of a press.
        /// </summary>
        private void Interact(Character target, bool key = true, bool hold = false)
        {
            if (key) Input.heldKeys.Add(KeyCode.LeftShift);
            this.you.Interact(target.gameObject, hold);
            Input.heldKeys.Clear();
        }

        /// <summary>
        /// Sends movement with only jump and run settable; every other control flag is false.
        /// </summary>
        private void Controls(Vector3 movedir, bool run = false, bool jump = false) => this.you.SetControls(movedir, false, false, false, false, false, jump, false, run, false);

        /// <summary>
        /// Marks friend as the creature's rider or passenger and moves friend to a position: at the
        /// mount point friend counts as present, and 50 units away as gone.
        /// </summary>
        private static void Rides(Character creature, string entry, Vector3 position)
        {
            ZDOMan.instance.GetZDO(creature.GetZDOID()).Set(entry, friend.GetZDOID());
            friend.transform.position = position;
        }

        [Fact]
        public void PluginStartBindsItsConfigPatchesAndUnpatchesOnDestroy()
        {
            // Mount settings are listed by field name, as World collects them, not by config key.
            // The stamina modifiers .5, .75 and 1 are what the stamina test turns into 5, 7.5 and
            // 10.
            Assert.Equal(new object[] { true, true, true, true, true, KeyCode.LeftShift, false, .5f, .75f, 1f },
                new[] { "canMountLox", "canMountWolf", "canMountBoar", "canMountPlayer", "loxPassenger", "mountModifierKey", "runningMountsUseStamina", "LoxStaminaModifier", "WolfStaminaModifier", "BoarStaminaModifier" }.Select(name => World.LoadedSettings[name]));
            // The boar's visual already has one child, so the added MountPoint sits at index 1.
            Assert.Equal("MountPoint", Creature("Boar").GetVisual().transform.GetChild(1).name);

            // The private OnDestroy is invoked by reflection; it clears isMounted and unpatches,
            // so a boar created afterwards gets no MountPoint.
            Mount.isMounted = true;
            try
            {
                typeof(Mount).GetMethod("OnDestroy", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(World.MountUpPlugin, null);
                Assert.False(Mount.isMounted);
                Assert.Equal(1, Creature("Boar").GetVisual().transform.childCount);
            }
            finally
            {
                // The patches are applied again from the plugin's assembly inside finally, so
                // later tests still run against the patched game even when an assertion above
                // fails.
                new Harmony("Ralnelor.MountUp").PatchAll(typeof(Mount).Assembly);
            }
        }

        [Fact]
        public void TamedCreaturesGetTheirMountPointsOnce()
        {
            Character lox = Creature("Lox");
            // The lox gets both a rider point and a passenger point, each at a fixed local
            // position.
            Assert.Equal(new Vector3(0f, 2.989f, 1.27f), Point(lox, "MountPoint").localPosition);
            Assert.Equal(new Vector3(0f, 2.54f, -.36f), Point(lox, "PassengerMountPoint").localPosition);
            Character wolf = Creature("Wolf");
            Assert.Equal(new Vector3(0f, .541f, .257f), Point(wolf, "MountPoint").localPosition);
            // Running Tameable.Awake again adds nothing: the wolf's visual keeps two children.
            wolf.GetComponent<Tameable>().Awake();
            Assert.Equal(2, wolf.GetVisual().transform.childCount);
        }

        [Fact]
        public void TheRoutedCallsReachTheirHandlers()
        {
            Character lox = Creature("Lox");
            // Mount turns the creature's AI off, Unmount turns it back on, and MountControl copies
            // the direction and run flag onto the creature.
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, "Mount", lox.GetZDOID());
            Assert.False(lox.GetBaseAI().enabled);
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, "Unmount", lox.GetZDOID());
            Assert.True(lox.GetBaseAI().enabled);
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, "MountControl", lox.GetZDOID(), Vector3.forward, true);
            Assert.Equal((Vector3.forward, true), (lox.m_moveDir, lox.m_run));
        }

        [Fact]
        public void TheKeyAndInteractMountATamedCreature()
        {
            Character wolf = Creature("Wolf");
            // Mounting attaches the player to the wolf's MountPoint, stores the player's ZDOID as
            // rider, turns the wolf's AI off and shrinks the collider to height .75 centred at
            // 1.475. Dismounting later restores 1.85 and .925.
            this.Interact(wolf);
            Assert.True(Mount.isMounted);
            Assert.Same(wolf, Mount.mount);
            Assert.Same(Point(wolf, "MountPoint"), this.you.m_attachPoint);
            Assert.Equal(this.you.GetZDOID(), Entry(wolf, "rider"));
            Assert.False(wolf.GetBaseAI().enabled);
            Assert.Equal((.75f, new Vector3(0f, 1.475f, 0f)), (this.you.m_collider.height, this.you.m_collider.center));
        }

        [Fact]
        public void MountingFallsBackToTheGameWhenItMayNot()
        {
            // Returns whether the player ended up riding or as a passenger. A refused mount falls
            // through to the game's own interaction, which adds one message, while a successful
            // mount adds none; the assertion checks that count.
            bool Mounts(Character creature, bool key = true, bool hold = false)
            {
                this.GetUp();
                int pets = this.you.m_messages.Count;
                this.Interact(creature, key, hold);
                Assert.Equal(Mount.isMounted || Mount.isPassenger ? pets : pets + 1, this.you.m_messages.Count);
                return Mount.isMounted || Mount.isPassenger;
            }

            // Each of these is refused: no key held, a held interaction, an untamed wolf, and a
            // boar with mounting turned off.
            Assert.False(Mounts(Creature("Wolf"), key: false));
            Assert.False(Mounts(Creature("Wolf"), hold: true));
            Assert.False(Mounts(Creature("Wolf", tamed: false)));
            World.MountSetting("canMountBoar").BoxedValue = false;
            Assert.False(Mounts(Creature("Boar")));
            World.MountSetting("canMountBoar").BoxedValue = true;

            Character wolf = Creature("Wolf");
            // A rider standing at the mount point blocks mounting. The same rider 50 units away
            // counts as gone, and so does a rider entry set to ZDOID(-1).
            Rides(wolf, "rider", Point(wolf, "MountPoint").position);
            Assert.False(Mounts(wolf));
            Rides(wolf, "rider", new Vector3(50f, 0f, 0f));
            Assert.True(Mounts(wolf));
            ZDOMan.instance.GetZDO(wolf.GetZDOID()).Set("rider", new ZDOID(-1));
            Assert.True(Mounts(wolf));

            Character lox = Creature("Lox");
            // A lox whose rider is present takes the player as a passenger instead, at
            // PassengerMountPoint, with the passenger entry set. This is refused when loxPassenger
            // is off, or when a present player already holds the passenger entry.
            Rides(lox, "rider", Point(lox, "MountPoint").position);
            Assert.True(Mounts(lox));
            Assert.True(Mount.isPassenger);
            Assert.Same(Point(lox, "PassengerMountPoint"), this.you.m_attachPoint);
            Assert.Equal(this.you.GetZDOID(), Entry(lox, "passenger"));
            World.MountSetting("loxPassenger").BoxedValue = false;
            Assert.False(Mounts(lox));
            World.MountSetting("loxPassenger").BoxedValue = true;
            Rides(lox, "passenger", lox.transform.position);
            Assert.False(Mounts(lox));
        }

        [Fact]
        public void RidingSendsTheTurnedControlsAtMostEveryFifthOfASecond()
        {
            Character wolf = Creature("Wolf");
            this.Interact(wolf);
            // Steering is turned by the player's look: forward under a look of (1, 0, 0) becomes
            // (1, 0, 0) on the wolf. The player's own movement is zeroed, so the player does not
            // walk off the mount.
            this.you.m_lookDir = new Vector3(1f, 0f, 0f);
            this.Controls(Vector3.forward, run: true);
            Assert.Equal(new Vector3(1f, 0f, 0f), wolf.m_lookDir);
            Assert.Equal(Vector3.zero, this.you.m_moveDir);

            // 0.1 s after the last send, nothing new reaches the wolf; at 0.3 s the control goes
            // through. (-1, 0, 0) turned by the same look becomes forward, and run is false
            // because this call did not ask to run.
            Time.time += .1f;
            this.Controls(new Vector3(-1f, 0f, 0f));
            Assert.Equal(new Vector3(1f, 0f, 0f), wolf.m_lookDir);
            Time.time += .2f;
            this.Controls(new Vector3(-1f, 0f, 0f));
            Assert.Equal(Vector3.forward, wolf.m_lookDir);
            Assert.Equal((Vector3.forward, false), (wolf.m_moveDir, wolf.m_run));
        }

        [Fact]
        public void ACreatureTurnsSmoothlyOrStopsUntilItFacesTheWay()
        {
            Character boar = Creature("Boar");
            // With smooth movement and a 90 degree limit, heading (1, 0, 1) still gives some
            // forward motion, with z at 0.5.
            boar.GetBaseAI().m_moveMinAngle = 90f;
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, "MountControl", boar.GetZDOID(), new Vector3(1f, 0f, 1f), false);
            Assert.Equal(0.5f, boar.m_moveDir.z, 3);

            // Without smoothing and with a 10 degree limit, (1, 0, 0) is further than the limit
            // from the boar's forward facing, so it stops. (0, 0, 2) lies along the facing, is
            // normalised to forward, and moves with run on.
            boar.GetBaseAI().m_smoothMovement = false;
            boar.GetBaseAI().m_moveMinAngle = 10f;
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, "MountControl", boar.GetZDOID(), new Vector3(1f, 0f, 0f), true);
            Assert.Equal((Vector3.zero, Vector3.forward), (boar.m_moveDir, boar.m_lookDir));
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, "MountControl", boar.GetZDOID(), new Vector3(0f, 0f, 2f), true);
            Assert.Equal((Vector3.forward, true), (boar.m_moveDir, boar.m_run));
        }

        [Fact]
        public void AnActionOrGettingUpDismounts()
        {
            Character lox = Creature("Lox");
            this.Interact(lox);
            // Jumping is an action that dismounts: the flags clear, the AI resumes and the
            // collider gets its 1.85 height back.
            this.Controls(Vector3.zero, jump: true);
            Assert.Equal((false, null, true), (Mount.isMounted, Mount.mount, lox.GetBaseAI().enabled));
            Assert.Equal((1.85f, new Vector3(0f, .925f, 0f)), (this.you.m_collider.height, this.you.m_collider.center));

            this.Interact(lox);
            // After AttachStop, the next control call completes the dismount.
            this.you.AttachStop();
            this.Controls(Vector3.zero);
            Assert.Equal((false, true), (Mount.isMounted, lox.GetBaseAI().enabled));

            Character passengerLox = Creature("Lox");
            // As a passenger, moving also dismounts and clears the passenger entry to ZDOID.None.
            Rides(passengerLox, "rider", Point(passengerLox, "MountPoint").position);
            this.Interact(passengerLox);
            this.Controls(Vector3.forward);
            Assert.Equal((false, ZDOID.None), (Mount.isPassenger, Entry(passengerLox, "passenger")));
        }

        [Fact]
        public void RunningOnAMountUsesStaminaBySpecies()
        {
            World.MountSetting("runningMountsUseStamina").BoxedValue = true;
            // With the 2 s dt given to CheckRun, each species uses ten times its modifier: .5
            // gives 5, .75 gives 7.5 and 1 gives 10.
            foreach ((string species, float used) in new[] { ("Lox", 5f), ("Wolf", 7.5f), ("Boar", 10f) })
            {
                this.GetUp();
                this.Interact(Creature(species));
                this.you.m_stamina = 100f;
                this.Controls(Vector3.forward, run: true);
                this.you.CheckRun(Vector3.forward, 2f);
                Assert.Equal(100f - used, this.you.m_stamina, 3);
            }

            // With no stamina, running is refused for both the player and the mount; Time.time
            // moves on so the send wait does not hold this control back.
            this.you.m_stamina = 0f;
            Time.time += 1f;
            this.Controls(Vector3.forward, run: true);
            Assert.False(this.you.m_run);
            Assert.False(Mount.mount.m_run);
        }

        [Fact]
        public void DeathClearsTheMountAndItsEntry()
        {
            Character wolf = Creature("Wolf");
            // Death clears the mount state and the rider entry and turns the AI back on; as a
            // passenger, death clears the passenger entry.
            this.Interact(wolf);
            this.you.OnDeath();
            Assert.Equal((false, null, ZDOID.None, true), (Mount.isMounted, Mount.mount, Entry(wolf, "rider"), wolf.GetBaseAI().enabled));

            this.GetUp();
            Character lox = Creature("Lox");
            Rides(lox, "rider", Point(lox, "MountPoint").position);
            this.Interact(lox);
            this.you.OnDeath();
            Assert.Equal((false, ZDOID.None), (Mount.isPassenger, Entry(lox, "passenger")));
        }

        [Fact]
        public void TheKeyAndInteractSeatTheUserOnAnotherPlayer()
        {
            // Interacting with a player seats the user on a MountPoint made under that player's
            // visual at a fixed local position. It also sets the last hover-interact time to the
            // current Time.time.
            this.Interact(friend);
            this.Interact(friend);
            Transform seat = this.you.m_attachPoint;
            Assert.Equal(("MountPoint", friend.GetVisual().transform), (seat.name, seat.parent));
            Assert.Equal(new Vector3(0f, .6997871f, -.2250879f), seat.localPosition);
            Assert.Equal(2, friend.GetVisual().transform.childCount);
            Assert.Equal(Time.time, this.you.m_lastHoverInteractTime);
        }
    }
}
