/*
 * Grows a procedural garden of trees, flowers, grass and floating motes around a parent transform,
 * and animates it while an effect opens, holds and closes. The iterator Build places every plant
 * by raycasting onto world geometry and appends its geometry to one of four Batch meshes. Each
 * plant's vertex range is recorded as a group, and Seal freezes each batch once its plants are
 * done. Draw then advances any deferred build, sways and grows each group about its anchor, and
 * rebuilds the mote, pulse and halo mesh. Every placement draws from one seeded System.Random in a
 * fixed order, so the same seed and quality give the same garden.
 */
using RoR2;
using System.Collections.Generic;
using UnityEngine;

namespace GardenOfSacrifice {
    internal sealed class GardenVegetation {
        private readonly Transform parent; private readonly float radius; private readonly System.Random random;
        private readonly Batch bark, leaves, flowers, ground; private readonly RealmMesh motes;
        /// <summary>
        /// Slots begin with time -100, so a slot Pulse never filled fails the duration test for any
        /// age above -98.5.
        /// </summary>
        private readonly Vector4[] pulses=new Vector4[48]; private readonly int[] kinds=new int[48];
        private int cursor; private IEnumerator<int> builder; private float nextMotes;
        internal bool Ready => builder == null;
        /// <summary>
        /// When not deferred, the whole build runs here and Ready is true on return. When deferred,
        /// Draw finishes it through AdvanceBuild.
        /// </summary>
        internal GardenVegetation(Transform parent,float radius,uint seed,bool deferred=false){this.parent=parent;this.radius=radius;random=new System.Random((int)seed*7919+271);bark=new Batch(parent,"Ancient fluted trunks, boughs and root buttresses");leaves=new Batch(parent,"Sacred canopy leaves and hanging vines");flowers=new Batch(parent,"Layered living corollas");ground=new Batch(parent,"Meadow grasses and moss flowers");motes=new RealmMesh(parent,"Golden pollen, petals and botanical healing",true,3090);for(int i=0;i<pulses.Length;i++)pulses[i].w=-100;builder=Build().GetEnumerator();if(!deferred)while(builder.MoveNext()){}if(!deferred){builder.Dispose();builder=null;}}
        /// <summary>
        /// Each yield marks a point where AdvanceBuild may pause. Batch order matters: trees also
        /// add flowers, so flowers is sealed only after the trees. Vertices added to a batch after
        /// its Seal get no animation arrays.
        /// </summary>
        private IEnumerable<int> Build(){
            int q=GardenSettings.Quality.Value;
            // Step 2.399963 is the golden angle in radians, so trees spiral out without lining up.
            // A tree is skipped when its ground test fails, which leaves fewer than 5+q trees.
            for(int i=0;i<5+q;i++){float a=i*2.399963f+0.35f;Vector3 p=new Vector3(Mathf.Cos(a),0,Mathf.Sin(a))*radius*(.57f+R()*.15f);if(Ground(ref p))Tree(p,radius*(.34f+R()*.17f),i);yield return 0;}
            bark.Seal(radius);yield return 0;
            leaves.Seal(radius);yield return 0;
            for(int i=0;i<18+q*8;i++){float a=i*2.399963f;Vector3 p=new Vector3(Mathf.Cos(a),0,Mathf.Sin(a))*radius*(.22f+.57f*R());if(Ground(ref p))Flower(p,2.4f+R()*4.7f,i,flowers);yield return 0;}
            flowers.Seal(radius);yield return 0;
            for(int i=0;i<220+q*190;i++){
                if(i%12==0)yield return 0;
                // Scaling by the square root of a uniform sample spreads tufts evenly over the
                // disc's area rather than crowding its centre.
                float a=i*2.399963f;Vector3 p=new Vector3(Mathf.Cos(a),0,Mathf.Sin(a))*radius*Mathf.Sqrt(R())*.91f;
                if(Ground(ref p)){
                    int first=ground.Mesh.Vertices.Count;
                    for(int blade=0;blade<3;blade++){float t=R()*Mathf.PI*2;Vector3 s=new Vector3(Mathf.Cos(t),0,Mathf.Sin(t))*(.04f+R()*.04f);Vector3 tip=p+Vector3.up*(.25f+R()*.65f)+s*2;Color green=new Color(.16f+R()*.11f,.28f+R()*.18f,.06f,1);ground.Mesh.Triangle(p-s,p+s,tip,green);}
                    // Tufts farther out get a later arrival, so grass sweeps outward as the garden
                    // opens.
                    ground.Record(first,p,p.magnitude/radius*.6f);
                    if(i%7==0)Flower(p,.35f+R()*.5f,i,ground);
                }
            }
            ground.Seal(radius);
        }
        /// <summary>
        /// Runs build steps for about 2 ms per call. Ticks are turned into milliseconds through
        /// Stopwatch.Frequency. The enumerator is disposed and cleared when exhausted, which flips
        /// Ready.
        /// </summary>
        private void AdvanceBuild(){if(builder==null)return;long start=System.Diagnostics.Stopwatch.GetTimestamp();while((System.Diagnostics.Stopwatch.GetTimestamp()-start)*1000.0/System.Diagnostics.Stopwatch.Frequency<2){if(!builder.MoveNext()){builder.Dispose();builder=null;return;}}}
        private float R()=>(float)random.NextDouble();
        /// <summary>
        /// Casts straight down from radius above the point, over 2*radius, onto world geometry,
        /// ignoring triggers. Surfaces with normal.y below 0.6, steeper than about 53 degrees, are
        /// rejected. On a hit, p becomes the ground point relative to the parent, raised 0.035. It
        /// is accepted only within sqrt(0.9), about 0.95, of the radius.
        /// </summary>
        private bool Ground(ref Vector3 p){Vector3 origin=parent.position+p+Vector3.up*radius;RaycastHit hit;if(Physics.Raycast(origin,Vector3.down,out hit,radius*2,LayerIndex.world.mask,QueryTriggerInteraction.Ignore)&&hit.normal.y>=.6f){p=hit.point-parent.position+Vector3.up*.035f;return p.sqrMagnitude<radius*radius*.9f;}return false;}
        private static void Tube(RealmMesh mesh,Vector3 a,Vector3 bend,Vector3 b,float width,Color color,int segments){
            // Samples a quadratic Bezier from a through bend to b, one ring per segment. The side
            // vector comes from crossing with forward; if the axis runs along forward, that cross
            // is near zero and right is used instead.
            for(int i=0;i<segments;i++){float u=i/(float)segments,v=(i+1)/(float)segments;Vector3 p=Vector3.Lerp(Vector3.Lerp(a,bend,u),Vector3.Lerp(bend,b,u),u);Vector3 q=Vector3.Lerp(Vector3.Lerp(a,bend,v),Vector3.Lerp(bend,b,v),v);Vector3 axis=(q-p).normalized;Vector3 side=Vector3.Cross(axis,Vector3.forward).normalized;if(side.sqrMagnitude<.01f)side=Vector3.right;Vector3 up=Vector3.Cross(axis,side);
                // Each ring has seven faces. The width tapers by (1-u)^0.7 down to small minimums
                // of 0.025 and 0.015 at the tip. Faces are shaded from 0.65 to 1.2 by their angle,
                // but the original alpha is kept.
                for(int r=0;r<7;r++){float a0=r*Mathf.PI*2/7,a1=(r+1)*Mathf.PI*2/7;Vector3 d0=side*Mathf.Cos(a0)+up*Mathf.Sin(a0),d1=side*Mathf.Cos(a1)+up*Mathf.Sin(a1);float c=width*Mathf.Pow(1-u,.7f)+.025f,e=width*Mathf.Pow(1-v,.7f)+.015f;Color cc=color*Mathf.Lerp(.65f,1.2f,(Mathf.Sin(a0)+1)*.5f);cc.a=color.a;mesh.Quad(p+d0*c,p+d1*c,q+d1*e,q+d0*e,cc);}}
        }
        /// <summary>
        /// Two triangles share the midrib p to p+axis. Their outer point sits 48% along and is
        /// lifted slightly, and the second half is darkened to 92%.
        /// </summary>
        private static void Leaf(RealmMesh mesh,Vector3 p,Vector3 axis,Vector3 side,Color color){Vector3 edge=p+axis*.48f+Vector3.up*axis.magnitude*.09f;mesh.Triangle(p,edge+side,p+axis,color);mesh.Triangle(p,p+axis,edge-side,color*.92f);}
        private void Tree(Vector3 p,float height,int id){
            // Start vertex counts are taken before any geometry is added, so Record can claim
            // exactly this tree's range in each batch.
            int b=bark.Mesh.Vertices.Count,l=leaves.Mesh.Vertices.Count;Color wood=new Color(.18f,.14f,.065f,1);Vector3 top=p+new Vector3(Mathf.Sin(id)*height*.12f,height,Mathf.Cos(id)*height*.1f);
            Tube(bark.Mesh,p,p+new Vector3(-height*.08f,height*.6f,0),top,height*.065f,wood,15);
            // Seven roots curve from 24% of the height out, in toward the trunk, up to its base.
            for(int i=0;i<7;i++){float a=i*Mathf.PI*2/7;Vector3 o=new Vector3(Mathf.Cos(a),0,Mathf.Sin(a));Tube(bark.Mesh,p+o*height*.24f,p+o*height*.09f+Vector3.up*.4f,p+Vector3.up*height*.16f,height*.024f,wood,8);}
            // Branches leave the trunk between 44% and 79% of the way up, turning by the golden
            // angle plus id so neighbouring trees differ.
            for(int i=0;i<11;i++){float a=i*2.399963f+id,f=.44f+i*.035f;Vector3 o=new Vector3(Mathf.Cos(a),0,Mathf.Sin(a));Vector3 q=Vector3.Lerp(p,top,f);Vector3 tip=top+o*height*(.24f+R()*.25f)+Vector3.down*height*(.08f+R()*.24f);Tube(bark.Mesh,q,q+o*height*.16f+Vector3.up*height*.25f,tip,height*.025f,wood,8);
                for(int k=0;k<(22+GardenSettings.Quality.Value*8);k++){float angle=R()*Mathf.PI*2,d=R()*height*.16f;Vector3 lp=tip+new Vector3(Mathf.Cos(angle)*d,R()*height*.09f,Mathf.Sin(angle)*d);Vector3 axis=new Vector3(Mathf.Cos(angle),.22f,Mathf.Sin(angle))*height*(.055f+R()*.09f);Color green=Color.Lerp(new Color(.065f,.2f,.095f,1),new Color(.42f,.52f,.12f,1),R());Leaf(leaves.Mesh,lp,axis,Vector3.Cross(axis,Vector3.up)*.3f,green);}
                // Even branches, 0, 2, ... 10, so six per tree, carry a twelve-step vine and a
                // flower in the flowers batch.
                if(i%2==0){
                    Vector3 vine=tip;for(int s=1;s<=12;s++){Vector3 lp=tip+new Vector3(Mathf.Sin(s*.7f+i)*.35f,-s*height*.032f,Mathf.Cos(s*.5f)*.4f);leaves.Mesh.Line(vine,lp,.06f,new Color(.22f,.35f,.08f,1),o);vine=lp;
                        Leaf(leaves.Mesh,lp,o*.65f+Vector3.down*.25f,Vector3.Cross(o,Vector3.up)*.18f,new Color(.3f,.45f,.14f,1));}
                    Flower(tip,1.15f,i,flowers);
                }
            }
            // Leaves arrive 0.08 later than bark, so canopies fill in after the wood.
            float far=p.magnitude/radius*.55f;bark.Record(b,p,far);leaves.Record(l,p,far+.08f);
        }
        private void Flower(Vector3 p,float size,int id,Batch batch){
            int first=batch.Mesh.Vertices.Count;Vector3 center=p+new Vector3(size*.15f,size,0);Tube(batch.Mesh,p,p+Vector3.up*size*.75f+Vector3.left*size*.15f,center,size*.035f,new Color(.1f,.27f,.09f,1),6);
            Color[] colors={new Color(.82f,.3f,.46f,1),new Color(.91f,.68f,.22f,1),new Color(.86f,.9f,.72f,1),new Color(.18f,.57f,.5f,1),new Color(.53f,.39f,.67f,1)};
            // Flowers larger than 1.5 get 8 petals, 5 rows and 2 bands each; smaller ones get 6, 3
            // and 1. Colour cycles over the five entries by id, e.g. id 7 gives the amber one.
            Color baseColor=colors[id%colors.Length];int petals=size>1.5f?8:6,rows=size>1.5f?5:3;Vector3 turn=new Vector3(Mathf.Sin(id*2.3f),0,Mathf.Cos(id*2.3f))*.32f;
            // The second layer turns half a petal, so its petals sit between the first layer's.
            for(int layer=0;layer<2;layer++)for(int i=0;i<petals;i++){float angle=(i+layer*.5f)*Mathf.PI*2/petals;Vector3 axis=new Vector3(Mathf.Cos(angle),0,Mathf.Sin(angle)),side=Vector3.Cross(axis,Vector3.up);
                for(int row=0;row<rows;row++){float t=(float)row/rows,t2=(row+1f)/rows;int bands=size>1.5f?2:1;for(int b=0;b<bands;b++){float side0=-1+2f*b/bands,side1=-1+2f*(b+1)/bands;Color color=Color.Lerp(baseColor*.56f,baseColor*1.12f,t2);color.a=1;
                        batch.Mesh.Quad(Petal(center,axis,side,turn,t,side0,size,layer),Petal(center,axis,side,turn,t,side1,size,layer),Petal(center,axis,side,turn,t2,side1,size,layer),Petal(center,axis,side,turn,t2,side0,size,layer),color);}}}
            for(int i=0;i<7;i++){float a=i*2.399963f;Vector3 stamen=center+new Vector3(Mathf.Cos(a),.25f,Mathf.Sin(a))*size*.1f;batch.Mesh.Line(center,stamen,size*.025f,new Color(1,.78f,.27f,1),Vector3.forward);}
            // Arrival is capped at 0.62, so even the outermost flowers finish before the end of
            // the opening.
            Leaf(batch.Mesh,p+Vector3.up*size*.35f,new Vector3(size*.6f,size*.22f,0),Vector3.forward*size*.15f,new Color(.15f,.33f,.1f,1));batch.Record(first,p,Mathf.Min(.62f,p.magnitude/radius*.58f));
        }
        /// <summary>
        /// Maps petal coordinates to a point. t runs from base to tip, 0 to 1, and w runs across,
        /// -1 to 1. The sin(t*pi) terms are zero at both ends, so each petal pinches at base and
        /// tip. Upward cup grows toward the tip and edges, with the inner layer cupping more. The
        /// tilt term leans the whole flower.
        /// </summary>
        private static Vector3 Petal(Vector3 stem,Vector3 axis,Vector3 side,Vector3 tilt,float t,float w,float size,int layer){
            float length=size*(layer==0?.74f:.46f);
            float petalRadius=Mathf.Sin(t*Mathf.PI)*size*.19f;
            Vector3 along=axis*t*length+side*w*petalRadius;
            float cup=Mathf.Sin(t*Mathf.PI)*size*.19f+t*t*size*(layer==0?.18f:.38f)+layer*.035f*size;
            cup+=w*w*Mathf.Sin(t*Mathf.PI)*size*.13f;
            cup+=along.x*tilt.x+along.z*tilt.z;
            return stem+along+Vector3.up*cup;
        }
        /// <summary>
        /// Ring buffer of 48: each new pulse overwrites the oldest slot.
        /// </summary>
        internal void Pulse(Vector3 p,float age,int kind){pulses[cursor%pulses.Length]=new Vector4(p.x,p.y,p.z,age);kinds[cursor%pulses.Length]=kind;cursor++;}
        internal void Draw(float age,float opening,float reach,float fade,float closing){
            AdvanceBuild();bark.Animate(age,opening,fade,closing,0);leaves.Animate(age,opening,fade,closing,1);flowers.Animate(age,opening,fade,closing,.8f);ground.Animate(age,opening,fade,closing,1.5f);
            // While fade is positive, motes are rebuilt at most every 0.04 of age. Otherwise they
            // are rebuilt on every call.
            if(age<nextMotes&&fade>0)return;nextMotes=age+.04f;motes.Clear();int count=80+GardenSettings.Quality.Value*55;
            // h steps by the golden ratio's fractional part to spread heights and radii. Height
            // cycles through 0 to 12, lifted by closing*8. Motes outside reach*radius are skipped.
            // Every seventh mote is pink and four times larger.
            for(int i=0;i<count;i++){float h=Mathf.Repeat(i*.618034f,1),a=i*2.399963f+age*.018f,m=radius*Mathf.Sqrt(h)*.88f;Vector3 p=new Vector3(Mathf.Cos(a)*m,Mathf.Repeat(i*.37f+age*(.14f+h*.13f),12)+closing*8,Mathf.Sin(a)*m);if(p.sqrMagnitude>radius*radius*reach*reach)continue;float r=fade*(.22f+.22f*Mathf.Sin(age*.8f+i));Color c=i%7==0?new Color(.9f,.48f,.57f,r):new Color(.95f,.79f,.31f,r);Vector3 v=new Vector3(Mathf.Sin(age+i),.5f,Mathf.Cos(age*.7f+i))*(i%7==0?.22f:.055f);motes.Triangle(p-v,p+v,p+Vector3.up*v.magnitude,c);}
            // Kind 0 draws a rising green spiral for 1.5. Other kinds draw a flat ring for 0.8
            // whose radius grows to 4 for kind 1 and to 1 otherwise. Alpha falls linearly over the
            // lifetime.
            for(int p=0;p<pulses.Length;p++){float t=age-pulses[p].w,duration=kinds[p]==0?1.5f:.8f;if(t<0||t>duration)continue;Vector3 o=new Vector3(pulses[p].x,pulses[p].y,pulses[p].z);float u=t/duration;for(int i=0;i<16;i++){float a=i*Mathf.PI/8,b=(i+1)*Mathf.PI/8;if(kinds[p]==0){Vector3 q=o+new Vector3(Mathf.Cos(a),u*2,Mathf.Sin(a))*.6f,r=q+new Vector3(Mathf.Cos(b),.4f,Mathf.Sin(b))*.35f;motes.Line(q,r,.07f,new Color(.31f,.55f,.12f,(1-u)*fade),Vector3.up);}else{float e=(kinds[p]==1?4:1)*u;motes.Line(o+new Vector3(Mathf.Cos(a)*e,.15f,Mathf.Sin(a)*e),o+new Vector3(Mathf.Cos(b)*e,.15f,Mathf.Sin(b)*e),.055f,new Color(.65f,.74f,.25f,(1-u)*fade*.5f),Vector3.up);}}}
            // While opening, the halo ring grows with age/opening at full brightness. After
            // opening it decays as exp(-4 t); 0.5 past opening gives about 0.135. While closing,
            // its radius follows closing and its brightness follows sin(closing*pi).
            float close=closing>0?closing:Mathf.Clamp01(age/opening),halo=closing>0?Mathf.Sin(closing*Mathf.PI):age<opening?1:Mathf.Exp(-(age-opening)*4);
            if(halo>.01f)for(int i=0;i<160;i++){float a=i*Mathf.PI/80,b=(i+1)*Mathf.PI/80;float rr=radius*close;motes.Line(new Vector3(Mathf.Cos(a)*rr,.2f,Mathf.Sin(a)*rr),new Vector3(Mathf.Cos(b)*rr,.2f,Mathf.Sin(b)*rr),.18f,new Color(.75f,.72f,.24f,halo*fade*.55f),Vector3.up);}
            motes.Upload(radius*1.5f);
        }
        internal void Dispose(){if(builder!=null){builder.Dispose();builder=null;}foreach(var b in new[]{bark,leaves,flowers,ground})b.Mesh.Dispose();motes.Dispose();}

        /// <summary>
        /// Holds one mesh plus per-vertex rest offsets and wind weights, so whole plants can grow
        /// and sway about their anchors.
        /// </summary>
        private sealed class Batch {
            internal RealmMesh Mesh; private Vector3[] local,current;private float[] windX,windZ;
            private readonly List<Group> groups = new List<Group>();
            private float nextMotion;private bool settled;
            internal Batch(Transform parent,string name){Mesh=new RealmMesh(parent,name,false,3080);}
            /// <summary>
            /// Empty ranges are dropped; End is exclusive.
            /// </summary>
            internal void Record(int first,Vector3 anchor,float arrival){if(first<Mesh.Vertices.Count)groups.Add(new Group{First=first,End=Mesh.Vertices.Count,Anchor=anchor,Arrival=arrival});}
            internal void Seal(float radius){
                int count=Mesh.Vertices.Count;local=new Vector3[count];current=new Vector3[count];windX=new float[count];windZ=new float[count];
                // Wind weight grows with height above the anchor, reaching its caps at 48 units
                // for x and 35 for z.
                foreach(var group in groups)for(int i=group.First;i<group.End;i++){local[i]=Mesh.Vertices[i]-group.Anchor;windX[i]=Mathf.Min(1.2f,Mathf.Abs(local[i].y)*.025f);windZ[i]=Mathf.Min(.7f,Mathf.Abs(local[i].y)*.02f);}Mesh.Upload(radius*1.5f);
            }
            internal void Animate(float age,float opening,float fade,float closing,float sway){
                // Alpha and tint are applied on every call, even when motion is skipped. The tint
                // warms toward gold mid-close, peaking at closing 0.5.
                if(current==null)return;Mesh.Alpha(fade,false);var heat=Color.Lerp(Color.white,new Color(1.6f,1.45f,.85f),Mathf.Sin(closing*Mathf.PI)*.7f);heat.a=fade;if(Mesh.Material.HasProperty("_TintColor"))Mesh.Material.SetColor("_TintColor",heat);
                // A batch with sway 0, the bark, stops rewriting vertices after one full pass once
                // opening is complete.
                bool complete=age>=opening*1.05f;if((sway==0&&settled)||age<nextMotion)return;
                // Updates 25 times per unit of age while opening. Afterwards the rate drops to 10,
                // 15 or 25 by quality.
                int q=GardenSettings.Quality.Value;nextMotion=age+1f/(complete?(q==0?10:q==1?15:25):25);
                float sx=Mathf.Sin(age*.75f),cz=Mathf.Cos(age*.75f);
                foreach(var group in groups){
                    float arrived=complete?1:CastTimeline.Expansion(age-group.Arrival*opening,opening*.42f);
                    // Height follows arrived directly, while horizontal spread follows its square
                    // root, so plants widen before reaching full height.
                    float bloom=Mathf.Sqrt(arrived);
                    // The wind phase comes from the anchor's position, so neighbouring groups sway
                    // out of step.
                    float wave=group.Anchor.x*.29f+group.Anchor.z*.17f;
                    float x=(Mathf.Sin(wave)*cz+Mathf.Cos(wave)*sx)*Mathf.Sin(age*.3f+group.Anchor.z*.15f);
                    // Sway 0.8 is the flowers batch, which also breathes horizontally by up to
                    // 4.5%.
                    float z=Mathf.Cos(wave*.73f+age*.5475f),foliageBreath=sway==.8f?1+.045f*Mathf.Sin(age*.7f+group.Anchor.x):1;
                    for(int i=group.First;i<group.End;i++){Vector3 l=local[i];current[i]=group.Anchor+new Vector3((l.x*foliageBreath+x*windX[i]*sway)*bloom,l.y*arrived,(l.z*foliageBreath+z*windZ[i]*sway)*bloom);}
                }Mesh.Mesh.vertices=current;if(sway==0&&complete)settled=true;
            }
            /// <summary>
            /// First is inclusive, End exclusive; Arrival scales opening to delay the group's
            /// growth.
            /// </summary>
            private struct Group{internal int First,End;internal Vector3 Anchor;internal float Arrival;}
        }
    }
}
