/*
 * Checks how scene animations and Rhino planes become Unity-style messages. Positions swap Y and Z
 * and are scaled to metres, rotations come out as Unity Euler degrees, keyframes are sorted by
 * time, and non-world anchors express poses relative to a preview anchor. Each test builds a
 * SceneAnimationObject or a plane, converts it with GetAnimationMsg or
 * MsgDataConverter.PlaneToUnityPose, and checks the vectors with Near. Tests that set
 * RhinoDoc.ActiveDoc rely on Dispose clearing it, because xUnit creates and disposes a fresh class
 * instance for each test.
 */
using System;
using BravovioLibs;
using Rhino;
using Rhino.Geometry;
using Xunit;
using static BravovioLibs.MessageTypes.BuiltInMsg;

// Rhino's active document is process-wide: tests that set it must not overlap.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Bravovio.Tests
{
    public class SceneTests : IDisposable
    {
        public void Dispose() => RhinoDoc.ActiveDoc = null;

        /// <summary>
        /// Each component is compared after rounding to six decimal places, so small rounding in
        /// converted values does not fail the check.
        /// </summary>
        internal static void Near(Vector3 v, double x, double y, double z)
        {
            Assert.Equal(x, v.x, 6);
            Assert.Equal(y, v.y, 6);
            Assert.Equal(z, v.z, 6);
        }

        // Rhino's XY plane turned +90° about Z.
        internal static Plane Yawed(double x, double y, double z)
            => new Plane(new Point3d(x, y, z), new Vector3d(0, 1, 0), new Vector3d(-1, 0, 0));

        [Fact]
        public void AnimationMsgSortsKeyframesAndConvertsToUnity()
        {
            var anim = new SceneAnimationObject
            {
                operation = "create", name = "spin", targetName = "box",
                anchorName = "ignored for world", previewAnchor = Yawed(5, 5, 5),
                keyframes = new[]
                {
                    new AnimationKeyframeObject { time = 2, plane = Yawed(100, 200, 300) },
                    new AnimationKeyframeObject { time = 1, plane = Plane.WorldXY, scale = new Vector3d(1, 2, 3) },
                },
            };

            var msg = anim.GetAnimationMsg();

            // The keyframes were given at times 2 then 1, and the message lists them in ascending
            // order.
            Assert.Equal(new[] { 1f, 2f }, Array.ConvertAll(msg.keyframes, k => k.time_from_start));
            // With no anchorType set, the anchor is world, and the anchor name becomes empty even
            // though one was given.
            Assert.Equal(("create", "spin", "box", "world", ""), (msg.operation, msg.name, msg.target_name, msg.anchor_type, msg.anchor_name));
            // Scale (1,2,3) swaps Y and Z like a position but is not converted to metres.
            Near(msg.keyframes[0].scale, 1, 3, 2);
            // The time-2 keyframe at Rhino (100,200,300) mm becomes (0.1,0.3,0.2) m, because the
            // world anchor ignores previewAnchor.
            Near(msg.keyframes[1].position, 0.1, 0.3, 0.2);
            // A +90° turn about Rhino Z appears as -90° about Unity Y.
            Near(msg.keyframes[1].rotation_euler, 0, -90, 0);
            Assert.False(msg.has_pivot);
        }

        [Fact]
        public void NonWorldAnchorsExpressKeyframesInThePreviewAnchor()
        {
            var anim = new SceneAnimationObject
            {
                anchorType = "platform", anchorName = "robot1", previewAnchor = Yawed(1000, 0, 0),
                keyframes = new[] { new AnimationKeyframeObject { time = 1, plane = new Plane(new Point3d(1000, 1000, 0), new Vector3d(1, 0, 0), new Vector3d(0, 1, 0)) } },
            };

            var msg = anim.GetAnimationMsg();
            Assert.Equal("robot1", msg.anchor_name);
            // The offset from the anchor origin is (0,1000,0). Projected on the anchor's X axis
            // (0,1,0) and Y axis (-1,0,0), it is (1000,0) mm, which gives (1,0,0) m.
            Near(msg.keyframes[0].position, 1, 0, 0);
            // The keyframe is unrotated in world, but the anchor is yawed +90°. The relative yaw
            // is therefore -90° about Rhino Z, which is +90° about Unity Y.
            Near(msg.keyframes[0].rotation_euler, 0, 90, 0);

            // A headset anchor also clears the name, yet its poses still use previewAnchor.
            anim.anchorType = "headset";
            msg = anim.GetAnimationMsg();
            Assert.Equal(("headset", ""), (msg.anchor_type, msg.anchor_name));
            Near(msg.keyframes[0].position, 1, 0, 0);
        }

        [Fact]
        public void PivotIsSentAsAPoseInTheAnchor()
        {
            var anim = new SceneAnimationObject { pivot = Yawed(0, 0, 500) };
            var msg = anim.GetAnimationMsg();
            Assert.True(msg.has_pivot);
            // Rhino Z=500 mm maps to Unity Y=0.5 m.
            Near(msg.pivot_position, 0, 0.5, 0);
            Near(msg.pivot_rotation_euler, 0, -90, 0);
        }

        [Fact]
        public void PositionsAreInMetresOfTheDocumentUnit()
        {
            var origin = new Plane(new Point3d(1, 2, 3), new Vector3d(1, 0, 0), new Vector3d(0, 1, 0));
            // With no active document, coordinates are treated as millimetres.
            Near(MsgDataConverter.PlaneToUnityPose(origin, Plane.WorldXY).position, 0.001, 0.003, 0.002);
            RhinoDoc.ActiveDoc = new RhinoDoc { ModelUnitSystem = UnitSystem.Centimeters };
            Near(MsgDataConverter.PlaneToUnityPose(origin, Plane.WorldXY).position, 0.01, 0.03, 0.02);
            RhinoDoc.ActiveDoc.ModelUnitSystem = UnitSystem.Meters;
            Near(MsgDataConverter.PlaneToUnityPose(origin, Plane.WorldXY).position, 1, 3, 2);
            RhinoDoc.ActiveDoc.ModelUnitSystem = UnitSystem.Inches;
            // One inch is 0.0254 m, so Rhino (1,2,3) gives (0.0254,0.0762,0.0508) after the Y/Z
            // swap.
            Near(MsgDataConverter.PlaneToUnityPose(origin, Plane.WorldXY).position, 0.0254, 0.0762, 0.0508);
        }

        [Fact]
        public void EulerAnglesFollowUnitysOrder()
        {
            double s = Math.Sin(Math.PI / 6), c = Math.Cos(Math.PI / 6);
            Vector3 Euler(Vector3d x, Vector3d y)
                => MsgDataConverter.PlaneToUnityPose(new Plane(new Point3d(0, 0, 0), x, y), Plane.WorldXY).rotation_euler;

            // Axes turned +30° about Rhino X give -30° about Unity X.
            Near(Euler(new Vector3d(1, 0, 0), new Vector3d(0, c, s)), -30, 0, 0);
            // Turning +30° about Rhino Y tilts the X axis toward -Z and gives -30° about Unity Z.
            Near(Euler(new Vector3d(c, 0, -s), new Vector3d(0, 1, 0)), 0, 0, -30);
            // Looking straight up: roll folds into yaw.
            Near(Euler(new Vector3d(0, 1, 0), new Vector3d(0, 0, 1)), -90, -90, 0);
        }
    }
}
