/*
 * Builds tower stair and railing building pieces through the Jotunn library from geometry that
 * StairLayout and RailGeometry supply. Once vanilla prefabs exist, Register clones the game's
 * stone_stair and wood_beam_1 prefabs, strips their own visuals and colliders, and adds generated
 * meshes, convex colliders and snap points before handing each clone to PieceManager. Each clone
 * is also kept in a shared list. The pieces-registered callback uses that list to reorder the
 * Hammer table and to load embedded thumbnail icons, but icons load only after registration has
 * succeeded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.Rendering;

namespace SolreTec.TowerStairs
{
    /// <summary>
    /// Double-precision point used by the geometry types. V narrows it to a float Vector3 only when
    /// Unity objects are built.
    /// </summary>
    public struct Point
    {
        public double X,Y,Z;
        public Point(double x,double y,double z){X=x;Y=y;Z=z;}
    }

    /// <summary>
    /// EveryoneMustHaveMod makes Jotunn's network check require this plugin on every connected
    /// peer.
    /// </summary>
    [BepInPlugin(Guid, "Tower Stairs", "0.4.2")]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Patch)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "SolreTec.TowerStairs";
        /// <summary>
        /// registered stops Register from running twice and gates icon loading. iconsDone makes
        /// icons load only once, even though Icons runs on every pieces-registered event.
        /// </summary>
        bool registered, iconsDone;
        /// <summary>
        /// Every stair and rail prefab this plugin registered, in creation order. OrderPieces and
        /// Icons both work from this list.
        /// </summary>
        readonly List<GameObject> pieces = new List<GameObject>();
        void Awake()
        {
            // Both steps hang off Jotunn events, so no prefab is touched before the game's prefabs
            // are loaded.
            PrefabManager.OnVanillaPrefabsAvailable += Register;
            PieceManager.OnPiecesRegistered += Icons;
        }
        static Vector3 V(Point p){return new Vector3((float)p.X,(float)p.Y,(float)p.Z);}
        /// <summary>
        /// Converts the layout's render geometry into a Unity mesh. Every vertex colour is white
        /// and the name carries the layout id and direction, so each variant gets a distinct mesh.
        /// </summary>
        static Mesh MakeMesh(StairLayout layout,int direction,bool walkingCollision=false,bool smooth=false)
        {
            StairGeometry g=layout.Build(direction,walkingCollision);
            Vector3[] vertices=new Vector3[g.Vertices.Count];
            Vector2[] uvs=new Vector2[vertices.Length];Color[] colours=new Color[vertices.Length];
            for(int i=0;i<vertices.Length;i++){vertices[i]=V(g.Vertices[i]);uvs[i]=new Vector2((float)g.UVs[i].X,(float)g.UVs[i].Y);colours[i]=Color.white;}
            Mesh m=new Mesh{name="TowerStairs_"+layout.Id+"_"+direction,vertices=vertices,uv=uvs,colors=colours,triangles=g.Triangles.ToArray()};
            // For smooth pieces the UVs are squeezed into part of the floor texture. For example,
            // (0,0) maps to (0.05,0.53) and (1,1) maps to (0.85,1.08).
            if(smooth)
                for(int i=0;i<uvs.Length;i++)
                {
                    uvs[i]=new Vector2(0.05f+uvs[i].x*0.8f,0.53f+uvs[i].y*0.55f);
                }
            // The mesh copied uvs when it was created, so the remapped array must be assigned
            // again to take effect.
            if(smooth)m.uv=uvs;
            // Normals and tangents are computed after the final UVs are set, because tangents
            // depend on them.
            m.RecalculateNormals();m.RecalculateTangents();m.RecalculateBounds();return m;
        }
        static GameObject Visual(GameObject parent,string name,Mesh mesh,Material material)
        {
            // The child takes the parent's layer and keeps local coordinates, so the mesh sits
            // exactly in the prefab's frame.
            GameObject o=new GameObject(name){layer=parent.layer};o.transform.SetParent(parent.transform,false);
            o.AddComponent<MeshFilter>().sharedMesh=mesh;o.AddComponent<MeshRenderer>().sharedMaterial=material;return o;
        }
        static Material MaterialFor(GameObject state,Material fallback)
        {
            // Takes the first MeshRenderer found, including inactive ones. A missing state object,
            // a missing renderer or a missing material all fall back to the given material.
            if(!state)return fallback;MeshRenderer r=state.GetComponentInChildren<MeshRenderer>(true);
            return r && r.sharedMaterial ? r.sharedMaterial : fallback;
        }
        static Material SmoothMaterialFor(GameObject state,Material fallback)
        {
            // Searches every material slot of every renderer for one whose name starts with
            // stonefloor_2x2, so a floor prefab with several materials still yields the right one.
            if(state)foreach(MeshRenderer r in state.GetComponentsInChildren<MeshRenderer>(true))foreach(Material m in r.sharedMaterials)if(m&&m.name.StartsWith("stonefloor_2x2"))return m;
            return fallback;
        }
        void Register()
        {
            // On failure the catch only logs, registered stays false and the event subscription
            // remains, so a later firing of the event retries registration.
            if(registered)return;
            try
            {
                GameObject stair=PrefabManager.Instance.GetPrefab("stone_stair");
                if(!stair)throw new InvalidOperationException("Vanilla stone_stair not available.");
                // The stone stair's new-state material is required. Worn and broken materials
                // found later fall back to it.
                WearNTear stairState=stair.GetComponent<WearNTear>();Material material=MaterialFor(stairState.m_new,null);
                if(!material)throw new InvalidOperationException("Stone stair material not available.");
                GameObject floor=PrefabManager.Instance.GetPrefab("stone_floor_2x2");
                if(!floor)throw new InvalidOperationException("Vanilla stone_floor_2x2 unavailable.");
                WearNTear floorState=floor.GetComponent<WearNTear>();Material smoothMaterial=SmoothMaterialFor(floorState.m_new,null);
                if(!smoothMaterial)throw new InvalidOperationException("Smooth stone floor material unavailable.");
                // Variants are generated for every layout, for both directions (1 = cw, -1 = ccw)
                // and for both finishes.
                foreach(StairLayout layout in StairLayout.All())
                foreach(int direction in new[]{1,-1})
                foreach(bool smooth in new[]{false,true})
                {
                    // Smooth variants exist only for non-legacy layouts of length 2.0. All other
                    // layouts get the plain stone finish alone.
                    if(smooth && (layout.Legacy || layout.Length!=2.0))continue;
                    WearNTear state=smooth?floorState:stairState;Material mat=smooth?smoothMaterial:material;
                    string hand=direction==1?"cw":"ccw";
                    // For example, a smooth counterclockwise variant is named
                    // oct_tower_stairs_<Id>_smooth_ccw. Icons later strips the prefix from this
                    // name to find its image.
                    string name="oct_tower_stairs_"+layout.Id+(smooth?"_smooth":"")+"_"+hand;
                    // Skips names already registered, so duplicate event firings do not add a
                    // piece twice.
                    if(PieceManager.Instance.GetPiece(name)!=null)continue;
                    GameObject prefab=PrefabManager.Instance.CreateClonedPrefab(name,stair);
                    // Children are destroyed from the last index down, so the indices that remain
                    // stay valid while destroying.
                    for(int i=prefab.transform.childCount-1;i>=0;i--)UnityEngine.Object.DestroyImmediate(prefab.transform.GetChild(i).gameObject);
                    foreach(Collider c in prefab.GetComponents<Collider>())UnityEngine.Object.DestroyImmediate(c);
                    foreach(Renderer r in prefab.GetComponents<Renderer>())UnityEngine.Object.DestroyImmediate(r);
                    foreach(MeshFilter f in prefab.GetComponents<MeshFilter>())UnityEngine.Object.DestroyImmediate(f);
                    // The cloned stair's rotation and scale are reset so the generated coordinates
                    // map one-to-one into local space.
                    prefab.transform.localRotation=Quaternion.identity;prefab.transform.localScale=Vector3.one;
                    Mesh mesh=MakeMesh(layout,direction,false,smooth);
                    WearNTear clone=prefab.GetComponent<WearNTear>();
                    clone.m_new=Visual(prefab,"new",mesh,mat);
                    // All three wear states share one mesh. Only the material differs, taken from
                    // the matching vanilla state or from mat.
                    clone.m_worn=Visual(prefab,"worn",mesh,smooth?SmoothMaterialFor(state.m_worn,mat):MaterialFor(state.m_worn,mat));
                    clone.m_broken=Visual(prefab,"broken",mesh,smooth?SmoothMaterialFor(state.m_broken,mat):MaterialFor(state.m_broken,mat));
                    // The centre of mass is placed at the centre of the mesh's bounds.
                    clone.m_worn.SetActive(false);clone.m_broken.SetActive(false);clone.m_comOffset=mesh.bounds.center;
                    clone.m_fragmentRoots=new[]{clone.m_new};
                    // Collision comes from the separate walking-collision geometry, not from the
                    // render mesh.
                    AddPlacementColliders(prefab,layout,direction);
                    foreach(bool inside in new[]{false,true})
                    {
                        // With inside false the points are named wall, with inside true they are
                        // named outer. The start points sit at height 0 and the end points at
                        // layout.Rise.
                        Snap(prefab,"Start "+(inside?"outer":"wall"),layout.Edge(0,inside,0,direction));
                        Snap(prefab,"End "+(inside?"outer":"wall"),layout.Edge(1,inside,layout.Rise,direction));
                    }
                    // Centre snaps lie midway between the two edge points at each end, which gives
                    // six snap points in all.
                    Snap(prefab,"Start centre",Midpoint(layout.Edge(0,false,0,direction),layout.Edge(0,true,0,direction)));
                    Snap(prefab,"End centre",Midpoint(layout.Edge(1,false,layout.Rise,direction),layout.Edge(1,true,layout.Rise,direction)));
                    PieceConfig config=new PieceConfig
                    {
                        Name="Tower Stairs "+layout.Label+(smooth?" Smooth Stone ":" Stone ")+(direction==1?"Clockwise":"Counterclockwise"),
                        Enabled=!smooth && !layout.Legacy && layout.Length!=1.0,
                        Description=layout.Legacy?"Original R4 exterior prototype.":$"Fits {layout.Length}m poles turned {layout.Angle*180/Math.PI} degrees. {layout.Width}m wide, {layout.Rise}m rise. Align wall edge with pole centreline; rotate {(int)Math.Round(layout.Angle/(Math.PI/8))} clicks between sections.",
                        PieceTable="Hammer",Category="BuildingStonecutter",Usage=new[]{"Building","Stairs"},CraftingStation="piece_stonecutter",
                        Requirements=new[]{new RequirementConfig{Item="Stone",Amount=8,Recover=true}}
                    };
                    // A rejected piece throws, which aborts the remaining registration, including
                    // railings, and leaves registered false.
                    if(!PieceManager.Instance.AddPiece(new CustomPiece(prefab,false,config)))throw new InvalidOperationException("Could not register "+name);
                    pieces.Add(prefab);
                }
                RegisterRailings();
                // Unsubscribing only after full success is what allows a retry after a failure.
                registered=true;PrefabManager.OnVanillaPrefabsAvailable-=Register;
                Logger.LogInfo("Registered original R4 stairs and pole-matched inside/outside stairs in both directions.");
            }catch(Exception e){Logger.LogError("Tower stair registration failed: "+e);}
        }
        static Point Midpoint(Point a,Point b){return new Point((a.X+b.X)/2,(a.Y+b.Y)/2,(a.Z+b.Z)/2);}
        static void AddPlacementColliders(GameObject parent,StairLayout layout,int direction)
        {
            // Build is called with true here to get collision geometry instead of the render
            // geometry MakeMesh uses.
            StairGeometry g=layout.Build(direction,true);
            // Vertices must come in blocks of 24 with exactly 36 triangle indices per block. For
            // example, 48 vertices need 72 indices and produce two colliders.
            if(g.Vertices.Count%24!=0 || g.Triangles.Count!=g.Vertices.Count/24*36)
                throw new InvalidOperationException("Unexpected stair collision cell layout.");
            for(int cell=0;cell<g.Vertices.Count/24;cell++)
            {
                Vector3[] v=new Vector3[24];int[] t=new int[36];
                for(int i=0;i<24;i++)v[i]=V(g.Vertices[cell*24+i]);
                // Indices are rebased to the cell's own vertex array. In cell 1, index 30 becomes
                // 6.
                for(int i=0;i<36;i++)t[i]=g.Triangles[cell*36+i]-cell*24;
                Mesh mesh=new Mesh{name=parent.name+"_collision_"+cell,vertices=v,triangles=t};
                mesh.RecalculateBounds();
                GameObject child=new GameObject("collider_"+cell){layer=parent.layer};
                child.transform.SetParent(parent.transform,false);
                // Each cell becomes its own convex MeshCollider on a child object.
                MeshCollider collider=child.AddComponent<MeshCollider>();collider.sharedMesh=mesh;collider.convex=true;
            }
        }
        static void Snap(GameObject parent,string name,Point p)
        {
            // The snappoint tag is what makes the empty child act as a snap point.
            GameObject snap=new GameObject(name){tag="snappoint"};snap.transform.SetParent(parent.transform,false);
            snap.transform.localPosition=V(p);
        }

        void Icons()
        {
            // Ordering runs on every call, even after icons are done or when there is no graphics
            // device.
            OrderPieces();
            // Icons are skipped before registration succeeds and when the graphics device type is
            // Null, meaning no rendering is available.
            if(iconsDone || !registered || SystemInfo.graphicsDeviceType==GraphicsDeviceType.Null)return;
            foreach(GameObject prefab in pieces)try
            {
                // Rail icons use the full prefab name plus .png. Stair icons drop the
                // oct_tower_stairs_ prefix, so oct_tower_stairs_X_cw uses X_cw.png.
                string image=prefab.name.StartsWith("oct_tower_rail_")?prefab.name+".png":prefab.name.Substring("oct_tower_stairs_".Length)+".png";
                prefab.GetComponent<Piece>().m_icon=LoadIcon(image);
            }catch(Exception e){Logger.LogWarning("Stair thumbnail: "+e.Message);}
            iconsDone=true;
        }
        static Sprite LoadIcon(string resource)
        {
            // The resource name must match the embedded resource name exactly, or the stream is
            // null.
            using(Stream input=typeof(Plugin).Assembly.GetManifestResourceStream(resource))
            using(MemoryStream bytes=new MemoryStream())
            {
                if(input==null)throw new InvalidOperationException("Missing thumbnail "+resource);
                input.CopyTo(bytes);
                Texture2D icon=AssetUtils.LoadImage(bytes.ToArray());
                icon.filterMode=FilterMode.Bilinear;
                return Sprite.Create(icon,new Rect(0,0,icon.width,icon.height),new Vector2(.5f,.5f));
            }
        }
        void OnDestroy()
        {
            // Both handlers are detached so a destroyed plugin is not called by later events.
            PrefabManager.OnVanillaPrefabsAvailable-=Register;PieceManager.OnPiecesRegistered-=Icons;
        }
        static Mesh RailTimberMesh(GameObject source)
        {
            // Copies the mesh of the beam's new-state visual, so the shared vanilla mesh is not
            // modified.
            MeshFilter filter=source.GetComponent<WearNTear>().m_new.GetComponentInChildren<MeshFilter>(true);
            if(!filter)throw new InvalidOperationException("Wood beam mesh missing.");
            Mesh mesh=UnityEngine.Object.Instantiate(filter.sharedMesh);
            // The matrix takes vertices from the filter's frame into the beam root's local frame,
            // so any child offset or rotation is baked into the copy.
            Vector3[] v=mesh.vertices;Matrix4x4 m=source.transform.worldToLocalMatrix*filter.transform.localToWorldMatrix;
            Bounds bounds=new Bounds(m.MultiplyPoint3x4(v[0]),Vector3.zero);
            for(int i=0;i<v.Length;i++){v[i]=m.MultiplyPoint3x4(v[i]);bounds.Encapsulate(v[i]);}
            // Picks the longest bounds axis, preferring x, then y, on ties.
            Vector3 s=bounds.size;int axis=s.x>=s.y && s.x>=s.z?0:s.y>=s.z?1:2;
            Vector3 from=axis==0?Vector3.right:axis==1?Vector3.up:Vector3.forward;
            Quaternion orient=Quaternion.FromToRotation(from,Vector3.forward);
            // Each vertex is centred and divided by the bounds size to fit a unit cube, and the
            // longest axis is turned onto +Z. RailVisual then scales x and y by beam size and z by
            // length.
            for(int i=0;i<v.Length;i++){Vector3 p=v[i]-bounds.center;p=new Vector3(p.x/s.x,p.y/s.y,p.z/s.z);v[i]=orient*p;}
            mesh.name="TowerRail_Timber";mesh.vertices=v;mesh.RecalculateNormals();mesh.RecalculateTangents();mesh.RecalculateBounds();return mesh;
        }
        static Vector2[] TimberLongitudinalUV(Mesh mesh)
        {
            // Computes, for each vertex, how its UV changes per unit of local z, so textures can
            // be slid along the timber's length.
            Vector3[] v=mesh.vertices;Vector2[] uv=mesh.uv;int[] tri=mesh.triangles;
            Vector2[] sum=new Vector2[v.Length];float[] weight=new float[v.Length];
            for(int i=0;i<tri.Length;i+=3)
            {
                int a=tri[i],b=tri[i+1],c=tri[i+2];
                // n is the face normal scaled by twice the triangle's area. Triangles with
                // near-zero area are skipped.
                Vector3 e1=v[b]-v[a],e2=v[c]-v[a],n=Vector3.Cross(e1,e2);float s=n.sqrMagnitude;
                if(s<1e-12f)continue;
                Vector2 d1=uv[b]-uv[a],d2=uv[c]-uv[a];
                // tDir and bDir form the dual basis of the edges: tDir·e1 = 1 and tDir·e2 = 0, and
                // bDir the reverse. Their z components therefore turn the UV deltas into dUV/dz.
                Vector3 tDir=Vector3.Cross(e2,n)/s,bDir=Vector3.Cross(n,e1)/s;
                Vector2 lUV=new Vector2(tDir.z*d1.x+bDir.z*d2.x,tDir.z*d1.y+bDir.z*d2.y);
                // Each face contributes in proportion to its area. Vertices on no usable face end
                // with weight 0 and a zero gradient.
                float w=Mathf.Sqrt(s);foreach(int j in new[]{a,b,c}){sum[j]+=lUV*w;weight[j]+=w;}
            }
            for(int i=0;i<sum.Length;i++)if(weight[i]>0)sum[i]/=weight[i];
            return sum;
        }
        static List<Mesh> RailTimberSections(List<RailBeam> beams,Mesh template)
        {
            List<Mesh> output=new List<Mesh>();
            Vector3[] v=template.vertices;Vector2[] uv=template.uv;Vector2[] longitudinal=TimberLongitudinalUV(template);
            foreach(RailBeam beam in beams)
            {
                Mesh mesh=UnityEngine.Object.Instantiate(template);
                Vector2[] mapped=new Vector2[uv.Length];
                // The 0.012 matches the extra length RailVisual and the box colliders add to each
                // beam.
                float actualLength=Vector3.Distance(V(beam.A),V(beam.B))+.012f;
                for(int i=0;i<mapped.Length;i++)
                {
                    // For example, with TextureStart 0 and length 1.512, z = -0.5 maps to -0.506
                    // and z = 0.5 maps to 1.006. The texture then spans real length instead of
                    // stretching, and consecutive beams continue from TextureStart.
                    float compressed=(float)beam.TextureStart-.006f+(v[i].z+.5f)*actualLength-.5f;
                    mapped[i]=uv[i]+longitudinal[i]*(compressed-v[i].z);
                }
                mesh.uv=mapped;
                // Tangents are recalculated because the UVs changed.
                mesh.RecalculateTangents();
                output.Add(mesh);
            }
            return output;
        }
        /// <summary>
        /// Each beam gets a child whose local position is the midpoint of A and B, whose +Z points
        /// from A to B, and whose scale turns the unit timber into the beam's size and length.
        /// meshes must align index-for-index with beams.
        /// </summary>
        static GameObject RailVisual(GameObject parent,string name,List<RailBeam> beams,List<Mesh> meshes,Material material)
        {
            GameObject root=new GameObject(name){layer=parent.layer};root.transform.SetParent(parent.transform,false);
            for(int i=0;i<beams.Count;i++)
            {
                RailBeam b=beams[i];GameObject v=Visual(root,"Timber",meshes[i],material);
                Vector3 a=V(b.A),c=V(b.B);v.transform.localPosition=(a+c)/2;v.transform.localRotation=Quaternion.LookRotation(c-a);
                v.transform.localScale=new Vector3((float)b.Size,(float)b.Size,Vector3.Distance(a,c)+.012f);
            }
            return root;
        }
        void RegisterRailings()
        {
            GameObject beamPrefab=PrefabManager.Instance.GetPrefab("wood_beam_1");
            if(!beamPrefab)throw new InvalidOperationException("Vanilla wood_beam_1 unavailable.");
            WearNTear beamState=beamPrefab.GetComponent<WearNTear>();
            Mesh timber=RailTimberMesh(beamPrefab);
            Material mat=MaterialFor(beamState.m_new,null);if(!mat)throw new InvalidOperationException("Wood beam material unavailable.");
            // Railings are only made for non-legacy layouts of length 2.0, in eight variants each:
            // curved or fitted, open or wall edge, cw or ccw.
            foreach(StairLayout layout in StairLayout.All()) if(!layout.Legacy && layout.Length==2.0)
            foreach(bool curved in new[]{false,true})foreach(bool open in new[]{false,true})foreach(int direction in new[]{1,-1})
            {
                string hand = direction==1?"cw":"ccw";
                string name="oct_tower_rail_"+layout.Id+(curved?"_curved":"_fitted")+(open?"_open":"_wall")+"_"+hand;
                if(PieceManager.Instance.GetPiece(name)!=null)continue;
                GameObject p=PrefabManager.Instance.CreateClonedPrefab(name,beamPrefab);
                for(int i=p.transform.childCount-1;i>=0;i--)UnityEngine.Object.DestroyImmediate(p.transform.GetChild(i).gameObject);
                foreach(Collider c in p.GetComponents<Collider>())UnityEngine.Object.DestroyImmediate(c);
                foreach(Renderer r in p.GetComponents<Renderer>())UnityEngine.Object.DestroyImmediate(r);
                foreach(MeshFilter f in p.GetComponents<MeshFilter>())UnityEngine.Object.DestroyImmediate(f);
                p.transform.localRotation=Quaternion.identity;p.transform.localScale=Vector3.one;
                // Each beam gets its own UV-shifted mesh, shared by the three wear states.
                var beams=RailGeometry.Build(layout,direction,open,curved);var meshes=RailTimberSections(beams,timber);
                WearNTear wear=p.GetComponent<WearNTear>();wear.m_new=RailVisual(p,"new",beams,meshes,mat);
                wear.m_worn=RailVisual(p,"worn",beams,meshes,MaterialFor(beamState.m_worn,mat));
                wear.m_broken=RailVisual(p,"broken",beams,meshes,MaterialFor(beamState.m_broken,mat));
                wear.m_worn.SetActive(false);wear.m_broken.SetActive(false);wear.m_fragmentRoots=new[]{wear.m_new};
                // beams[0] is read first, so RailGeometry.Build must return at least one beam.
                // Each beam also gets a BoxCollider matching its visual, and the bounds of all
                // endpoints set the centre of mass.
                Bounds b=new Bounds(V(beams[0].A),Vector3.zero);foreach(RailBeam beam in beams){Vector3 a=V(beam.A),c=V(beam.B);b.Encapsulate(a);b.Encapsulate(c);
                    GameObject col=new GameObject("collider"){layer=p.layer};col.transform.SetParent(p.transform,false);col.transform.localPosition=(a+c)/2;col.transform.localRotation=Quaternion.LookRotation(c-a);col.AddComponent<BoxCollider>().size=new Vector3((float)beam.Size,(float)beam.Size,Vector3.Distance(a,c)+.012f);}
                wear.m_comOffset=b.center;
                // The mounts use the stair's corner on the same edge side (open) as this rail, at
                // heights 0 and Rise, so they snap onto the matching stair corners.
                Snap(p,"Stair lower mount",layout.Edge(0,open,0,direction));Snap(p,"Stair upper mount",layout.Edge(1,open,layout.Rise,direction));
                // The handrail joints sit at both ends of the rail path at RailGeometry.Height, so
                // consecutive rails can join.
                Snap(p,"Handrail lower joint",RailGeometry.Path(layout,direction,open,curved,0,RailGeometry.Height));Snap(p,"Handrail upper joint",RailGeometry.Path(layout,direction,open,curved,1,RailGeometry.Height));
                PieceConfig config=new PieceConfig{Enabled=curved,
                    Name="Tower Rail "+layout.Label+" "+(open==layout.Inside?"Inner Edge":"Outer Edge")+" "+(curved?"Curved":"Fitted")+" "+(direction==1?"Clockwise":"Counterclockwise"),
                    Description=$"Wood railing for Tower Stairs {layout.Label}. {(open?"open":"wall")} edge, {layout.Rise}m rise, 1m handrail height. Snap Stair lower/upper mount to matching stair corner. {(curved?"Curved handrail with posts anchored to the straight stair edge.":"Straight handrail follows the polygon edge.")}",
                    PieceTable="Hammer",Category="BuildingWorkbench",Usage=new[]{"Building"},CraftingStation="piece_workbench",
                    Requirements=new[]{new RequirementConfig{Item="Wood",Amount=4,Recover=true}}};
                if(!PieceManager.Instance.AddPiece(new CustomPiece(p,false,config)))throw new InvalidOperationException("Could not register "+name);
                pieces.Add(p);
            }
        }

        /// <summary>
        /// Removes this plugin's pieces from the Hammer table and reinserts a chosen subset at the
        /// position of the first one. Pieces not matched below, such as smooth stairs, fitted rails
        /// and non-2.0 layouts, are not put back.
        /// </summary>
        void OrderPieces()
        {
            PieceTable table=PieceManager.Instance.GetPieceTable("Hammer");
            if(!table)return;
            HashSet<GameObject> owned=new HashSet<GameObject>(pieces);
            int insert=table.m_pieces.FindIndex(p=>owned.Contains(p));
            // When none of the pieces are in the table yet, the table is left untouched.
            if(insert<0)return;
            table.m_pieces.RemoveAll(p=>owned.Contains(p));
            List<GameObject> order=new List<GameObject>();
            foreach(StairLayout layout in StairLayout.All()) if(!layout.Legacy && layout.Length==2.0)
            foreach(string dir in new[]{"cw","ccw"})
            {
                foreach(string finish in new[]{""})
                {
                    // Only the plain stone finish is listed, so smooth stair variants are never
                    // matched here.
                    GameObject stair=pieces.Find(x=>x.name=="oct_tower_stairs_"+layout.Id+finish+"_"+dir);
                    if(stair)order.Add(stair);
                }
                foreach(bool inner in new[]{true,false})
                {
                    // For each layout and direction, the order is the stair, then its inner-edge
                    // curved rail, then its outer-edge curved rail. The open rail counts as inner
                    // when layout.Inside is true.
                    bool free=inner==layout.Inside;
                    GameObject rail=pieces.Find(x=>x.name=="oct_tower_rail_"+layout.Id+"_curved"+(free?"_open":"_wall")+"_"+dir);
                    if(rail)order.Add(rail);
                }
            }
            table.m_pieces.InsertRange(Math.Min(insert,table.m_pieces.Count),order);
        }
    }
}
