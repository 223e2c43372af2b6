/*
 * Exercises the keyframe, animation and model Grasshopper components by filling their inputs with
 * persistent data, calling ComputeData and reading the single output item, the runtime messages
 * and the Message text. Previews go into a recording display pipeline so the drawn geometry and
 * colours can be checked. Context-menu clicks and chunk reads stand in for a user and a saved
 * document. The model tests start a local websocket server on a free port and read back the JSON
 * it keeps, pairing each publish with its advertise.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using BravovioLibs;
using Bravovio._2_Content;
using GH_IO.Serialization;
using Grasshopper.Kernel;
using Newtonsoft.Json.Linq;
using Rhino.Display;
using Rhino.Geometry;
using RosBridge;
using Xunit;

namespace Bravovio.Tests
{
    public class ComponentTests
    {
        static Plane At(double x, double y, double z) => new Plane(new Point3d(x, y, z), new Vector3d(1, 0, 0), new Vector3d(0, 1, 0));

        static AnimationKeyframeObject Key(float time, Plane plane) => new AnimationKeyframeObject { time = time, plane = plane };

        /// <summary>
        /// The one mesh has vertices at Z 0 and Z 100, so preview boxes reach Z 100 and vertex 1
        /// shows the effect of scaling about a pivot.
        /// </summary>
        static SceneContentObject Box()
        {
            var mesh = new Mesh();
            mesh.Vertices.Add(0, 0, 0);
            mesh.Vertices.Add(0, 0, 100);
            return new SceneContentObject { name = "box", geomObjects = new[] { new SceneGeometryObject { material = "0,0,255,255", gMesh = mesh } } };
        }

        /// <summary>
        /// Input 1 takes the content and input 2 the keyframes, each array element becoming one
        /// item; a null content leaves input 1 empty for the missing-content case.
        /// </summary>
        static ConstructAnimation Construct(object content, params object[] keyframes)
        {
            var c = new ConstructAnimation();
            if (content != null) c.Params.Input[1].SetPersistentData(content);
            c.Params.Input[2].SetPersistentData(keyframes);
            return c;
        }

        static T Output<T>(GH_Component c) => (T)c.Params.Output[0].VolatileData.Single();

        static List<(string Method, object Geometry, Color Color)> Draw(GH_Component c)
        {
            var display = new DisplayPipeline();
            c.DrawViewportWires(new GH_PreviewArgs(display));
            c.DrawViewportMeshes(new GH_PreviewArgs(display));
            return display.Drawn;
        }

        /// <summary>
        /// The interpolated ghost is the only shaded mesh, while path ghosts are drawn as wires, so
        /// Single picks it and throws if there is not exactly one.
        /// </summary>
        static Point3d Ghost(ConstructAnimation c, int vertex = 0)
            => ((Mesh)Draw(c).Single(d => d.Method == "DrawMeshShaded").Geometry).Vertices[vertex];

        /// <summary>
        /// Each label is matched among the current level's items and the walk descends into that
        /// item's drop-down, so a path like Loop Mode then Ping-Pong clicks the submenu entry; a
        /// missing or repeated label throws.
        /// </summary>
        static void Click(GH_Component c, params string[] path)
        {
            var menu = new ToolStripDropDown();
            c.AppendMenuItems(menu);
            var items = menu.Items;
            ToolStripMenuItem item = null;
            foreach (var label in path)
            {
                item = items.OfType<ToolStripMenuItem>().Single(i => i.Text == label);
                items = item.DropDownItems;
            }
            item.PerformClick();
        }

        [Fact]
        public void KeyframesBroadcastASinglePoseAndSkipTimesNotAfterStart()
        {
            var kf = new MakeAnimKeyframe();
            // Times 2, 0, 1 with one pose and one scale: time 0 is dropped with a warning naming
            // keyframe 1, its zero-based index, and the single pose and scale are used for both
            // remaining keyframes, kept in input order 2 then 1.
            kf.Params.Input[0].SetPersistentData(2.0, 0.0, 1.0);
            kf.Params.Input[1].SetPersistentData(At(10, 20, 30));
            kf.Params.Input[2].SetPersistentData(new Vector3d(1, 2, 3));
            kf.ComputeData();

            var keyframes = kf.Params.Output[0].VolatileData.Cast<AnimationKeyframeObject>().ToArray();
            Assert.Equal(new[] { 2f, 1f }, keyframes.Select(k => k.time));
            Assert.All(keyframes, k => Assert.Equal((10.0, 3.0), (k.plane.OriginX, k.scale.Z)));
            Assert.StartsWith("Keyframe 1:", kf.RuntimeMessages(GH_RuntimeMessageLevel.Warning).Single());
            Assert.Equal("2 keyframes\n[1.00s … 2.00s]", kf.Message);
            var drawn = Draw(kf);
            Assert.Equal((2, 6), (drawn.Count(d => d.Method == "DrawPoint"), drawn.Count(d => d.Method == "DrawArrow")));
            // Both keyframes share the origin (10, 20, 30), and the clipping box is just that
            // point, with no room added for the arrows.
            Assert.Equal((10.0, 30.0), (kf.ClippingBox.Min.X, kf.ClippingBox.Max.Z));
            // With the document in inches, the arrow's X length is expected to be 50 / 25.4 ≈
            // 1.9685 model units, that is 50 mm; ActiveDoc is static, so it is cleared again for
            // the other tests.
            Rhino.RhinoDoc.ActiveDoc = new Rhino.RhinoDoc { ModelUnitSystem = Rhino.UnitSystem.Inches };
            var arrow = (Line)Draw(kf).First(d => d.Method == "DrawArrow").Geometry;
            Rhino.RhinoDoc.ActiveDoc = null;
            Assert.Equal(50 / 25.4, arrow.To.X - arrow.From.X, 6);
            Assert.Equal(24, kf.Icon_24x24.Width);
        }

        [Fact]
        public void KeyframesReportEmptyAndMismatchedInputs()
        {
            var kf = new MakeAnimKeyframe();
            string Error()
            {
                kf.ComputeData();
                Assert.Empty(kf.Params.Output[0].VolatileData);
                return kf.RuntimeMessages(GH_RuntimeMessageLevel.Error).Single();
            }

            kf.Params.Input[0].SetPersistentData("not a time");
            Assert.Equal("Time list is empty.", Error());
            kf.Params.Input[0].SetPersistentData(1.0, 2.0, 3.0);
            kf.Params.Input[1].SetPersistentData(At(0, 0, 0), At(1, 0, 0));
            Assert.StartsWith("Pose count (2)", Error());
            // Calling SetPersistentData with no values clears the input, so the pose list is empty
            // and only the scale count is left to mismatch the three times.
            kf.Params.Input[1].SetPersistentData();
            kf.Params.Input[2].SetPersistentData(new Vector3d(1, 1, 1), new Vector3d(2, 2, 2));
            Assert.StartsWith("Scale count (2)", Error());

            // Both 0 and -1 are dropped with one warning each, as time 0 was in the first test,
            // leaving no keyframes and no output.
            kf.Params.Input[0].SetPersistentData(0.0, -1.0);
            kf.Params.Input[2].SetPersistentData();
            kf.ComputeData();
            Assert.Equal(("no keyframes", 2), (kf.Message, kf.RuntimeMessages(GH_RuntimeMessageLevel.Warning).Count));
        }

        [Fact]
        public void ConstructAnimationBuildsTheAnimationFromWiredKeyframes()
        {
            var kf = new MakeAnimKeyframe();
            kf.Params.Input[0].SetPersistentData(2.0, 1.0);
            kf.Params.Input[1].SetPersistentData(At(1000, 0, 0), At(0, 0, 0));
            var c = Construct(Box());
            // The keyframe component's output is wired into input 2 and computed first, so the
            // animation reads its volatile data; times given as 2, 1 come out sorted to 1, 2.
            c.Params.Input[2].AddSource(kf.Params.Output[0]);
            kf.ComputeData();
            c.ComputeData();

            var anim = Output<SceneAnimationObject>(c);
            // With only content and keyframes given, the name defaults to animation, the target is
            // the content's name box, and anchor, loop and easing default to world, once and
            // linear.
            Assert.Equal(("animation", "box", "world", "once", "linear"), (anim.name, anim.targetName, anim.anchorType, anim.loopMode, anim.easing));
            Assert.Equal(new[] { 1f, 2f }, anim.keyframes.Select(k => k.time));
            Assert.Equal(("start_animation", "stop_animation", null), (anim.startSignal, anim.stopSignal, anim.pivot));
            Assert.Equal("animation\n→ box\n2 kf | once | linear\nanchor: world", c.Message);
        }

        [Fact]
        public void ConstructAnimationReportsMissingOrWrongInputs()
        {
            var key = Key(1, At(0, 0, 0));
            string Error(ConstructAnimation c)
            {
                c.ComputeData();
                Assert.Empty(c.Params.Output[0].VolatileData);
                return c.RuntimeMessages(GH_RuntimeMessageLevel.Error).Single();
            }

            Assert.Equal("Content is required.", Error(Construct(null, key)));
            Assert.StartsWith("Content must be a SceneContentObject", Error(Construct("a mesh", key)));
            Assert.Equal("At least one keyframe is required.", Error(Construct(Box(), "not a keyframe")));
            var unnamed = Construct(Box(), key);
            unnamed.Params.Input[0].SetPersistentData("");
            Assert.Equal("Animation name is required.", Error(unnamed));

            // Two keyframes at the same time give only a warning, with the time printed to three
            // decimals.
            var twice = Construct(Box(), key, Key(1, At(5, 0, 0)));
            twice.ComputeData();
            Assert.Equal("Keyframes at time=1.000s are duplicated.", twice.RuntimeMessages(GH_RuntimeMessageLevel.Warning).Single());
        }

        [Fact]
        public void AnchorTypeFollowsWhatIsPluggedIn()
        {
            // Robot, input and plain devices all map to platform, an AR system device to headset
            // and scene content to content; no anchor or a plain string gives world with an empty
            // name, and an AR device held in a Value property is unwrapped to headset.
            var cases = new (object anchor, string type, string name)[]
            {
                (null, "world", ""),
                (new RobotObject { name = "ur5" }, "platform", "ur5"),
                (new ARSystemDevice { name = "hl2" }, "headset", "hl2"),
                (new InputDevice { name = "tracker" }, "platform", "tracker"),
                (new Device { name = "dev" }, "platform", "dev"),
                (new SceneContentObject { name = "table" }, "content", "table"),
                (new { Value = new ARSystemDevice { name = "boxed" } }, "headset", "boxed"),
                ("text", "world", ""),
            };
            foreach (var (anchor, type, name) in cases)
            {
                var c = Construct(Box(), Key(1, At(0, 0, 0)));
                if (anchor != null) c.Params.Input[3].SetPersistentData(anchor);
                c.ComputeData();
                var anim = Output<SceneAnimationObject>(c);
                Assert.Equal((type, name), (anim.anchorType, anim.anchorName));
            }
        }

        [Fact]
        public void PreviewDrawsPathGhostsAndTheInterpolatedGhost()
        {
            var c = Construct(Box(), Key(1, At(0, 0, 0)), Key(2, At(1000, 0, 0)));
            // Input 4 is the preview time: 1.5 s is halfway between the keys at x 0 and x 1000, so
            // the shaded ghost's first vertex lands at x 500.
            c.Params.Input[4].SetPersistentData(1.5);
            c.ComputeData();

            var drawn = Draw(c);
            Assert.Equal(new[] { new Point3d(0, 0, 0), new Point3d(1000, 0, 0) }, drawn.Single(d => d.Method == "DrawPolyline").Geometry);
            // Each keyframe gets a grey wire ghost with alpha 80, and the interpolated ghost is
            // shaded orange-red with alpha 180.
            Assert.Equal(Enumerable.Repeat(Color.FromArgb(80, 200, 200, 200), 2), drawn.Where(d => d.Method == "DrawMeshWires").Select(d => d.Color));
            var ghost = drawn.Single(d => d.Method == "DrawMeshShaded");
            Assert.Equal((new Point3d(500, 0, 0), Color.FromArgb(180, 255, 69, 0)), (((Mesh)ghost.Geometry).Vertices[0], ghost.Color));
            Assert.Equal((0.0, 1000.0, 100.0), (c.ClippingBox.Min.X, c.ClippingBox.Max.X, c.ClippingBox.Max.Z));

            // Scaled about the pivot, then the pivot carried onto the keyframe.
            var scaled = Key(1, At(0, 0, 0));
            scaled.scale = new Vector3d(2, 2, 2);
            c = Construct(Box(), scaled);
            c.Params.Input[4].SetPersistentData(1.0);
            c.Params.Input[5].SetPersistentData(At(100, 0, 0));
            c.ComputeData();
            // Vertex 1 (0, 0, 100) scaled by 2 about the pivot at x 100 goes to (-100, 0, 200);
            // moving the pivot onto the keyframe origin then shifts it by -100 to (-200, 0, 200).
            Assert.Equal(new Point3d(-200, 0, 200), Ghost(c, 1));
            Assert.True(Output<SceneAnimationObject>(c).pivot.HasValue);

            c = Construct(Box(), Enumerable.Range(1, 130).Select(t => (object)Key(t, At(t, 0, 0))).ToArray());
            c.ComputeData();
            // With 130 keyframes the path ghosts are thinned to every third one, indices 0, 3, …
            // 129, which makes the 44 wire ghosts counted next.
            Assert.Equal("130 keyframes — ghost preview drawn every 3th keyframe.", c.RuntimeMessages(GH_RuntimeMessageLevel.Remark).Single());
            Assert.Equal(44, Draw(c).Count(d => d.Method == "DrawMeshWires"));
        }

        [Fact]
        public void PreviewTimeFollowsLoopModeAndEasing()
        {
            double GhostX(string loopMode, string easing, double previewTime)
            {
                var c = Construct(Box(), Key(1, At(0, 0, 0)), Key(2, At(1000, 0, 0)));
                // LoopMode and Easing are read from a chunk, as when a saved document opens, so
                // each case needs no menu clicks.
                var settings = new GH_Chunk();
                settings.SetString("LoopMode", loopMode);
                settings.SetString("Easing", easing);
                c.Read(settings);
                c.Params.Input[4].SetPersistentData(previewTime);
                c.ComputeData();
                return Ghost(c).X;
            }

            // Keys at 1 s (x 0) and 2 s (x 1000): once holds the last key after the end, so 2.5 s
            // gives 1000, and 1.25 s is a quarter of the way, 250.
            Assert.Equal(1000, GhostX("once", "linear", 2.5), 6);
            // The loop and ping-pong values match a cycle from 0 to 2 s: 2.5 s wraps to 0.5 s,
            // before the first key, for x 0, or reflects to 1.5 s, halfway, for x 500.
            Assert.Equal(0, GhostX("loop", "linear", 2.5), 6);
            Assert.Equal(500, GhostX("pingpong", "linear", 2.5), 6);
            Assert.Equal(250, GhostX("once", "linear", 1.25), 6);
            // Smoothstep maps u = 0.25 to 3u² − 2u³ = 0.1875 − 0.03125 = 0.15625, so x = 156.25.
            Assert.Equal(156.25, GhostX("once", "smoothstep", 1.25), 3);
        }

        [Fact]
        public void MenuSetsPlaybackAndTogglesAdvancedInputs()
        {
            var c = Construct(Box(), Key(1, At(0, 0, 0)));
            c.Params.Input[3].SetPersistentData(new RobotObject { name = "ur5" });
            c.ComputeData();
            Click(c, "Loop Mode", "Ping-Pong");
            Click(c, "Easing", "Smoothstep");
            Assert.Contains("1 kf | pingpong | smoothstep", c.Message);

            // Advanced Inputs adds two inputs after the six fixed ones, nicknamed CS and AP, which
            // feed completeSignal and previewAnchor; ExpireSolution(true) recomputes with them.
            Click(c, "Advanced Inputs");
            Assert.Equal(new[] { "CS", "AP" }, c.Params.Input.Skip(6).Select(p => p.NickName));
            c.Params.Input[6].SetPersistentData("start_next");
            c.Params.Input[7].SetPersistentData(At(1000, 0, 0));
            c.ExpireSolution(true);
            var anim = Output<SceneAnimationObject>(c);
            Assert.Equal(("pingpong", "smoothstep", "start_next", 1000.0), (anim.loopMode, anim.easing, anim.completeSignal, anim.previewAnchor.OriginX));

            // Toggling again removes both inputs, and with no ComputeData call here the output
            // already has an empty completeSignal, so the toggle itself recomputes.
            Click(c, "Advanced Inputs");
            Assert.Equal((6, ""), (c.Params.Input.Count, Output<SceneAnimationObject>(c).completeSignal));
        }

        [Fact]
        public void SettingsAreSavedAndOpenedWithTheDocument()
        {
            var c = Construct(Box(), Key(1, At(0, 0, 0)));
            Click(c, "Loop Mode", "Loop");
            Click(c, "Advanced Inputs");
            // The chunk keeps the loop mode and the advanced-inputs toggle, and reading it into a
            // new component restores both, giving eight inputs.
            var saved = new GH_Chunk();
            Assert.True(c.Write(saved));

            var opened = Construct(Box(), Key(1, At(0, 0, 0)));
            Assert.True(opened.Read(saved));
            opened.ComputeData();
            Assert.Equal((8, "loop"), (opened.Params.Input.Count, Output<SceneAnimationObject>(opened).loopMode));
        }

        /// <summary>
        /// Binding to port 0 lets the system pick a free port, which is read and then released for
        /// the bridge, or for an endpoint left deliberately empty, to use.
        /// </summary>
        static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        static AnimationModel Model(Device device, params GH_Component[] animations)
        {
            var model = new AnimationModel();
            // Adding the model to a document gives OnPingDocument a result, which the base class's
            // document check needs; a model outside any document outputs nothing, as the last test
            // checks.
            new GH_Document().AddObject(model, false);
            if (device != null) model.Params.Input[0].SetPersistentData(device);
            foreach (var animation in animations)
            {
                animation.ComputeData();
                model.Params.Input[1].AddSource(animation.Params.Output[0]);
            }
            // Input 5 is set to 0 here; the publish test later sets 50 and expects four creates to
            // take at least 4 × 50 = 200 ms.
            model.Params.Input[5].SetPersistentData(0);
            return model;
        }

        // The publishes a trigger sent, each after its advertise, as "topic:operation:name".
        static string Published(RosBridgeServer bridge, int count)
        {
            // Reads two messages per publish, advertise then publish, waiting up to 5 s for each,
            // and checks that every advertise has the topic of the message after it and the
            // Animation type.
            var received = new List<JObject>();
            while (received.Count < 2 * count)
            {
                Assert.True(bridge.Received.TryTake(out string message, 5000));
                received.Add(JObject.Parse(message));
            }
            for (int i = 0; i < received.Count; i += 2)
                Assert.Equal(("advertise", received[i + 1]["topic"], "bravovio_package/Animation"),
                             ((string)received[i]["op"], received[i]["topic"], (string)received[i]["type"]));
            return string.Join(" ", received.Where((m, i) => i % 2 == 1).Select(m => $"{m["topic"]}:{m["msg"]["operation"]}:{m["msg"]["name"]}"));
        }

        [Fact]
        public void ModelPublishesEachTriggerToEveryDevice()
        {
            int port = FreePort();
            var bridge = new RosBridgeServer(port);
            bridge.Start();
            try
            {
                var spin = Construct(Box(), Key(1, At(0, 0, 0)));
                spin.Params.Input[0].SetPersistentData("spin");
                // The device name h1,h2 makes two devices behind one bridge: every animation is
                // sent to /h1_Animation first, then all of them to /h2_Animation.
                var model = Model(new Device { name = "h1,h2", ip = "127.0.0.1", port = port }, spin, Construct(Box(), Key(1, At(0, 0, 0))));

                // Inputs 2, 3 and 4 are the create, destroy and destroy-all triggers; each one is
                // switched off before the next, so each run sends one kind of operation.
                model.Params.Input[2].SetPersistentData(true);
                model.ComputeData();
                Assert.Equal("/h1_Animation:create:spin /h1_Animation:create:animation /h2_Animation:create:spin /h2_Animation:create:animation", Published(bridge, 4));
                Assert.StartsWith("created 4 on h1, h2", Output<string>(model));

                model.Params.Input[2].SetPersistentData(false);
                model.Params.Input[3].SetPersistentData(true);
                model.ComputeData();
                Assert.Equal("/h1_Animation:destroy:spin /h1_Animation:destroy:animation /h2_Animation:destroy:spin /h2_Animation:destroy:animation", Published(bridge, 4));

                model.Params.Input[3].SetPersistentData(false);
                model.Params.Input[4].SetPersistentData(true);
                model.ComputeData();
                // destroy-all carries an empty name, so each entry ends after the operation.
                Assert.Equal("/h1_Animation:destroy-all: /h2_Animation:destroy-all:", Published(bridge, 2));
                Assert.Equal("destroy-all", model.Message);

                model.Params.Input[4].SetPersistentData(false);
                model.Params.Input[2].SetPersistentData(true);
                model.Params.Input[5].SetPersistentData(50);
                model.ComputeData();
                Assert.True(int.Parse(Regex.Match(model.Message, @"create x4 in (\d+)ms").Groups[1].Value) >= 200);
            }
            finally
            {
                bridge.Stop();
            }
        }

        [Fact]
        public void ModelReportsItsConnectionAndDuplicateNames()
        {
            var outside = new AnimationModel();
            outside.ComputeData();
            Assert.Empty(outside.Params.Output[0].VolatileData);

            var model = Model(null);
            model.ComputeData();
            Assert.Equal("no connection", Output<string>(model));

            // The port is free but nothing listens yet, so the model first reports not connected;
            // once the bridge starts, the same model reconnects on its next run.
            int port = FreePort();
            // Both animations keep the default name animation, which gives one duplicate-name
            // warning while the output still counts two animations.
            var twins = new[] { Construct(Box(), Key(1, At(0, 0, 0))), Construct(Box(), Key(1, At(0, 0, 0))) };
            model = Model(new Device { name = "h1,h2", ip = "127.0.0.1", port = port }, twins);
            model.ComputeData();
            Assert.Equal("not connected", Output<string>(model));

            var bridge = new RosBridgeServer(port);
            bridge.Start();
            try
            {
                model.ComputeData();
                Assert.Equal("ready (2 animations, 2 devices)", Output<string>(model));
                Assert.Equal("Duplicate animation name 'animation' — engine will overwrite by name.", model.RuntimeMessages(GH_RuntimeMessageLevel.Warning).Single());
            }
            finally
            {
                bridge.Stop();
            }
        }
    }
}
