/*
 * Builds and animates a spherical aura under the given field object. The parts are two local-space
 * particle layers, a faint shell sphere, 48 line-renderer tendrils and two ground sigil meshes.
 * Create assembles everything once, and can leave it inactive so that Reveal later shows it and
 * fires the opening bursts. Update advances age, which drives the tendril growth cycles. Near
 * Plugin.HadarDuration, age also stops both emitters and fades the tendrils. OnDestroy frees the
 * materials and meshes made for this instance.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace WarlockMod
{
    // Spherical hand occult aura plus stable, divergent cosmic tendrils.
    public sealed class HadarVisual : MonoBehaviour
    {
        Transform wisps; Mesh groundMesh, haloMesh; Material sealMaterial, haloMaterial;
        float radius;
        const int TendrilCount = 24;
        const int TendrilPoints = 32;
        /// <summary>
        /// Tendrils are stored in pairs, and AnimateTendrils reads index tendril*2 as the dark
        /// strand and tendril*2+1 as the green one. That only works because BuildTendrils adds the
        /// dark branch first.
        /// </summary>
        readonly List<LineRenderer> tendrils = new List<LineRenderer>();
        /// <summary>
        /// age counts seconds only while this object is active, because Unity calls Update only on
        /// active components. For a prepared field it therefore starts at Reveal.
        /// </summary>
        ParticleSystem dark, green; Material shellMaterial; Material darkTendril; float age;
        /// <summary>
        /// Returns null when either shared particle material is missing. The component lives on a
        /// new child of field, and field is then reassigned to that child, so every later part
        /// nests under it and is shown or hidden together.
        /// </summary>
        internal static HadarVisual Create(GameObject field, float radius, bool prepare = false)
        {
            if (!SpellAssets.SmokeMaterial || !SpellAssets.HexMistMaterial) return null;
            GameObject prepared = new GameObject("RitualPreparedField");
            prepared.transform.SetParent(field.transform, false);
            if (prepare) prepared.SetActive(false);
            HadarVisual visual = prepared.AddComponent<HadarVisual>(); visual.radius = radius;
            field = prepared;
            GameObject wisps = new GameObject("HadarSphericalCursedWisps");
            wisps.transform.SetParent(field.transform, false); visual.wisps = wisps.transform;
            // Each cap equals emission rate times the 2 s lifetime: 33.5/s gives 67 dark particles
            // and 100/s gives 200 green, 267 in all.
            visual.dark = Layer(wisps.transform, "BlackSwirlingWisps", SpellAssets.SmokeMaterial, new Color(.003f,.008f,.004f,.7f), radius, 67, false);
            visual.green = Layer(wisps.transform, "GreenHandLikeWisps", SpellAssets.HexMistMaterial, new Color(.08f,1.25f,.23f,.65f), radius, 200, true);
            if (!prepare)
            {
                visual.dark.Emit(13);
                visual.green.Emit(40);
            }
            visual.shellMaterial = NativeVfxMaterials.Create("HadarFaintBlackSphere", false);
            NativeVfxMaterials.Tint(visual.shellMaterial, new Color(0.002f, 0.006f, 0.003f, 0.04f));
            visual.shellMaterial.mainTexture = Texture2D.whiteTexture;
            GameObject shell = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            shell.name = "HadarHighlyTransparentBoundary";
            // The collider is disabled at once because Destroy only takes effect at the end of the
            // frame.
            Collider shellCollider = shell.GetComponent<Collider>(); shellCollider.enabled = false; Object.Destroy(shellCollider);
            shell.transform.SetParent(field.transform, false);
            // Unity's sphere primitive has diameter 1, so scaling by radius*2 makes the shell's
            // edge match the reach radius.
            shell.transform.localScale = Vector3.one * radius * 2f;
            Renderer shellRenderer = shell.GetComponent<Renderer>();
            shellRenderer.sharedMaterial = visual.shellMaterial;
            shellRenderer.shadowCastingMode = ShadowCastingMode.Off; shellRenderer.receiveShadows = false;
            visual.BuildTendrils(wisps.transform);
            GameObject seal = new GameObject("HadarGroundRitualSeal");
            seal.transform.SetParent(field.transform, false); Vector3 ground = field.transform.position;
            // Casts down from 2 units above the center for radius+2 units against world geometry,
            // so ground up to radius below the center is found. With no hit, the seal stays at the
            // field's own height.
            if (Physics.Raycast(ground + Vector3.up * 2f, Vector3.down, out RaycastHit hit, radius + 2f, RoR2.LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) ground = hit.point;
            seal.transform.position = ground + Vector3.up * 0.045f;
            seal.transform.rotation = Quaternion.Euler(90f,0f,0f);
            visual.sealMaterial = NativeVfxMaterials.Create("HadarBrightSeal", true);
            NativeVfxMaterials.Tint(visual.sealMaterial, new Color(0.12f, 3.0f, 0.35f, 1f));
            visual.haloMaterial = NativeVfxMaterials.Create("HadarSealHalo", true);
            NativeVfxMaterials.Tint(visual.haloMaterial, new Color(0.06f, 1.8f, 0.20f, 0.18f));
            // The halo sigil is drawn with about twice the line width of the bright seal. Both
            // meshes come back through out parameters so OnDestroy can free them.
            OccultSigil.Create(seal.transform, visual.haloMaterial, radius, radius * 0.019f, out visual.haloMesh);
            OccultSigil.Create(seal.transform, visual.sealMaterial, radius, radius * 0.009f, out visual.groundMesh);
            Debug.Log("WARLOCK HADAR TENDRILS PREPARED: center eruption, 24 radial tendrils, particle cap=267, full spherical reach=" + radius + ", ground seal diameter=" + (radius*2f));
            return visual;
        }
        /// <summary>
        /// Activates a prepared visual and starts both emitters with the same bursts Create emits
        /// when not preparing.
        /// </summary>
        internal void Reveal()
        {
            gameObject.SetActive(true);
            if (dark) { dark.Play(); dark.Emit(13); }
            if (green) { green.Play(); green.Emit(40); }
        }
        /// <summary>
        /// Particles start inside a 0.025 sphere and move out at 0.4–0.5 radius per second for 2 s,
        /// so they reach about 0.8–1.0 radius before fading out. Green layers use smaller sprites
        /// and orbit faster around local Y.
        /// </summary>
        static ParticleSystem Layer(Transform root,string name,Material material,Color color,float radius,int cap,bool green)
        {
            GameObject g=new GameObject(name);g.transform.SetParent(root,false);
            ParticleSystem p=g.AddComponent<ParticleSystem>();p.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear);
            var m=p.main;m.loop=true;m.playOnAwake=false;m.simulationSpace=ParticleSystemSimulationSpace.Local;
            m.startLifetime=2f;m.startSize=new ParticleSystem.MinMaxCurve(radius*(green?0.025f:0.07f),radius*(green?0.065f:0.12f));
            m.startSpeed=new ParticleSystem.MinMaxCurve(radius*0.4f,radius*0.5f);m.startColor=color;m.maxParticles=cap;
            m.startRotation=new ParticleSystem.MinMaxCurve(0,Mathf.PI*2f);
            var sh=p.shape;sh.shapeType=ParticleSystemShapeType.Sphere;sh.radius=0.025f;sh.radiusThickness=1f;
            var em=p.emission; em.rateOverTime=green?100f:33.5f;
            var v=p.velocityOverLifetime;v.enabled=true;v.space=ParticleSystemSimulationSpace.Local;v.orbitalY=green?0.4f:0.2f;v.orbitalX=0.075f;v.y=0;
            var col=p.colorOverLifetime;col.enabled=true;var gr=new Gradient();
            gr.SetKeys(new[]{new GradientColorKey(Color.white,0f),new GradientColorKey(Color.white,1f)},new[]{new GradientAlphaKey(0,0f),new GradientAlphaKey(.85f,.2f),new GradientAlphaKey(0,1f)});col.color=gr;
            var rr=p.GetComponent<ParticleSystemRenderer>();rr.sharedMaterial=material;rr.renderMode=ParticleSystemRenderMode.Stretch;rr.lengthScale=1.6f;rr.velocityScale=0.035f;rr.shadowCastingMode=ShadowCastingMode.Off;rr.receiveShadows=false;
            // Inside an inactive prepared field the system is not played here; Reveal plays it.
            if(g.activeInHierarchy) p.Play();
            return p;
        }
        void BuildTendrils(Transform root)
        {
            darkTendril = NativeVfxMaterials.Create("HadarDarkTendril", false);
            NativeVfxMaterials.Tint(darkTendril, new Color(0.002f,0.006f,0.003f,0.8f));
            for (int i = 0; i < TendrilCount; i++)
                for (int branch = 0; branch < 2; branch++) CreateTendril(root, branch == 0);
        }
        void CreateTendril(Transform root, bool dark)
        {
            GameObject g = new GameObject(dark ? "BlackTendril" : "GreenTendril");
            g.transform.SetParent(root,false);
            LineRenderer line=g.AddComponent<LineRenderer>();
            line.sharedMaterial=dark ? darkTendril : SpellAssets.HexSymbolMaterial;
            line.useWorldSpace=false;line.positionCount=TendrilPoints;
            line.widthCurve=AnimationCurve.Linear(0,1f,1f,0.08f);
            line.widthMultiplier=radius*(dark ? 0.014f : 0.006f);
            line.shadowCastingMode=ShadowCastingMode.Off;line.receiveShadows=false;
            tendrils.Add(line);
        }
        void AnimateTendrils()
        {
            for (int tendril=0; tendril<TendrilCount; tendril++)
            {
                // unit steps evenly from near +1 to near -1 and is the Y of the tendril's
                // direction, while ring is the matching horizontal radius that keeps direction at
                // length 1. For tendril 0 of 24, unit = 1 - 0.5/24*2 ≈ 0.958 and ring ≈ 0.286.
                float unit=1f-(tendril+0.5f)/TendrilCount*2f;
                float angle=tendril*2.39996331f;
                float ring=Mathf.Sqrt(1f-unit*unit);
                Vector3 direction=new Vector3(Mathf.Cos(angle)*ring,unit,Mathf.Sin(angle)*ring);
                // Near the poles direction is close to Vector3.up, so Vector3.right is crossed
                // instead to keep axis from collapsing. axis and side then span the plane across
                // direction, where the spiral is drawn.
                Vector3 axis=Vector3.Cross(direction,Mathf.Abs(unit)>.9f ? Vector3.right : Vector3.up).normalized;
                Vector3 side=Vector3.Cross(axis,direction);
                // Each tendril repeats a cycle of about 1/0.325 ≈ 3.1 s, offset per tendril. It
                // reaches full length at cycle ≈ 0.59 and fades once cycle passes 2/3. The second
                // factor fades every tendril over the last third of a second of HadarDuration.
                float cycle=Mathf.Repeat(age*.325f+tendril*.137f,1f);
                float grow=Mathf.Clamp01(cycle*1.7f);
                float intensity=Mathf.Clamp01((1f-cycle)*3f)*Mathf.Clamp01((Plugin.HadarDuration.Value-age)*3f);
                LineRenderer dark=tendrils[tendril*2], green=tendrils[tendril*2+1];
                for(int point=0;point<TendrilPoints;point++)
                {
                    // Points span from the center to grow*radius. The spiral offset, at most 0.055
                    // radius, is scaled by sin(p*π), so it is zero at the center and at full
                    // length.
                    float p=point/(TendrilPoints-1f)*grow;
                    float spiral=p*16f-age*2.5f+tendril;
                    Vector3 offset=direction*radius*p+(axis*Mathf.Sin(spiral)+side*Mathf.Cos(spiral))*radius*0.055f*Mathf.Sin(p*Mathf.PI);
                    dark.SetPosition(point,offset);green.SetPosition(point,offset);
                }
                dark.startColor=dark.endColor=new Color(1f,1f,1f,intensity);
                green.startColor=green.endColor=new Color(0.12f,1f,0.25f,intensity*0.7f);
            }
        }
        void Update()
        {
            age += Time.deltaTime;
            AnimateTendrils();
            // Turns the particle layers and tendrils at 4 degrees per second about local Y; the
            // shell and seal are not under wisps and stay still.
            if (wisps) wisps.Rotate(0f, Time.deltaTime*4f, 0f, Space.Self);
            // From 0.45 s before HadarDuration, emission stops without clearing, so live particles
            // fade out through their gradient.
            if (age > Plugin.HadarDuration.Value-0.45f)
            {
                if (dark && dark.isEmitting) dark.Stop(false, ParticleSystemStopBehavior.StopEmitting);
                if (green && green.isEmitting) green.Stop(false, ParticleSystemStopBehavior.StopEmitting);
            }
        }
        /// <summary>
        /// Frees only what this instance created; shared SpellAssets materials are left alone.
        /// </summary>
        void OnDestroy()
        {
            if(shellMaterial)Destroy(shellMaterial);
            if(darkTendril) Destroy(darkTendril);
            if(groundMesh)Destroy(groundMesh);
            if (haloMesh) Destroy(haloMesh);
            if (sealMaterial) Destroy(sealMaterial);
            if (haloMaterial) Destroy(haloMaterial);
        }
    }
}
