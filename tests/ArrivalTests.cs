/*
 * Checks the Warlock's arrival: its preferred pod prefab is a renderer-free comet rig, and the
 * tests follow it through the fall, the landing glyph and burst, the rise started by leaving the
 * pod, and removal of the rig. Most tests spawn the Warlock over a floor at z 60, land it with
 * Host.ArriveInPod, advance time with Host.Step or EngineLoop.Frame, and read the "Body" and
 * "Weapon" state machines. The rise must hide and sink the model and block damage, skills and
 * movement. It must undo all of that when it ends, whether it runs out or another state replaces
 * it. Scene effects are found by object name.
 */
using System.Linq;
using EntityStates;
using RoR2;
using UnityEngine;
using Xunit;

namespace WarlockMod.Tests;

public class ArrivalTests : HostTest
{
    /// <summary>
    /// Resources.FindObjectsOfTypeAll also returns inactive objects, so hidden glyphs or bursts are
    /// counted too. The truthiness check drops objects Unity has already destroyed.
    /// </summary>
    private static GameObject[] Named(string name) =>
        Resources.FindObjectsOfTypeAll<Transform>().Select(t => t.gameObject).Where(g => g && g.name == name).ToArray();

    private static EntityState State(CharacterBody body, string machine) =>
        EntityStateMachine.FindByCustomName(body.gameObject, machine).state;

    /// <summary>
    /// The materialize voice counts as played once any object with this name exists, active or not.
    /// </summary>
    private static bool MaterializeVoice() => Named("WarlockWindowsVoiceMaterialize").Length > 0;

    private CharacterBody SpawnWarlock()
    {
        Boot();
        // The floor is centred at y -0.5 with height 1, so its top lies at y 0 under the spawn
        // point at z 60.
        Host.Floor(new Vector3(0f, -0.5f, 60f), new Vector3(40f, 1f, 40f));
        return Host.Spawn(WarlockPrefab, new Vector3(0f, 0f, 60f), TeamIndex.Player);
    }

    [Fact]
    public void RigKeepsNoRendererAndReadsMaterialize()
    {
        Boot();
        var rig = WarlockPrefab.GetComponent<CharacterBody>().preferredPodPrefab;
        var seat = rig.GetComponent<VehicleSeat>();
        Assert.Equal("WarlockNativeCometRig", rig.name);
        // Passing true includes inactive children, so no hidden renderer may remain anywhere on
        // the rig.
        Assert.Empty(rig.GetComponentsInChildren<Renderer>(true));
        Assert.Equal("Materialize", Language.GetString(seat.exitVehicleContextString));
        // The comet rides the largest mesh (the pod body), not the door or the camera bone.
        Assert.Equal("PodMesh", rig.GetComponent<NativeCometRig>().anchor.name);
        // The stock pod keeps its renderers: only the clone is stripped.
        var stock = LegacyResourcesAPI.Load<GameObject>("Prefabs/NetworkedObjects/SurvivorPod");
        Assert.NotEmpty(stock.GetComponentsInChildren<Renderer>(true));
        Assert.True(Logged("WARLOCK OPTIONAL READY: comet arrival"));
    }

    [Fact]
    public void LandingShowsGlyphAndBurstOnce()
    {
        var body = SpawnWarlock();
        // glyphShownEarly starts true, so the assertion below fails if the mid-fall callback never
        // runs.
        bool cometFalling = false, glyphShownEarly = true;
        var pod = Host.ArriveInPod(body, midFall: falling =>
        {
            // Looks for the comet among the falling object's children; it must be parented to that
            // object and active while it falls.
            var comet = falling.GetComponentsInChildren<Transform>().FirstOrDefault(t => t.name == "NativeAnimatedComet");
            cometFalling = comet && comet.IsChildOf(falling.transform) && comet.gameObject.activeInHierarchy;
            glyphShownEarly = Named("PreparedNativeArrivalGlyph").Any(g => g.activeInHierarchy);
        });
        Assert.True(cometFalling);
        Assert.False(glyphShownEarly);
        // After landing, the comet must be gone from the pod, inactive children included.
        Assert.DoesNotContain(pod.GetComponentsInChildren<Transform>(true), t => t.name == "NativeAnimatedComet");
        var glyph = Assert.Single(Named("PreparedNativeArrivalGlyph"));
        Assert.True(glyph.activeInHierarchy);
        // Projected onto the floor below the exit point.
        Assert.Equal(0.06f, glyph.transform.position.y, 3);
        // z 62 is 2 m ahead of the spawn at z 60, and y 0.06 sits just above the floor top at y 0.
        Assert.Equal(62f, glyph.transform.position.z, 3);
        var burst = Assert.Single(Named("PreparedMaterializationBurst"));
        Assert.True(burst.activeInHierarchy);
        // 64 per system once; a second emission would reach each system's cap of 80.
        Assert.Equal(new[] { 64, 64 }, burst.GetComponentsInChildren<ParticleSystem>().Select(p => p.particleCount));
        // 1.1 s outlasts the burst, which must then be destroyed rather than left in the scene.
        Host.Step(1.1f);
        Assert.Empty(Named("PreparedMaterializationBurst"));
    }

    [Fact]
    public void LeavingThePodRunsTheRise()
    {
        var body = SpawnWarlock();
        var model = body.modelLocator.modelTransform;
        var character = model.GetComponent<CharacterModel>();
        var rest = model.localPosition;
        var pod = Host.ArriveInPod(body);
        Host.Interact(pod);
        // Interacting with the pod must put the Body machine into WarlockMaterialize and leave no
        // NativeMaterializeTrigger on the body.
        var rise = Assert.IsType<WarlockMaterialize>(State(body, "Body"));
        Assert.Null(body.GetComponent<NativeMaterializeTrigger>());
        Assert.True(character.invisibilityCount > 0);
        // During the rise the model is hidden and sits more than 2 m below its rest height.
        Assert.True(model.localPosition.y < rest.y - 2f);
        var hit = new DamageInfo { damage = 50f };
        body.healthComponent.TakeDamage(hit);
        // Damage during the rise is rejected, and the lock in the Weapon machine refuses the
        // primary skill.
        Assert.True(hit.rejected);
        Assert.IsType<MaterializeWeaponLock>(State(body, "Weapon"));
        Assert.False(Host.Press(body, SkillSlot.Primary));
        Assert.False(body.characterMotor.enabled);
        Assert.False(body.characterMotor.Motor.enabled);
        // A second exit event does not start the rise again.
        pod.GetComponent<VehicleSeat>().onPassengerExitUnityEvent.Invoke();
        EngineLoop.Frame();
        // This must be the same rise instance, not a fresh one, and the voice still waits for the
        // rise to end.
        Assert.Same(rise, State(body, "Body"));
        Assert.False(MaterializeVoice());

        // Stepping 2.1 s lets the rise finish on its own; the hiding, sinking, motor lock and
        // skill lock must then all be undone and the voice played.
        Host.Step(2.1f);
        Assert.IsType<Idle>(State(body, "Body"));
        Assert.Equal(0, character.invisibilityCount);
        Assert.Equal(rest, model.localPosition);
        Assert.True(body.characterMotor.enabled);
        Assert.True(body.characterMotor.Motor.enabled);
        Assert.True(MaterializeVoice());
        Assert.True(Host.Press(body, SkillSlot.Primary));
        // The trigger took the glyph over: it lasts 2.3 s from the exit.
        Host.Step(0.3f);
        // 2.1 + 0.3 = 2.4 s have passed since the exit, which is past the glyph's 2.3 s.
        Assert.Empty(Named("PreparedNativeArrivalGlyph"));
    }

    [Fact]
    public void CutShortRiseRestoresWithoutClosingSound()
    {
        var body = SpawnWarlock();
        var model = body.modelLocator.modelTransform;
        var character = model.GetComponent<CharacterModel>();
        var rest = model.localPosition;
        // A motor the rise found off stays off.
        body.characterMotor.Motor.enabled = false;
        Host.Interact(Host.ArriveInPod(body));
        Host.Step(0.5f);
        var machine = EntityStateMachine.FindByCustomName(body.gameObject, "Body");
        // Replacing the rise with Idle after 0.5 s cuts it short. Its exit must still restore
        // visibility, position and the motor component, but it must not play the voice.
        machine.SetState(new Idle());
        Assert.False(MaterializeVoice());
        Assert.Equal(0, character.invisibilityCount);
        Assert.Equal(rest, model.localPosition);
        Assert.True(body.characterMotor.enabled);
        Assert.False(body.characterMotor.Motor.enabled);
        EngineLoop.Frame();
        // One more frame lets the Weapon machine leave its lock and reach Idle.
        Assert.IsType<Idle>(State(body, "Weapon"));
    }

    [Fact]
    public void RigRemovedBeforeLandingTakesGlyphAndBurstAlong()
    {
        Boot();
        var rig = Object.Instantiate(WarlockPrefab.GetComponent<CharacterBody>().preferredPodPrefab);
        rig.SetActive(true);
        EngineLoop.Frame();
        Assert.Single(Named("PreparedNativeArrivalGlyph"));
        Object.Destroy(rig);
        // Object.Destroy takes effect at the end of the frame, so a frame runs before checking
        // that the glyph, burst and comet went with the rig.
        EngineLoop.Frame();
        Assert.Empty(Named("PreparedNativeArrivalGlyph"));
        Assert.Empty(Named("PreparedMaterializationBurst"));
        Assert.Empty(Named("NativeAnimatedComet"));
    }
}
