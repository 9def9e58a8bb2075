/*
 * Checks the mod's models in a running game. One test reads the plugin's load log, then checks
 * that each registered prefab holds an instantiated copy of its named model drawn with the game's
 * shaders. It also places a hearth to find its roof mast, and calls the private apron search on a
 * quay made of cubes. The other test writes a small skinned glTF binary, loads it with
 * `SkyTramGlb.LoadGlb`, and checks the hierarchy, skin, mesh offsets and texture. Placing the
 * hearth changes the local player's state, so cheat mode and place mode are reset in a `finally`
 * block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Logging;
using StandIn;
using UnityEngine;
using Xunit;

namespace DvergrSkyTram.Tests
{
    /// <summary>
    /// Tests in the same xUnit collection never run in parallel, so the two tests here do not both
    /// use the shared game scene at once.
    /// </summary>
    [Collection("game")]
    public class ModelTests
    {
        [Fact]
        public void EveryPieceAirshipAndMachineIsBuiltAroundItsModel()
        {
            List<string> log = ManualLogSource.Lines;
            // Only the kept log lines can be searched, so a missing load line means those lines
            // have rolled off. It does not by itself mean the plugin did not load.
            Assert.True(log.Any(l => l.Contains("Dvergr Sky-Tram v1.3.7 loaded.")), "the load log has rolled off the kept lines");
            // Any line naming a missing model or part, any `DrakkarGlb` message, or any failure
            // fails the test, whichever prefab it came from.
            Assert.DoesNotContain(log, l => l.Contains("is missing") || l.Contains("has no part named")
                || l.Contains("DrakkarGlb") || l.Contains("failed"));
            Assert.Contains(log, l => l.Contains("depot pad top is local"));
            Assert.Contains(log, l => l.Contains("quay pads ("));

            // Several prefabs share one model: coal and furnace use `part_furnace`, tar and dynamo
            // use `part_dynamo`, geothermal and hearth use `part_hearth`, and pylon and relay use
            // `tower`.
            var models = new (string Prefab, string Model)[]
            {
                (TramPiece.DepotPrefab, "platform_norope"),
                (TramPiece.Dock4Prefab, "industrialplatform"),
                (TramPiece.PowerPrefab, "base_power"),
                (TramPiece.PylonPrefab, "tower"),
                (TramPiece.RelayPrefab, "tower"),
                (TramPiece.TramPrefab, "airship_norope"),
                (TramPiece.BigPrefab, "bigship"),
                (TramPiece.BasePrefab, "frlying_base"),
                (TramPlant.HearthPrefab, "part_hearth"),
                (TramPlant.FurnacePrefab, "part_furnace"),
                (TramPlant.SpindlePrefab, "part_spindle"),
                (TramPlant.DynamoPrefab, "part_dynamo"),
                (TramPlant.TurbinePrefab, "water_turbine"),
                (TramPlant.CellPrefab, "part_cell"),
                (TramPlant.CoalPrefab, "part_furnace"),
                (TramPlant.TarPrefab, "part_dynamo"),
                (TramPlant.GeothermalPrefab, "part_hearth"),
            };
            foreach (var m in models)
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(m.Prefab);
                Assert.True(prefab != null, m.Prefab + " is not in the scene");
                // The model is found by its clone name, because `Object.Instantiate` appends
                // "(Clone)" to the copy it makes. Inactive children are searched too, so a hidden
                // model still counts.
                Transform model = prefab.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == m.Model + "(Clone)");
                Assert.True(model != null, m.Prefab + " has no " + m.Model + ".glb");
                AssertDrawn(model, m.Prefab);
            }

            // A placed machine puts its mast (part_mast.glb) on its roof.
            Vector3 spot = Game.Spot();
            // Cheat mode lets the placement go through without the build cost being checked.
            World.LocalPlayer.SetNoCostCheat(true);
            GameObject hearth;
            try
            {
                hearth = World.Place(TramPlant.HearthPrefab, spot, Quaternion.identity);
            }
            finally
            {
                // Cheat mode and place mode are undone even if `World.Place` throws, so later
                // tests in the collection start from a normal player.
                World.LocalPlayer.SetNoCostCheat(false);
                World.LocalPlayer.ExitPlaceMode();
            }
            // When placement fails, `World.LastPlaceProblem` becomes the failure message.
            Assert.True(hearth != null, World.LastPlaceProblem);
            // The mast is looked for only after two frames have run on the placed hearth.
            Frames.Step(2);
            Transform mast = hearth.transform.Find("tram_antenna");
            Assert.True(mast != null, "the hearth has no mast");
            AssertDrawn(mast, "the mast");

            // A quay whose long structure covers whole rows of its footprint still finds its walkway.
            GameObject quay = new GameObject("quay");
            quay.transform.position = spot + new Vector3(50f, 0f, 0f);
            try
            {
                // The first cube is 20 wide and spans z from -10 to -8, so it covers the whole
                // back row of the 20 by 20 footprint. The three unit cubes sit along the front row
                // at z = 8.
                var parts = new (string Name, Vector3 At, Vector3 Size)[]
                {
                    ("tripo_part_37", new Vector3(0f, 1f, -9f), new Vector3(20f, 2f, 2f)),
                    ("tripo_part_4", new Vector3(-8f, 1f, 8f), Vector3.one),
                    ("tripo_part_77", new Vector3(8f, 1f, 8f), Vector3.one),
                    ("tripo_part_122", new Vector3(0f, 1f, 8f), Vector3.one),
                };
                foreach (var p in parts)
                {
                    GameObject part = GameObject.CreatePrimitive(PrimitiveType.Cube);
                    part.name = p.Name;
                    part.transform.SetParent(quay.transform, false);
                    part.transform.localPosition = p.At;
                    part.transform.localScale = p.Size;
                }
                // The arguments are the object, its transform, a 20 by 2 by 20 footprint centred
                // on the origin, and four float slots.
                object[] apron = { quay, quay.transform, new Bounds(Vector3.zero, new Vector3(20f, 2f, 20f)), 0f, 0f, 0f, 0f };
                MethodInfo tryApron = typeof(TramPiece).GetMethod("TryApron", BindingFlags.NonPublic | BindingFlags.Static);
                // `Invoke` copies by-reference arguments back into the array, which is why
                // `apron[4]` can be read after the call.
                Assert.True((bool)tryApron.Invoke(null, apron));
                // The long cube's front face lies at z = -8, and the walkway value must stay above
                // -7.6.
                Assert.True((float)apron[4] > -7.6f, "the walkway runs under the long structure");
            }
            finally
            {
                // `DestroyImmediate` removes the quay at once, so its cubes do not stay in the
                // scene that later tests share.
                UnityEngine.Object.DestroyImmediate(quay);
            }
        }

        [Fact]
        public void LoadGlbBuildsTheHierarchySkinsAndTextures()
        {
            // The file is built from the plugin's own depot icon, so the embedded image is a real
            // PNG.
            string path = Path.Combine(Game.ConfigDir, "rigged.glb");
            File.WriteAllBytes(path, RiggedGlb(File.ReadAllBytes(Path.Combine(BepInEx.Paths.PluginPath, "icon_depot.png"))));
            GameObject model = SkyTramGlb.LoadGlb(path);
            try
            {
                Assert.NotNull(model);
                Transform[] all = model.GetComponentsInChildren<Transform>(true);
                // `First` throws when a name is missing, so a missing node shows up as an
                // exception rather than as a failed assertion.
                Transform Named(string n) => all.First(t => t.name == n);

                // Children keep the file's parents and local offsets.
                Assert.Same(Named("rig_root"), Named("bone_a").parent);
                Assert.Same(Named("bone_a"), Named("bone_b").parent);
                Assert.Equal(new Vector3(0f, 1f, 0f), Named("bone_b").localPosition);

                // The skinned part: bones in joint order, one bind pose per joint, weights per vertex.
                SkinnedMeshRenderer skin = Named("skinned_body").GetComponent<SkinnedMeshRenderer>();
                Assert.NotNull(skin);
                // Bones must follow the skin's joints order, `[1,2]`, which is `bone_a` and then
                // `bone_b`.
                Assert.Equal(new[] { Named("bone_a"), Named("bone_b") }, skin.bones);
                Assert.Equal(2, skin.sharedMesh.bindposes.Length);
                // The second inverse bind matrix moves y down by 2, so `bone_b`'s rest point
                // (0,2,0) maps to the origin.
                Assert.Equal(Vector3.zero, skin.sharedMesh.bindposes[1].MultiplyPoint(new Vector3(0f, 2f, 0f)));
                Assert.Equal(4, skin.sharedMesh.boneWeights.Length);
                // Every vertex has joints {0,1,0,0} and weights {0.75,0.25,0,0}, so the second
                // influence is bone 1 at 0.25.
                Assert.Equal(1, skin.sharedMesh.boneWeights[0].boneIndex1);
                Assert.Equal(0.25f, skin.sharedMesh.boneWeights[0].weight1);
                // Skinned vertices stay where the bind poses put them.
                Assert.Equal(new Vector3(5f, 1f, 0f), skin.sharedMesh.bounds.center);

                // The plain part is centred on its mesh and moved so that it stays where it was authored.
                Transform plain = Named("plain_part");
                // The quad spans x 4..6 and y 0..2, so the plain mesh is shifted by its centre
                // (5,1,0). Its bounds centre then becomes zero.
                Assert.Equal(new Vector3(0f, 0f, 0f), plain.GetComponent<MeshFilter>().sharedMesh.bounds.center);
                // The node's translation (2,0,0) plus the removed centre (5,1,0) gives (7,1,0).
                Assert.Equal(new Vector3(7f, 1f, 0f), plain.localPosition);
                // A scaled part is moved by its scaled offset, and its child stays where it was authored.
                Assert.Equal(new Vector3(12f, 2f, 0f), Named("scaled_part").localPosition);
                // The child is authored at (0,1,0) under a scale of 2, which is (0,2,0), plus the
                // parent's (2,0,0). Centring the parent must leave this position unchanged.
                Assert.Equal(new Vector3(2f, 2f, 0f), Named("rig_root").InverseTransformPoint(Named("scaled_child").position));

                // The material carries the file's image as its albedo.
                Material mat = skin.sharedMaterial;
                Assert.Equal("painted", mat.name);
                Assert.Equal(64, mat.mainTexture.width);
                // Both meshes use material 0, so they must share one loaded texture rather than
                // get a copy each.
                Assert.Same(mat.mainTexture, plain.GetComponent<MeshRenderer>().sharedMaterial.mainTexture);
            }
            finally
            {
                UnityEngine.Object.DestroyImmediate(model);
            }
        }

        // ---- helpers ----------------------------------------------------------

        // Some mesh with vertices under the part, drawn with the game's creature shader, and
        // nothing drawn with a shader that is not the game's own (a seat's throne keeps the piece
        // shader).
        private static void AssertDrawn(Transform part, string what)
        {
            MeshFilter[] meshes = part.GetComponentsInChildren<MeshFilter>(true);
            Assert.True(meshes.Any(f => f.sharedMesh != null && f.sharedMesh.vertexCount > 0), what + " has no mesh");
            Renderer[] renderers = part.GetComponentsInChildren<Renderer>(true);
            Assert.True(renderers.Any(r => r.sharedMaterial != null && r.sharedMaterial.shader.name == "Custom/Creature"),
                what + " is not drawn with the creature shader");
            // `All` also fails when any renderer has no material, not only when its shader is
            // outside "Custom/".
            Assert.True(renderers.All(r => r.sharedMaterial != null && r.sharedMaterial.shader.name.StartsWith("Custom/")),
                what + " has a part without a game shader");
        }

        // A small glTF binary: a two-bone rig with a skinned quad, a plain quad, a scaled quad with a
        // child, and a textured material.
        private static byte[] RiggedGlb(byte[] png)
        {
            MemoryStream bin = new MemoryStream();
            BinaryWriter w = new BinaryWriter(bin);
            List<string> views = new List<string>();
            // Each buffer view starts on a 4-byte boundary, as glTF accessors need. The helper
            // pads first, runs the writer, and records the offset and byte length as the next
            // entry in `views`.
            void View(Action write)
            {
                while (bin.Length % 4 != 0) w.Write((byte)0);
                long start = bin.Length;
                write();
                views.Add("{\"buffer\":0,\"byteOffset\":" + start + ",\"byteLength\":" + (bin.Length - start) + "}");
            }
            // One quad from (4,0) to (6,2) backs both meshes. View 0 holds its positions, view 1
            // the two triangles, view 2 the byte joints and view 3 the float weights.
            float[][] quad = { new[] { 4f, 0f, 0f }, new[] { 6f, 0f, 0f }, new[] { 6f, 2f, 0f }, new[] { 4f, 2f, 0f } };
            View(() => { foreach (float[] v in quad) foreach (float f in v) w.Write(f); });
            View(() => { foreach (ushort i in new ushort[] { 0, 1, 2, 0, 2, 3 }) w.Write(i); });
            View(() => { for (int v = 0; v < 4; v++) w.Write(new byte[] { 0, 1, 0, 0 }); });
            View(() => { for (int v = 0; v < 4; v++) foreach (float f in new[] { 0.75f, 0.25f, 0f, 0f }) w.Write(f); });
            // Each joint's inverse bind pose (column-major): back down by the joint's height, 1 m and 2 m.
            View(() => { for (int j = 0; j < 2; j++) for (int c = 0; c < 16; c++) w.Write(c % 5 == 0 ? 1f : c == 13 ? -(j + 1f) : 0f); });
            // Eight floats make four UV pairs, one per corner of the quad.
            View(() => { foreach (float f in new[] { 0f, 0f, 1f, 0f, 1f, 1f, 0f, 1f }) w.Write(f); });
            View(() => w.Write(png));
            while (bin.Length % 4 != 0) w.Write((byte)0);

            // The accessors' component types and counts match the writes above: float positions,
            // unsigned short indices, byte joints, float weights, two matrices and four UVs.
            string json = "{\"asset\":{\"version\":\"2.0\"},\"scene\":0,\"scenes\":[{\"nodes\":[0]}],"
                + "\"nodes\":[{\"name\":\"rig_root\",\"children\":[1,3,4,5]},"
                + "{\"name\":\"bone_a\",\"translation\":[0,1,0],\"children\":[2]},"
                + "{\"name\":\"bone_b\",\"translation\":[0,1,0]},"
                + "{\"name\":\"skinned_body\",\"mesh\":0,\"skin\":0},"
                + "{\"name\":\"plain_part\",\"mesh\":1,\"translation\":[2,0,0]},"
                + "{\"name\":\"scaled_part\",\"mesh\":1,\"translation\":[2,0,0],\"scale\":[2,2,2],\"children\":[6]},"
                + "{\"name\":\"scaled_child\",\"translation\":[0,1,0]}],"
                + "\"skins\":[{\"joints\":[1,2],\"inverseBindMatrices\":4}],"
                + "\"meshes\":[{\"primitives\":[{\"attributes\":{\"POSITION\":0,\"TEXCOORD_0\":5,\"JOINTS_0\":2,\"WEIGHTS_0\":3},\"indices\":1,\"material\":0}]},"
                + "{\"primitives\":[{\"attributes\":{\"POSITION\":0},\"indices\":1,\"material\":0}]}],"
                + "\"materials\":[{\"name\":\"painted\",\"pbrMetallicRoughness\":{\"baseColorTexture\":{\"index\":0}}}],"
                + "\"textures\":[{\"source\":0}],\"images\":[{\"bufferView\":6,\"mimeType\":\"image/png\"}],"
                + "\"accessors\":[{\"bufferView\":0,\"componentType\":5126,\"count\":4,\"type\":\"VEC3\"},"
                + "{\"bufferView\":1,\"componentType\":5123,\"count\":6,\"type\":\"SCALAR\"},"
                + "{\"bufferView\":2,\"componentType\":5121,\"count\":4,\"type\":\"VEC4\"},"
                + "{\"bufferView\":3,\"componentType\":5126,\"count\":4,\"type\":\"VEC4\"},"
                + "{\"bufferView\":4,\"componentType\":5126,\"count\":2,\"type\":\"MAT4\"},"
                + "{\"bufferView\":5,\"componentType\":5126,\"count\":4,\"type\":\"VEC2\"}],"
                + "\"bufferViews\":[" + string.Join(",", views) + "],"
                + "\"buffers\":[{\"byteLength\":" + bin.Length + "}]}";
            // The JSON chunk length must be a multiple of 4, and `PadRight` adds spaces, which the
            // format allows. For example, a length of 1001 rounds up to 1004.
            byte[] text = Encoding.UTF8.GetBytes(json.PadRight((json.Length + 3) & ~3));

            MemoryStream glb = new MemoryStream();
            BinaryWriter g = new BinaryWriter(glb);
            // The GLB header is a magic word, version 2, and the total length. Each chunk then
            // carries its own length and type word before its data.
            g.Write(0x46546C67u);
            g.Write(2u);
            // The total is the 12-byte header, plus 8 bytes and the text for the JSON chunk, plus
            // 8 bytes and the binary data for the BIN chunk.
            g.Write((uint)(12 + 8 + text.Length + 8 + bin.Length));
            g.Write((uint)text.Length);
            g.Write(0x4E4F534Au);
            g.Write(text);
            g.Write((uint)bin.Length);
            g.Write(0x004E4942u);
            g.Write(bin.ToArray());
            return glb.ToArray();
        }
    }
}
