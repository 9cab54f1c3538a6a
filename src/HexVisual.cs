/*
 * Shows a hex on a victim with a root object that is not parented to the body. The root carries a
 * camera-facing sigil and a looping red mist, and each frame moves to the body's core position. It
 * destroys itself as soon as the caster or victim is gone, the victim dies or leaves
 * caster.targets, or fixed time reaches caster.until.
 */
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;

namespace WarlockMod
{
    public sealed class HexVisual : MonoBehaviour
    {
        WarlockTracker caster; HealthComponent victim; float scale;
        Transform sigil; Mesh sigilMesh;

        /// <summary>
        /// Returns null with a warning when either shared material is missing. scale is the body
        /// radius clamped to 0.65–1.6 and sizes both the mist and the sigil.
        /// </summary>
        internal static HexVisual Attach(WarlockTracker caster,HealthComponent victim)
        {
            if (!SpellAssets.HexMistMaterial || !SpellAssets.HexRedSymbolMaterial)
            {
                Debug.LogWarning("WARLOCK HEX VISUAL: native materials unavailable; send LogOutput.log.");
                return null;
            }
            GameObject root=new GameObject("WarlockHexCurse");HexVisual visual=root.AddComponent<HexVisual>();
            visual.caster=caster;visual.victim=victim;visual.scale=Mathf.Clamp(victim.body.radius,0.65f,1.6f);
            root.transform.position=victim.body.corePosition;
            visual.Build();visual.BuildMist();
            Debug.Log("WARLOCK HEX VISUAL ACTIVE: bright red mist and red artwork sigil; no square buff image.");
            return visual;
        }

        void Build()
        {
            sigil=new GameObject("FloatingHexEye").transform;sigil.SetParent(transform,false);
            OccultSigil.Create(sigil,SpellAssets.HexRedSymbolMaterial,1f,0.025f,out sigilMesh);
        }
        void OnDestroy() { if(sigilMesh)Destroy(sigilMesh); }
        void BuildMist()
        {
            GameObject g=new GameObject("PersistentBrightHexMist");g.transform.SetParent(transform,false);
            ParticleSystem p=g.AddComponent<ParticleSystem>();p.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear);
            var m=p.main;m.loop=true;m.playOnAwake=false;m.simulationSpace=ParticleSystemSimulationSpace.Local;
            m.startLifetime=new ParticleSystem.MinMaxCurve(.6f,1.1f);
            m.startSize=new ParticleSystem.MinMaxCurve(scale*1.3f,scale*2.3f);m.startSpeed=new ParticleSystem.MinMaxCurve(.15f,.4f);
            m.startColor=new Color(1.6f,.22f,.4f,.85f);m.maxParticles=48;
            // About 24 particles a second, each living up to 1.1 s, keeps roughly 26 alive under
            // the cap of 48. The Emit(10) below fills the mist at once instead of waiting for the
            // rate.
            var em=p.emission;em.rateOverTime=24f;
            var sh=p.shape;sh.shapeType=ParticleSystemShapeType.Sphere;sh.radius=scale*.75f;
            var v=p.velocityOverLifetime;v.enabled=true;v.y=new ParticleSystem.MinMaxCurve(.35f);
            var col=p.colorOverLifetime;col.enabled=true;
            Gradient gr=new Gradient();
            gr.SetKeys(new[]{new GradientColorKey(Color.white,0f),new GradientColorKey(Color.white,1f)},new[]{new GradientAlphaKey(0f,0f),new GradientAlphaKey(.75f,.15f),new GradientAlphaKey(.45f,.65f),new GradientAlphaKey(0f,1f)});
            col.color=gr;var r=p.GetComponent<ParticleSystemRenderer>();r.sharedMaterial=SpellAssets.HexMistMaterial;
            r.shadowCastingMode=ShadowCastingMode.Off;r.receiveShadows=false;p.Play();p.Emit(10);
        }

        void Update()
        {
            if (!caster || !victim || !victim.alive || !victim.body || !caster.targets.Contains(victim) || Time.fixedTime >= caster.until)
            { Destroy(gameObject); return; }
            CharacterBody b=victim.body;
            transform.position=b.corePosition;
            // The sigil floats 0.7 above the larger of the body radius and 0.7. It copies the
            // camera's rotation so it faces the view, and pulses by ±7% with a period of 2π/5 ≈
            // 1.26 s.
            sigil.localPosition=Vector3.up*(Mathf.Max(0.7f,b.radius)+0.7f);
            Camera cam=Camera.main;
            if(cam)sigil.rotation=cam.transform.rotation;
            sigil.localScale=Vector3.one*scale*(1+Mathf.Sin(Time.time*5)*.07f);
        }
    }
}
