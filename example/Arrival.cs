/*
 * Spawns a Warlock body, lets the host bring it down in its pod, and prints what the pod, its
 * comet and the arrival effects look like at each stage. The midFall callback checks the comet
 * while the pod is falling. After landing, Named finds the glyph and burst objects by name. The
 * model's local position is saved before Host.Interact lets the body out, so the code can report
 * how far the model sank and, after a 2.1 s step, whether it is back. The pod and body are
 * destroyed at the end, followed by one short step.
 */
using System.Linq;
using RoR2;
using UnityEngine;

internal static partial class Example
{
    /// <summary>
    /// Searches every loaded Transform, inactive ones included, but keeps only objects active in
    /// the hierarchy. The first exact name match wins, and null comes back when there is none,
    /// which callers turn into "none", 0 particles or a null name.
    /// </summary>
    static GameObject Named(string name) =>
        Resources.FindObjectsOfTypeAll<Transform>().Select(t => t.gameObject).FirstOrDefault(g => g && g.name == name && g.activeInHierarchy);

    /// <summary>
    /// Sums live particle counts over the whole hierarchy; a missing root gives 0 rather than
    /// throwing.
    /// </summary>
    static int Particles(GameObject root) => root ? root.GetComponentsInChildren<ParticleSystem>().Sum(p => p.particleCount) : 0;

    internal static void Arrival()
    {
        Section("Arrival: the Warlock drops in its comet pod and materializes");
        var body = Host.Spawn(BodyCatalog.GetBodyPrefab(BodyCatalog.FindBodyIndex("WarlockBody")), new Vector3(0f, 0f, 60f), TeamIndex.Player);
        // Taken from the body's preferred pod prefab, so the printed renderer count (inactive ones
        // included, via true) describes the prefab, not the pod instance that lands later.
        var rig = body.preferredPodPrefab;
        var seat = rig.GetComponent<VehicleSeat>();
        Print("pod prefab " + rig.name + ": renderers " + rig.GetComponentsInChildren<Renderer>(true).Length
            + ", animator culling " + rig.GetComponent<Animator>().cullingMode
            + ", exit prompt \"" + Language.GetString(seat.exitVehicleContextString) + "\"");
        // The callback receives the falling pod; First throws if it has no child named
        // NativeAnimatedComet.
        var pod = Host.ArriveInPod(body, midFall: falling =>
        {
            var comet = falling.GetComponentsInChildren<Transform>().First(t => t.name == "NativeAnimatedComet");
            Print("halfway down: pod at y=" + falling.transform.position.y.ToString("0.0") + ", comet riding " + comet.parent.name
                + " at y=" + comet.position.y.ToString("0.0") + " with " + comet.GetComponent<WarlockMod.CometTrail>().GetType().Name);
        });
        // Looked up only after landing; an absent glyph prints "none" and an absent burst prints 0
        // particles.
        var glyph = Named("PreparedNativeArrivalGlyph");
        var burst = Named("PreparedMaterializationBurst");
        Print("landed (" + EntityStateMachine.FindByCustomName(pod, "Main").state.GetType().Name + "): comet gone "
            + !pod.GetComponentsInChildren<Transform>().Any(t => t.name == "NativeAnimatedComet")
            + ", glyph at " + (glyph ? glyph.transform.position.ToString() : "none") + ", burst particles " + Particles(burst));

        var model = body.modelLocator.modelTransform;
        var character = model.GetComponent<CharacterModel>();
        // Saved before Interact, so "sunk" is rest.y minus the current y: a model lowered by 0.4
        // prints 0.40 and one back at rest prints 0.00.
        var rest = model.localPosition;
        var exit = Host.Interact(pod);
        // The same DamageInfo is read after TakeDamage, so its rejected flag shows whether the
        // freshly released body refused the 50-point hit.
        var hit = new DamageInfo { damage = 50f, position = body.corePosition };
        body.healthComponent.TakeDamage(hit);
        Print("after interact: out at " + exit + ", body state " + EntityStateMachine.FindByCustomName(body.gameObject, "Body").state.GetType().Name
            + ", model hidden " + (character.invisibilityCount > 0) + ", sunk " + (rest.y - model.localPosition.y).ToString("0.00")
            + ", weapon " + EntityStateMachine.FindByCustomName(body.gameObject, "Weapon").state.GetType().Name
            + ", primary press fired " + Host.Press(body, SkillSlot.Primary) + ", 50 damage rejected " + hit.rejected
            + ", motor on " + body.characterMotor.enabled);
        // Counted before the step, so the printed difference covers only voices opened during the
        // 2.1 s.
        int voices = WindowsAudio.WinmmDevice.Voices().Count;
        Host.Step(2.1f);
        Print("closing sound: " + Named("WarlockWindowsVoiceMaterialize")?.name + ", new Windows voices " + (WindowsAudio.WinmmDevice.Voices().Count - voices));
        Print("after 2 s: model hidden " + (character.invisibilityCount > 0) + ", at rest " + (model.localPosition == rest)
            + ", body state " + EntityStateMachine.FindByCustomName(body.gameObject, "Body").state.GetType().Name
            + ", motor on " + body.characterMotor.enabled + ", primary press fired " + Host.Press(body, SkillSlot.Primary)
            + ", health " + body.healthComponent.health);
        // Unity defers Destroy to the end of the frame, so a short step follows before the next
        // scene starts.
        Object.Destroy(pod);
        Object.Destroy(body.gameObject);
        Host.Step(0.02f);
    }
}
