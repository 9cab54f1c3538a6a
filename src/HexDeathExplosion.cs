/*
 * Spawns a short curse detonation at a point. A root object gets three one-shot particle bursts,
 * black smoke, stretched red flames and red cinders, plus a CurseDetonationVisual. That visual
 * animates black lobes, a red shock ring and a point light over about the first second. The root
 * destroys itself after 2.6 s, later than the 1.9 s longest particle lifetime, and the visual's
 * OnDestroy then frees its black material.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace WarlockMod
{
    internal static class HexDeathExplosion
    {
        /// <summary>
        /// Does nothing when either shared particle material is missing. radius is assigned right
        /// after AddComponent and read in Start, which Unity runs later, before the component's
        /// first Update.
        /// </summary>
        internal static void Spawn(Vector3 position,float radius)
        {
            if (!SpellAssets.SmokeMaterial || !SpellAssets.HexMistMaterial) return;
            GameObject g=new GameObject("WarlockDenseCurseDetonation"){transform={position=position}};
            Layer(g.transform,"RollingBlackSmoke",SpellAssets.SmokeMaterial,new Color(.004f,.002f,.002f,.95f),radius,96,1.5f,.22f,1.9f,false);
            Layer(g.transform,"RedFireTongues",SpellAssets.HexMistMaterial,new Color(1.9f,.08f,.22f,.8f),radius,72,.8f,.70f,1.15f,true);
            Layer(g.transform,"RedOccultCinders",SpellAssets.HexMistMaterial,new Color(1.8f,.3f,.45f,.9f),radius,48,.12f,1f,.9f,false);
            g.AddComponent<CurseDetonationVisual>().radius=radius;
            Object.Destroy(g,2.6f);
        }
        /// <summary>
        /// Builds one non-looping burst: the emission rate is 0, and Emit(count) spawns exactly
        /// maxParticles at once. For the smoke layer (size 1.5, speed 0.22, lifetime 1.9),
        /// particles live 1.05–1.9 s and start 0.18–0.375 radius wide. They move out at 0.11–0.22
        /// radius per second, then drift up and orbit around Y in world space.
        /// </summary>
        static void Layer(Transform root,string name,Material material,Color color,float radius,short count,float size,float speed,float lifetime,bool stretch)
        {
            GameObject g=new GameObject(name);g.transform.SetParent(root,false);
            // Stopped first because Unity only accepts a new main duration on a stopped system.
            ParticleSystem p=g.AddComponent<ParticleSystem>();p.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear);
            var m=p.main;m.loop=false;m.duration=0.1f;m.playOnAwake=false;
            m.startLifetime=new ParticleSystem.MinMaxCurve(lifetime*.55f,lifetime);
            m.startSpeed=new ParticleSystem.MinMaxCurve(radius*speed*.5f,radius*speed);
            m.startSize=new ParticleSystem.MinMaxCurve(radius*.12f*size,radius*.25f*size);
            m.startRotation=new ParticleSystem.MinMaxCurve(0,Mathf.PI*2f);m.startColor=color;
            m.maxParticles=count;m.simulationSpace=ParticleSystemSimulationSpace.World;
            var sh=p.shape;sh.shapeType=ParticleSystemShapeType.Sphere;sh.radius=radius*.13f;
            var em=p.emission;em.rateOverTime=0f;
            var v=p.velocityOverLifetime;v.enabled=true;v.y=1.3f;v.orbitalY=1.4f;
            // Each particle eases from half to 1.5 times its start size over its lifetime.
            var sz=p.sizeOverLifetime;sz.enabled=true;sz.size=new ParticleSystem.MinMaxCurve(1f,AnimationCurve.EaseInOut(0,.5f,1,1.5f));
            var col=p.colorOverLifetime;col.enabled=true;
            var gr=new Gradient();
            gr.SetKeys(new[]{new GradientColorKey(Color.white,0f),new GradientColorKey(Color.white,1f)},new[]{new GradientAlphaKey(.95f,0f),new GradientAlphaKey(.85f,.3f),new GradientAlphaKey(0f,1f)});
            col.color=gr;var r=p.GetComponent<ParticleSystemRenderer>();r.sharedMaterial=material;
            if(stretch){r.renderMode=ParticleSystemRenderMode.Stretch;r.lengthScale=2f;r.velocityScale=0.08f;}
            r.shadowCastingMode=ShadowCastingMode.Off;r.receiveShadows=false;
            p.Play();p.Emit(count);
        }
    }

    // Realistic black turbulence lobes with a bright red shock ring.
    public sealed class CurseDetonationVisual : MonoBehaviour
    {
        /// <summary>
        /// The five lobes sit 72 degrees apart on a small ring.
        /// </summary>
        internal float radius; readonly Transform[] lobes=new Transform[5]; LineRenderer shock,shockHalo; Light flash; Material black; float age;
        void Start()
        {
            // If building the solid lobes throws, the remaining entries stay null and Update skips
            // them; the shock ring and light are still created.
            try
            {
                black=NativeVfxMaterials.OpaqueBlack("WarlockDetonationBlackMass");
                for(int i=0;i<lobes.Length;i++)
                {
                    GameObject g=GameObject.CreatePrimitive(PrimitiveType.Sphere);g.name="BlackTurbulenceLobe";
                    var col=g.GetComponent<Collider>();col.enabled=false;Destroy(col);
                    g.transform.SetParent(transform,false);lobes[i]=g.transform;
                    var rr=g.GetComponent<Renderer>();rr.sharedMaterial=black;rr.shadowCastingMode=ShadowCastingMode.Off;
                }
            }
            catch(System.Exception e){Debug.LogWarning("Warlock explosion solid detail unavailable: "+e.Message);}
            GameObject s=new GameObject("RedExpandingShockwave");s.transform.SetParent(transform,false);
            // 65 points close the circle, since point 64 lies at 2π on top of point 0.
            shock=s.AddComponent<LineRenderer>();shock.useWorldSpace=false;shock.positionCount=65;
            shock.sharedMaterial=SpellAssets.HexRedSymbolMaterial;shock.startWidth=shock.endWidth=.35f;
            shock.shadowCastingMode=ShadowCastingMode.Off;
            GameObject h=new GameObject("BroadRedShockwaveHalo");h.transform.SetParent(transform,false);
            shockHalo=h.AddComponent<LineRenderer>();shockHalo.useWorldSpace=false;shockHalo.positionCount=65;
            shockHalo.sharedMaterial=SpellAssets.HexMistMaterial;shockHalo.startWidth=shockHalo.endWidth=.95f;
            shockHalo.shadowCastingMode=ShadowCastingMode.Off;
            flash=gameObject.AddComponent<Light>();flash.type=LightType.Point;flash.color=new Color(1f,.08f,.2f);flash.range=radius*1.5f;
            Debug.Log("WARLOCK CURSE DETONATION VISUAL: dense smoke, flame tongues, cinders, black lobes and shockwave.");
        }
        void Update()
        {
            // grow reaches 1 at 0.18 s. fade holds at 1 until 0.2 s and falls to 0 at 0.85 s, when
            // the lobes have shrunk away; at age 0.5, fade = 1 - 0.3/0.65 ≈ 0.54.
            age+=Time.deltaTime;float grow=Mathf.Clamp01(age/.18f);float fade=Mathf.Clamp01(1f-(age-.2f)/.65f);
            for(int i=0;i<lobes.Length;i++) if(lobes[i])
            {
                float a=i*Mathf.PI*2f/lobes.Length;
                // Lobes sit 0.09 radius out and rise with age, scaled up to 0.32 radius and 1.2
                // times taller than wide.
                lobes[i].localPosition=new Vector3(Mathf.Sin(a),.3f+age,Mathf.Cos(a))*radius*.09f*grow;
                lobes[i].localScale=new Vector3(1,1.2f,1)*radius*.32f*grow*fade;
            }
            if(shock)
            {
                for(int i=0;i<65;i++)
                {
                    // The ring reaches full radius at 0.65 s, and its alpha falls to 0 at 0.95 s,
                    // after which both lines are disabled. At age 0.5 the ring is at about 0.77
                    // radius with alpha ≈ 0.47.
                    float a=i*Mathf.PI*2f/64f;float r=radius*Mathf.Clamp01(age/.65f);
                    Vector3 p=new Vector3(Mathf.Sin(a)*r,.05f,Mathf.Cos(a)*r);shock.SetPosition(i,p);shockHalo.SetPosition(i,p);
                }
                shock.startColor=shock.endColor=new Color(2f,.15f,.3f,Mathf.Clamp01(1f-age/.95f));
                shock.enabled=age<.95f;
                // The halo shares the ring's points and is drawn wider, at 30% of the ring's
                // alpha.
                shockHalo.startColor=shockHalo.endColor=new Color(1.5f,.08f,.2f,Mathf.Clamp01(1f-age/.95f)*.30f);
                shockHalo.enabled=shock.enabled;
            }
            // The light fades from intensity 4 to 0 over 0.3 s.
            if(flash) flash.intensity=4f*Mathf.Clamp01(1f-age/.3f);
        }
        void OnDestroy()
        {
            if(black)Destroy(black);
        }
    }
}
