/*
 * Builds and animates a faceted spherical shell of glowing crystal around a parent transform, plus
 * two small helpers for charge accumulation and timing curves. Create makes the GameObject and
 * runs Build once. Build lays triangles on a latitude–longitude sphere, allocates every per-face
 * and per-vertex array, and creates three child meshes: an outward-facing shell, an inward-facing
 * shell, and an edge-and-shard mesh. Each frame a caller invokes Draw, or DrawIce to set collapse
 * and stress first, and Draw rewrites positions and colours in the preallocated arrays before
 * uploading them. Boolean flags chosen at creation select the colour variant, and OnDestroy frees
 * the runtime meshes and materials.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace GardenOfSacrifice {
    internal static class ChargeRules {
        /// <summary>
        /// Adds dealt as a fraction of baseDamage*multiplier. NaN, infinite or non-positive input
        /// leaves charge unchanged, and any sum at or above .99999 snaps to exactly 1. For example,
        /// charge .5 with dealt 10, base 20 and multiplier 1 gives 1.
        /// </summary>
        internal static float Add(float charge, float dealt, float baseDamage, float multiplier) {
            if (float.IsNaN(dealt) || float.IsInfinity(dealt) || dealt <= 0f
                || baseDamage <= 0f || multiplier <= 0f) return charge;
            float next = charge + dealt / (baseDamage * multiplier);
            return next >= .99999f ? 1f : next;
        }
    }
    internal static class CastTimeline {
        /// <summary>
        /// Returns false for a zero or negative radius, and compares squared values so no square
        /// root is needed.
        /// </summary>
        internal static bool Reached(float distanceSquared, float radius) => radius > 0f && distanceSquared <= radius * radius;
        // Smoothstep of the clamped age fraction over the given duration.
        internal static float Expansion(float age, float seconds) {
            // Seconds is floored at .01 so a zero duration cannot divide by zero; for example, age
            // .1 over .2 seconds gives x .5 and a result of .5.
            float x = Math.Max(0f, Math.Min(1f, age / Math.Max(.01f, seconds)));
            return x * x * (3f - 2f * x);
        }
    }
    internal sealed class CrystalBarrier : MonoBehaviour {
        Mesh facets, cracks; Material exterior, interior, edgeMaterial;
        MeshRenderer outsideRenderer, insideRenderer, edgeRenderer;
        /// <summary>
        /// rest holds the unmoved triangle corners, three per face with none shared, so each face
        /// can be moved and coloured on its own; vertices is the per-frame copy both shell meshes
        /// use.
        /// </summary>
        Vector3[] rest, vertices, edgeVertices, normals; Color[] colors, innerColors, edgeColors;
        Mesh insideMesh;
        float[] wave, seed;
        const int Columns = 36, Rows = 18, Shards = 72; float radius;
        bool cyan, ice, violet, gold, midnight;
        float iceCollapse, iceStress;
        internal static CrystalBarrier Create(Transform parent, float radius, bool cyan = false, bool ice=false, bool violet=false, bool gold=false, bool midnight=false) {
            var root = new GameObject("Black crystalline formation"); root.transform.SetParent(parent,false);
            var f = root.AddComponent<CrystalBarrier>(); f.radius=radius; f.midnight=midnight; f.gold=gold; f.violet=violet; f.cyan=cyan; f.ice=ice;
            // If Build throws, the half-built root is destroyed before rethrowing, so no empty
            // object is left under the parent.
            try { f.Build(); } catch { UnityEngine.Object.Destroy(root); throw; }
            return f;
        }
        Mesh MakeMesh(string name, Material material, out MeshRenderer renderer) {
            var holder = new GameObject(name); holder.transform.SetParent(transform,false); var mesh = new Mesh { name=name }; mesh.MarkDynamic();
            holder.AddComponent<MeshFilter>().sharedMesh=mesh;
            renderer = holder.AddComponent<MeshRenderer>(); renderer.sharedMaterial=material;
            // The mesh is marked dynamic because Draw rewrites its vertices and colours every
            // frame.
            renderer.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off; renderer.receiveShadows=false; return mesh;
        }
        Vector3 Point(int x,int y) {
            // Latitude runs pole to pole over Rows steps, and odd rows shift by .32 of a column to
            // stagger the facets.
            float lat=Mathf.PI*y/Rows, lon=Mathf.PI*2f*(x+(y%2)*.32f)/Columns;
            return new Vector3(Mathf.Sin(lat)*Mathf.Cos(lon),Mathf.Cos(lat),Mathf.Sin(lat)*Mathf.Sin(lon))*radius;
        }
        /// <summary>
        /// Face drops near-degenerate triangles, which the pole rows produce because their points
        /// meet at the pole. It swaps two corners when the normal points toward the centre, so
        /// every kept face winds outward.
        /// </summary>
        void Face(List<Vector3> list,Vector3 a,Vector3 b,Vector3 c){ if(Vector3.Cross(b-a,c-a).sqrMagnitude<.0001f)return; if(Vector3.Dot(Vector3.Cross(b-a,c-a),a+b+c)<0f){var t=b;b=c;c=t;} list.Add(a);list.Add(b);list.Add(c);}        void Build() {
            exterior = DomainVisual.CreateGlowMaterial();
            interior = DomainVisual.CreateGlowMaterial();
            edgeMaterial = DomainVisual.CreateGlowMaterial();
            exterior.name = "Obsidian domain exterior"; interior.name = "Readable domain interior";
            // The interior remains deliberately translucent so the space inside stays readable.
            foreach(var material in new[]{exterior,interior}){ material.SetInt("_DstBlend",(int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha); material.renderQueue=3110; }
            // The exterior culls back faces and the interior culls front faces, so the second mesh
            // shows the inside of the same shell.
            exterior.SetInt("_Cull",(int)UnityEngine.Rendering.CullMode.Back);
            interior.SetInt("_Cull",(int)UnityEngine.Rendering.CullMode.Front);
            // One queue step above the shells, so the edges draw after them.
            edgeMaterial.renderQueue=3111;
            var p=new List<Vector3>();
            for(int y=0;y<Rows;y++)for(int x=0;x<Columns;x++){Face(p,Point(x,y),Point(x,y+1),Point(x+1,y));Face(p,Point(x+1,y),Point(x,y+1),Point(x+1,y+1));}            rest=p.ToArray();vertices=new Vector3[rest.Length];colors=new Color[rest.Length];innerColors=new Color[rest.Length];
            // The face count comes from rest.Length rather than Columns*Rows*2, because degenerate
            // pole triangles were dropped.
            int count=rest.Length/3;normals=new Vector3[count];wave=new float[count];seed=new float[count];
            // Each face gets 12 edge vertices (3 edges with 4 quad corners each), and each shard
            // one triangle of 3.
            edgeVertices=new Vector3[count*12+Shards*3];edgeColors=new Color[edgeVertices.Length];
            // Each face gets 18 edge indices, 3 edge quads of 6 indices each; the last Shards*3
            // indices cover the shard triangles.
            var triangles=new int[rest.Length];var edgeTriangles=new int[count*18+Shards*3];
            for(int i=0;i<rest.Length;i++)triangles[i]=i;
            // seed steps by the golden-ratio fraction to spread values over [0,1). wave grows
            // toward the bottom: a normal.y of -1 gives .86 plus up to .12. As a result, faces
            // near the top are reached first by the front in Draw.
            for(int f=0;f<count;f++){normals[f]=((rest[f*3]+rest[f*3+1]+rest[f*3+2])/3f).normalized;seed[f]=Mathf.Repeat(f*.618034f,1f);wave[f]=Mathf.Clamp01((1f-normals[f].y)*.43f+seed[f]*.12f);
                // Each edge quad's corners i..i+3 become two triangles sharing the i+1, i+2
                // diagonal.
                for(int e=0;e<3;e++){int i=f*12+e*4,s=f*18+e*6;edgeTriangles[s]=i;edgeTriangles[s+1]=i+2;edgeTriangles[s+2]=i+1;edgeTriangles[s+3]=i+1;edgeTriangles[s+4]=i+2;edgeTriangles[s+5]=i+3;}}
            for(int i=0;i<Shards*3;i++)edgeTriangles[count*18+i]=count*12+i;
            facets=MakeMesh("Black exterior facets",exterior,out outsideRenderer);
            insideMesh=MakeMesh("Translucent interior facets",interior,out insideRenderer);
            cracks=MakeMesh("Crimson fracture network",edgeMaterial,out edgeRenderer);
            // Bounds are fixed at 2.15 radii so they cover faces that Draw pushes outward.
            foreach(var mesh in new[]{facets,insideMesh}){mesh.vertices=rest;mesh.uv=new Vector2[rest.Length];mesh.triangles=triangles;mesh.bounds=new Bounds(Vector3.zero,Vector3.one*radius*2.15f);}            cracks.vertices=edgeVertices;cracks.uv=new Vector2[edgeVertices.Length];cracks.triangles=edgeTriangles;cracks.bounds=facets.bounds;
        }
        /// <summary>
        /// ExteriorForCamera enables the exterior only while the interior renderer is enabled, so
        /// it cannot re-show a barrier that Draw has hidden.
        /// </summary>
        internal void DrawIce(float age,float opening,float fade,float collapse,float stress=0f){iceStress=stress;iceCollapse=collapse;Draw(age,opening,fade);}        internal void ExteriorForCamera(bool visible){if(outsideRenderer)outsideRenderer.enabled=visible&&insideRenderer&&insideRenderer.enabled;}
        internal void Draw(float age,float opening,float fade) {
            // The ice, violet, gold and midnight variants take their collapse progress from
            // iceCollapse, which only DrawIce sets.
            float crystal=ice||violet||gold||midnight?iceCollapse:FormationTimeline.Reveal(age,opening), blast=FormationTimeline.Crystal(age,opening), intensity=Plugin.Clamp(Plugin.CrystalIntensity.Value,0f,1.5f);
            bool visible = crystal<1f && fade>.001f;
            outsideRenderer.enabled = insideRenderer.enabled = edgeRenderer.enabled = visible;
            if (!visible) return;
            for (int f = 0; f < normals.Length; f++) {
                // front rises from 0 to 1 within .2 of scaled blast once blast passes the face's
                // wave. explosive is the per-face collapse, delayed by up to .2 through seed.
                // crack is a narrow cos^12 pulse that travels with age.
                float front = CastTimeline.Expansion(blast*1.2f-wave[f],.2f), explosive = CastTimeline.Expansion(crystal*1.22f-seed[f]*.2f,1f), crack=Mathf.Pow(Mathf.Max(0f,Mathf.Cos(wave[f]*16f-age*2.6f)),12f), alpha=(1f-explosive)*fade;
                var normal = normals[f]; var centroid=(rest[f*3]+rest[f*3+1]+rest[f*3+2])/3f;
                // At full collapse a face shrinks to 15% of its size about its centroid and moves
                // out by .035 radius.
                float inflate=front*seed[f]*radius*.002f+explosive*explosive*radius*.035f, flatten=1f-explosive*.85f;
                float emptiness=.008f+seed[f]*.018f*front;
                var black=new Color(emptiness*.65f+crack*.018f,emptiness*.2f,emptiness+crack*.025f,Plugin.Clamp(Plugin.BlackOpacity.Value,0f,1f)*alpha);
                // Cyan variant: same geometry, cyan dust instead of black.
                if (cyan) black = new Color(emptiness*.12f,emptiness*.45f,emptiness+crack*.025f,black.a);
                // Ice variant: a near-opaque icy core that pales as the front passes.
                if (ice) { black=Color.Lerp(new Color(.012f,.024f,.045f,.85f),new Color(.72f,.88f,1f,.17f),front); black.a*=alpha; }
                // The variant checks run in order, so if several flags are set the last one listed
                // wins.
                if(violet) black=new Color(.012f+crack*.015f,.003f,.032f+crack*.04f,alpha*.92f);
                if(gold)black=new Color(.018f,.009f,.012f,alpha*.97f);
                if(midnight)black=new Color(.018f,.028f,.095f,alpha*.98f);
                var inner=black; inner.a=Plugin.Clamp(Plugin.InnerOpacity.Value,0f,.45f)*alpha;if(midnight)inner.a=alpha*.025f;if(gold)inner.a=alpha*.030f;if(violet)inner.a=alpha*.025f*Mathf.Max(1f-CastTimeline.Expansion(age-opening*.35f,opening*.5f),CastTimeline.Expansion(crystal,.45f));
                if(ice)inner.a=Mathf.Lerp(.14f,.045f,front)*alpha;
                for(int e=0;e<3;e++){ int i=f*3+e; vertices[i]=centroid+(rest[i]-centroid)*flatten+normal*inflate; colors[i]=black;innerColors[i]=inner; }
                float edge = front*(.22f+blast*.4f+crystal*2f+crack*.16f);
                // Colour components above 1 give an HDR glow. Ice and violet edges get an extra
                // .16 alpha term while age is below opening.
                var crimson = new Color(2.8f,.04f+crystal*.18f,.2f+crystal*.15f,edge*alpha*intensity);if(cyan)crimson=new Color(.08f,1.7f+crystal*.3f,2.8f,crimson.a);if(ice)crimson=new Color(.72f,1.05f,1.3f,(front)*alpha*(.035f+crystal*.6f+iceStress*.85f+(age<opening?.16f:0f)));if(violet)crimson=new Color(.7f,.13f,1.35f,alpha*front*(.018f+crack*.12f+crystal*.4f+(age<opening?.16f:0f))*Mathf.Max(1f-CastTimeline.Expansion(age-opening*.35f,opening*.5f),CastTimeline.Expansion(crystal,.45f)));if(gold)crimson=new Color(1.5f,.72f,.08f,alpha*front*(.13f+crack*.1f+crystal*.5f));if(midnight)crimson=new Color(.48f,.66f,1f,alpha*front*(.035f+crack*.025f+crystal*.12f));
                // Edge strips sit .06% outside the shell. side lies in the face plane,
                // perpendicular to the edge, and widens as crystal grows.
                for(int e=0;e<3;e++){var a=vertices[f*3+e]*1.0006f;var b=vertices[f*3+(e+1)%3]*1.0006f;var edgeDir=Vector3.Cross(normal,b-a);var side=edgeDir.normalized*radius*(.0004f+crystal*.00045f);int i=f*12+e*4;edgeVertices[i]=a-side;edgeVertices[i+1]=a+side;edgeVertices[i+2]=b-side;edgeVertices[i+3]=b+side;for(int s=0;s<4;s++)edgeColors[i+s]=crimson;}
            }
            // Drifting shards just outside the shell.
            for(int i=0;i<Shards;i++){var n=normals[(i*17)%normals.Length];var tangent=Vector3.Cross(n,Vector3.up).normalized;if(tangent.sqrMagnitude<.1f)tangent=Vector3.right;var f=Mathf.Repeat(age*.65f+i*.618034f,1f);var p=n*radius*(1.003f+f*.025f)+Vector3.down*f*f;var s=radius*(.001f+i%3*.0006f);int j=normals.Length*12+i*3;edgeVertices[j]=p+Vector3.up*s*2f;edgeVertices[j+1]=p-tangent*s;edgeVertices[j+2]=p+tangent*s;var c=new Color(2,.02f,.2f,blast*(1-crystal)*fade*Mathf.Sin(f*Mathf.PI)*.6f*intensity);if(cyan)c=new Color(.06f,1.4f,2f,c.a);if(violet)c=new Color(.6f,.08f,1.3f,c.a*.3f);if(gold)c=new Color(1.5f,.65f,.06f,c.a);if(midnight)c=new Color(.5f,.7f,1f,c.a*.12f);edgeColors[j]=edgeColors[j+1]=edgeColors[j+2]=c;}
            // Both shell meshes take the same positions but different colour arrays.
            facets.vertices=vertices;facets.colors=colors;insideMesh.vertices=vertices;insideMesh.colors=innerColors;cracks.vertices=edgeVertices;cracks.colors=edgeColors;
        }
        /// <summary>
        /// Meshes and materials made at runtime are not freed with the GameObject, so they are
        /// destroyed here.
        /// </summary>
        void OnDestroy() { if(facets)Destroy(facets); if(insideMesh)Destroy(insideMesh); if(cracks)Destroy(cracks); if(exterior)Destroy(exterior); if(interior)Destroy(interior); if(edgeMaterial)Destroy(edgeMaterial); }
    }
}
