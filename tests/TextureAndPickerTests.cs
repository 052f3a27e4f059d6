/*
 * Checks the net texture library built from the textures TestHost writes, the window's texture
 * choice reaching the net and its leaves, the texture sampler's wrapping and caching, and KSP's
 * colour picker opened from the window. Changes in the picker write the base colour of the global
 * defaults, which covered parts pick up after a delay. The last test removes the picker prefab
 * through reflection and puts it back in a finally block.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using CamoNetExample;
using KSP.UI;
using UnityEngine;
using Xunit;

namespace CamoNet.Tests
{
    /// <summary>Jobs 9 and 10: net textures from GameData, and KSP's colour picker.</summary>
    public class TextureAndPickerTests
    {
        private static CamoNetParameters Defaults { get { return CamoNetGlobalSettings.Instance.Defaults; } }

        [Fact]
        public void TexturesUnderTheFolderAreListedSortedOnceEachAndColourTheNet()
        {
            KspHost host = TestHost.Load(GameScenes.EDITOR);
            // Of the pair that differs only in case, one entry is kept. The list is sorted without
            // regard to case, and the lower-case folder's texture keeps its own path.
            Assert.Equal(new[] { "alpine", "Desert", "RED" }, CamoNetTextureLibrary.Entries.Select(e => e.DisplayName));
            Assert.Equal("kspcamonet/textures/Desert", CamoNetTextureLibrary.Entries[1].Name);
            // Lookup ignores case, and a texture outside the textures folder is not found.
            Assert.NotNull(CamoNetTextureLibrary.Find("KSPCamoNet/Textures/red"));
            Assert.Null(CamoNetTextureLibrary.Find("KSPCamoNet/Other/Blue"));

            host.Execute("toolbar");
            host.Frames(1);
            host.Execute("click 选择贴图");
            host.Execute("click RED");
            // Choosing a texture in the window writes its full path into the global defaults.
            Assert.Equal("KSPCamoNet/Textures/RED", Defaults.TextureName);
            host.Execute("event standinTank ToggleCoverage");
            Part tank = TestHost.Part("standinTank");
            Material material = TestHost.NetPiece(tank, "CamoNet_Surface").GetComponent<MeshRenderer>().sharedMaterial;
            // Entries[2] is RED, written as 200, 0, 0. The material uses it as it is, even though
            // it cannot be read on the CPU.
            Texture2D texture = CamoNetTextureLibrary.Entries[2].Texture;
            Assert.False(texture.isReadable);
            Assert.Same(texture, material.GetTexture("_MainTex"));
            // The leaves follow the net: their colours come from the non-readable texture's read-back.
            MeshFilter leaves = TestHost.NetPiece(tank, "CamoNet_Leaves");
            Color leafColour = KspHost.LeafColour(leaves.sharedMesh, leaves.GetComponent<MeshRenderer>().sharedMaterial);
            // 200 / 255 is about 0.78, so red falls within 0.75 to 0.82 and the other channels
            // stay near 0.
            Assert.InRange(leafColour.r, 0.75f, 0.82f);
            Assert.InRange(leafColour.g, 0f, 0.03f);
            Assert.InRange(leafColour.b, 0f, 0.03f);

            host.Execute("event standinTank CycleTexture");
            // A name missing from the library is shown with a not-found mark instead of failing.
            Defaults.TextureName = "Gone";
            host.Frames(1);
            Assert.Contains(GUIRecorder.Controls, c => c.Text == "选择贴图： Gone（未找到）");
        }

        [Fact]
        public void SamplerWrapsUvsAndKeepsTheFirstRead()
        {
            // A 2×1 texture: red on the left half, blue on the right.
            var texture = new Texture2D(2, 1, TextureFormat.RGBA32, false);
            texture.SetPixels32(new[] { new Color32(255, 0, 0, 255), new Color32(0, 0, 255, 255) });
            texture.Apply(false, false);
            // u 0.25 falls on the left pixel, while 1.75 and -0.25 both wrap to 0.75 and fall on
            // the right one.
            Assert.Equal(Color.red, CamoNetTextureSampler.Sample(texture, new Vector2(0.25f, 0.5f)));
            Assert.Equal(Color.blue, CamoNetTextureSampler.Sample(texture, new Vector2(1.75f, 3f)));
            Assert.Equal(Color.blue, CamoNetTextureSampler.Sample(texture, new Vector2(-0.25f, -0.5f)));
            // The pixels change without Apply, yet the sampler still returns red, so it reads the
            // texture once and keeps that copy.
            texture.SetPixels32(new[] { new Color32(0, 255, 0, 255), new Color32(0, 255, 0, 255) });
            Assert.Equal(Color.red, CamoNetTextureSampler.Sample(texture, new Vector2(0.25f, 0.5f)));
            // A null texture samples as white.
            Assert.Equal(Color.white, CamoNetTextureSampler.Sample(null, Vector2.zero));
        }

        [Fact]
        public void PickerOpensPicksAndClosesAndTheBaseColourFollows()
        {
            KspHost host = TestHost.OpenWindow(GameScenes.EDITOR);
            CamoNetCoverage.AddNetWithSymmetry(TestHost.Part("standinTank"));
            // BaseG 10 is set before opening, so the later pick of 255, 0, 0 must change it to 0.
            Defaults.BaseG = 10f;
            string log = TestHost.Log(() =>
            {
                host.Execute("click 打开 KSP 取色器");
                host.Execute("wait 0.6");
            });
            // Opening sets the picker to the defaults before listening, so that is no change.
            Assert.DoesNotContain("global net settings applied", log);
            Assert.Contains(GUIRecorder.Controls, c => c.Text == "关闭 KSP 取色器");
            ColorPicker picker = Object.FindObjectsOfType<ColorPicker>().Single();
            Assert.True(picker.transform.IsChildOf(UIMasterController.Instance.mainCanvas.transform));

            // The pick changes the defaults at once, but the net material follows only after the
            // wait.
            host.Execute("pick 255 0 0");
            Assert.Equal(new[] { 255f, 0f, 0f }, new[] { Defaults.BaseR, Defaults.BaseG, Defaults.BaseB });
            host.Execute("wait 0.6");
            Color net = TestHost.NetPiece(TestHost.Part("standinTank"), "CamoNet_Surface").GetComponent<MeshRenderer>().sharedMaterial.color;
            Assert.True(net == new Color(1f, 0f, 0f, 0.5f), net.ToString());

            host.Execute("click 关闭 KSP 取色器");
            Assert.Equal("done", GUIRecorder.LastOutcome);
            // Closing removes the listener and destroys the picker, which Unity's == null then
            // reports.
            Assert.Equal(0, picker.onValueChanged.ListenerCount);
            Assert.True(picker == null);
            Assert.Empty(Object.FindObjectsOfType<UIPartActionColorPicker>());
            host.Frames(1);
            Assert.Contains(GUIRecorder.Controls, c => c.Text == "打开 KSP 取色器");
        }

        [Fact]
        public void WithNoPickerPrefabTheWindowSaysSo()
        {
            KspHost host = TestHost.Load(GameScenes.EDITOR);
            // The private fieldPrefabs list is read by reflection, and its prefabs are destroyed
            // and the list emptied, so no picker prefab can be found.
            var prefabs = (List<UIPartActionItem>)typeof(UIPartActionController).GetField("fieldPrefabs", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(UIPartActionController.Instance);
            foreach (UIPartActionItem prefab in prefabs) Object.DestroyImmediate(prefab.gameObject);
            prefabs.Clear();
            try
            {
                host.Execute("toolbar");
                host.Frames(1);
                host.Execute("click 打开 KSP 取色器");
                Assert.Equal("无法找到 KSP 原版颜色选择器 prefab。", CamoNetAddon.Instance.StatusMessage);
            }
            finally
            {
                // Puts a picker prefab back so later tests on the shared host still have one.
                host.AddColorPickerPrefab();
            }
        }
    }
}
