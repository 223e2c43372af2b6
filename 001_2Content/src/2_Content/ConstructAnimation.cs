/*
 * Builds an animation description for a scene content object inside Grasshopper and draws a
 * preview of it in the Rhino viewport. SolveInstance reads the inputs, sorts the keyframes by time
 * and picks an anchor from the type of the connected object. It stores a SceneAnimationObject in
 * the anim field and also outputs it. It then calls BuildPreviewCache, which fills the ghost, path
 * and interpolated-pose fields that the viewport draw overrides and ClippingBox read. Loop mode,
 * easing and the advanced-inputs toggle are component settings changed through the right-click
 * menu and persisted by Write and Read, and each menu change re-runs the solution.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using BravovioLibs;

namespace Bravovio._2_Content
{
    /// <summary>
    /// SolveInstance rewrites the fields below on each successful solve; the preview overrides only
    /// read them.
    /// </summary>
    public class ConstructAnimation : GH_Component
    {
        /// <summary>
        /// Last animation built by SolveInstance. DrawViewportWires and ClippingBox use its sorted
        /// keyframes and draw or include nothing for it while it is null.
        /// </summary>
        private SceneAnimationObject anim;

        // GH-viewport preview cache. Recomputed in SolveInstance; cheap to draw.
        // Each ghost shows a different keyframe of this animation.
        private List<SceneContentObject> ghostContents;
        /// <summary>
        /// Ghost at the PreviewTime pose; null when PreviewTime is negative. It is the only content
        /// drawn shaded, in DrawViewportMeshes.
        /// </summary>
        private SceneContentObject interpolatedGhostContent;
        private Polyline pathPolyline;   // keyframe-origin polyline
        /// <summary>
        /// Pose computed for PreviewTime. DrawViewportWires reads it only when hasInterpolated is
        /// true, because a Plane struct has no null state of its own.
        /// </summary>
        private Plane interpolatedPlane;
        private bool hasInterpolated;
        /// <summary>
        /// Upper bound on keyframe ghosts per animation; longer keyframe lists are sampled with a
        /// stride in BuildPreviewCache.
        /// </summary>
        private const int GhostCap = 64;

        // -------------------------------------------------------------------
        // Advanced-inputs state: optional inputs hidden by default;
        // right-click menu toggles them.
        // -------------------------------------------------------------------
        private bool showAdvancedInputs = false;

        // -------------------------------------------------------------------
        // Playback policy state.
        // -------------------------------------------------------------------
        private string loopMode = "once";
        /// <summary>
        /// Menu-selected policy strings, copied into each built animation and used by the
        /// PreviewTime warp and easing, then saved by Write. Any string other than the menu values
        /// falls through to once and linear behaviour in the preview.
        /// </summary>
        private string easing   = "linear";

        /// <summary>
        /// Registers the component's display name, nickname and description, and the category and
        /// subcategory it appears under.
        /// </summary>
        public ConstructAnimation()
          : base("Construct Animation", "Animation",
              "Compose an animation targeting an existing scene content object",
              "BravovioGH", "2_Content")
        {
        }

        /// <summary>
        /// Parameter order matters: SolveInstance reads by index and the Optional flags below are
        /// set by index. Inserting an input shifts every later index, including the advanced inputs
        /// appended at 6 and 7.
        /// </summary>
        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            // Required inputs (positional indices 0..2).
            pManager.AddTextParameter("Name", "N",
                "unique animation ID", GH_ParamAccess.item, "animation");
            // Only the object's name and geometry are used: the name becomes the animation target
            // and the geometry feeds the preview ghosts.
            pManager.AddGenericParameter("Content", "C",
                "scene content object to animate (its name becomes target_name; "
                + "its geometry is also used for the GH preview ghosts)", GH_ParamAccess.item);
            pManager.AddGenericParameter("Keyframes", "KF",
                "animation keyframes from MakeAnimKeyframe", GH_ParamAccess.list);

            // Optional defaults (indices 3..5). Visible by default.
            pManager.AddGenericParameter("Anchor", "A",
                "anchor reference: Robot / ARWorker / TrackedObject / SceneContentObject. "
                + "empty input will default to world (XY).", GH_ParamAccess.item);
            // The default of -1 leaves the interpolated ghost off; any value of zero or more is
            // warped by the loop mode before sampling.
            pManager.AddNumberParameter("Preview Time", "PT",
                "scrub time in seconds (set < 0 to disable)", GH_ParamAccess.item, -1.0);
            pManager.AddPlaneParameter("Pivot", "Pv",
                "world-space sub-anchor for this animation. When left empty, keyframes "
                + "describe the content's pose (content must be authored at origin). "
                + "When connected, keyframes describe the pivot's pose and the content "
                + "rides along with its authored offset preserved (so content can be "
                + "authored at their natural rest position). ",
                GH_ParamAccess.item);
            pManager[3].Optional = true;
            pManager[4].Optional = true;
            pManager[5].Optional = true;
            // Hidden when Advanced Inputs is off (default):
            // complete_signal (CS), anchor_pose (AP).
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            // Single output, set only when SolveInstance passes every check.
            pManager.AddGenericParameter("Animation", "Anim",
                "Animation object (feed into AnimationModel)", GH_ParamAccess.item);
        }

        /// <summary>
        /// Validation comes first: a missing name, missing or wrongly typed content, or an empty
        /// keyframe list returns early with no output. After that the keyframes are sorted, the
        /// animation is assembled, the preview cache is rebuilt, and the component message
        /// summarises the result.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            string nameStr = "";
            object contentIn = null;
            object anchorIn = null;
            string completeSignal = "";
            Plane anchorPose = Plane.WorldXY;
            double previewTime = -1.0;
            Plane pivotRaw = Plane.WorldXY;
            bool hasPivot = false;
            var kfList = new List<AnimationKeyframeObject>();

            // Required (indices 0..2)
            DA.GetData(0, ref nameStr);
            if (!DA.GetData(1, ref contentIn))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Content is required.");
                return;
            }
            // When GetDataList fails, the solve ends here without adding a message of its own.
            if (!DA.GetDataList(2, kfList))
            {
                return;
            }
            // Optional (indices 3..5)
            DA.GetData(3, ref anchorIn);
            DA.GetData(4, ref previewTime);
            // The return value of GetData doubles as the flag for whether a pivot plane was
            // supplied, which switches the preview transform to pivot mode.
            hasPivot = DA.GetData(5, ref pivotRaw);
            // Indices 6 and 7 exist only while the advanced inputs are registered. Otherwise
            // completeSignal stays empty and anchorPose stays world XY.
            if (showAdvancedInputs)
            {
                DA.GetData(6, ref completeSignal);
                DA.GetData(7, ref anchorPose);
            }

            if (string.IsNullOrEmpty(nameStr))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Animation name is required.");
                return;
            }

            // Unwrap the content.
            SceneContentObject content = Unwrap<SceneContentObject>(contentIn);
            // Unwrap gives null both for a missing object and for one of another type, so this
            // single check reports both cases.
            if (content is null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    "Content must be a SceneContentObject (output of ConstructContent).");
                return;
            }

            // Both a null list and an empty list end the solve with an error.
            if (kfList == null || kfList.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    "At least one keyframe is required.");
                return;
            }

            // Resolve anchor. Null input → World. Otherwise type is sniffed from
            // whatever box the user plugged in.
            ResolveAnchor(anchorIn, out string anchorType, out string anchorName);
            // World is parameterless — any bogus anchorPose input is ignored.
            var anchorPoseFinal = (anchorType == "world") ? Plane.WorldXY : anchorPose;

            // Sort keyframes by time so the engine sees a monotonic schedule
            // and warns on duplicates.
            var sorted = kfList.OrderBy(k => k.time).ToArray();
            // After sorting, only neighbours need comparing. OrderBy is stable, so equal times
            // keep their input order. The loop warns once and stops at the first duplicate, e.g.
            // times 0, 2, 2, 5 warn about 2.000s.
            for (int i = 1; i < sorted.Length; i++)
            {
                if (sorted[i].time == sorted[i - 1].time)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                        $"Keyframes at time={sorted[i].time:F3}s are duplicated.");
                    break;
                }
            }

            // Start and stop signal names derive from the animation name, e.g. name door gives
            // start_door and stop_door. pivot is stored only when the input was connected, and
            // previewMesh is left null.
            anim = new SceneAnimationObject
            {
                operation = "",
                name = nameStr,
                targetName = content.name ?? "",
                anchorType = anchorType,
                anchorName = anchorName,
                previewAnchor = anchorPoseFinal,
                keyframes = sorted,
                loopMode = loopMode,
                easing = easing,
                startSignal    = "start_" + nameStr,
                stopSignal     = "stop_" + nameStr,
                completeSignal = completeSignal ?? "",
                pivot = hasPivot ? pivotRaw : null,
                previewMesh = null,
            };

            // Uses the same sorted keyframes and settings just stored in anim, so the preview
            // matches the output.
            BuildPreviewCache(sorted, content, previewTime,
                              loopMode, easing,
                              hasPivot ? pivotRaw : null);

            var pivotSuffix = hasPivot ? " | pivot" : "";
            // Example for name door targeting box with three keyframes and no anchor: door, → box,
            // 3 kf | once | linear, anchor: world, on four lines. Content without a name shows as
            // ?.
            Message = $"{nameStr}\n→ {(string.IsNullOrEmpty(content.name) ? "?" : content.name)}\n"
                    + $"{sorted.Length} kf | {loopMode} | {easing}{pivotSuffix}\n"
                    + $"anchor: {anchorType}{(string.IsNullOrEmpty(anchorName) ? "" : "/" + anchorName)}";
            DA.SetData(0, anim);
        }

        // -------------------------------------------------------------------
        // Helpers.
        // -------------------------------------------------------------------

        /// <summary>Pulls the inner T out of a GH wrapper box, or returns T
        /// itself if already constructed. Returns null if neither works.</summary>
        private static T Unwrap<T>(object o) where T : class
        {
            // Tries the object as T first, then reads a public Value property by reflection, which
            // is how Grasshopper goo wrappers expose their payload; anything else yields null.
            if (o is null) return null;
            if (o is T direct) return direct;
            var valueProp = o.GetType().GetProperty("Value");
            if (valueProp != null && valueProp.GetValue(o) is T inner) return inner;
            return null;
        }

        /// <summary>
        /// Sniffs the anchor object's type and writes (anchorType, anchorName).
        /// Null/unrecognised input → ("world", "").
        /// </summary>
        private static void ResolveAnchor(object anchorBox,
                                          out string anchorType, out string anchorName)
        {
            // Types are tried in turn and the first match wins. An unmatched object falls back to
            // world without any message.
            if (anchorBox is null) { anchorType = "world"; anchorName = ""; return; }

            // Order matters: RobotObject inherits from Device.
            if (Unwrap<RobotObject>(anchorBox) is RobotObject rb) { anchorType = "platform"; anchorName = rb.name ?? ""; return; }
            // Robots, input devices and other devices all map to platform, AR system devices map
            // to headset, and content objects map to content.
            if (Unwrap<ARSystemDevice>(anchorBox) is ARSystemDevice ar) { anchorType = "headset"; anchorName = ar.name ?? ""; return; }
            if (Unwrap<InputDevice>(anchorBox) is InputDevice tr) { anchorType = "platform"; anchorName = tr.name ?? ""; return; }
            if (Unwrap<SceneContentObject>(anchorBox) is SceneContentObject sc) { anchorType = "content"; anchorName = sc.name ?? ""; return; }
            if (Unwrap<Device>(anchorBox) is Device dv) { anchorType = "platform"; anchorName = dv.name ?? ""; return; }
            anchorType = "world"; anchorName = "";
        }

        /// <summary>
        /// Rebuilds the viewport preview: the path polyline through the keyframe
        /// origins, a ghost of the content at stride-sampled keyframes and, when
        /// PreviewTime is set, a ghost at the interpolated pose.
        /// The keyframes themselves remain untouched; only the cloned content
        /// is transformed.
        /// </summary>
        private void BuildPreviewCache(AnimationKeyframeObject[] sorted,
                                       SceneContentObject content,
                                       double previewTime,
                                       string loopMode,
                                       string easing,
                                       Plane? pivot)
        {
            // Every cache field is reset first, so a solve without PreviewTime drops the previous
            // interpolated ghost.
            ghostContents = new List<SceneContentObject>();
            interpolatedGhostContent = null;
            hasInterpolated = false;

            // Path polyline through every keyframe's anchor-relative origin.
            pathPolyline = new Polyline(sorted.Select(k => k.plane.Origin));

            // Stride so we don't draw 365 ghosts on a long animation —
            // GhostCap is the per-animation cap.
            int stride = 1;
            // Example: 200 keyframes give 200 / 64 = 3.125, rounded up to a stride of 4, so ghosts
            // are drawn at indices 0, 4, …, 196, which is 50 ghosts, never more than GhostCap.
            if (sorted.Length > GhostCap)
            {
                stride = (int)Math.Ceiling(sorted.Length / (double)GhostCap);
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                    $"{sorted.Length} keyframes — ghost preview drawn every {stride}th keyframe.");
            }

            // The first keyframe always gets a ghost; the last gets one only when its index is a
            // multiple of the stride.
            for (int i = 0; i < sorted.Length; i += stride)
            {
                var T = TransformFor(sorted[i].plane, sorted[i].scale, pivot);
                // Each ghost is a transformed clone with a fixed material string; the keyframes
                // and the source content stay untouched.
                ghostContents.Add(CloneAndTransform(content, T, "200,200,200,80"));
            }

            // Single transient ghost at PreviewTime.
            if (previewTime >= 0.0 && sorted.Length > 0)
            {
                // last is the end time of the schedule. A non-positive end time is clamped to
                // zero, which skips the loop and pingpong warps below and clamps t to zero.
                float last = sorted[sorted.Length - 1].time;
                if (last <= 0.0f) last = 0.0f;
                float t = (float)previewTime;

                // Loop-mode time warp.
                if (loopMode == "loop" && last > 0.0f)
                {
                    // Wraps t into [0, last): last = 4 and t = 9 give 9 − floor(2.25)·4 = 1.
                    t -= (float)Math.Floor(t / last) * last;
                }
                else if (loopMode == "pingpong" && last > 0.0f)
                {
                    // Reflects t over a period of twice the schedule: last = 4 and t = 11 give r =
                    // 3, so t = 3; t = 14 gives r = 6, so t = 8 − 6 = 2.
                    var period = 2.0f * last;
                    var r = t - (float)Math.Floor(t / period) * period;
                    t = (r <= last) ? r : period - r;
                }
                else
                {
                    // Once mode holds the final pose past the end: last = 4 and t = 9 give t = 4.
                    t = Math.Min(t, last);
                }

                // Finds the segment whose end time is the first one not before t. Times 0, 2, 5
                // with t = 3 stop at i = 1, so a is at 2s and b at 5s. With one keyframe, a and b
                // are the same.
                int i = 0;
                while (i < sorted.Length - 1 && sorted[i + 1].time < t) i++;
                var a = sorted[i];
                var b = sorted[Math.Min(i + 1, sorted.Length - 1)];
                // u is the fraction through the segment: (3 − 2) / (5 − 2) ≈ 0.333. A zero-length
                // segment, from a single keyframe or duplicate times, yields 0 instead of dividing
                // by zero.
                float u = (b.time - a.time > 1e-6f)
                          ? (t - a.time) / (b.time - a.time)
                          : 0f;
                // Clamping covers a t before the first keyframe time, which would otherwise give a
                // negative u.
                u = Math.Max(0f, Math.Min(1f, u));

                // Smoothstep eases in and out and keeps 0 and 1 fixed: u = 0.25 becomes 0.15625
                // and u = 0.5 stays 0.5.
                if (easing == "smoothstep")
                    u = u * u * (3f - 2f * u);

                // Position and rotation are blended by InterpolatePlane and scale is blended per
                // axis, all with the same eased u.
                var plane = InterpolatePlane(a.plane, b.plane, u);
                var scale = new Vector3d(
                    Lerp(a.scale.X, b.scale.X, u),
                    Lerp(a.scale.Y, b.scale.Y, u),
                    Lerp(a.scale.Z, b.scale.Z, u));

                interpolatedPlane = plane;
                hasInterpolated = true;

                var T = TransformFor(plane, scale, pivot);
                // A fixed material string different from the keyframe ghosts' marks the scrub
                // pose.
                interpolatedGhostContent = CloneAndTransform(content, T, "255,69,0,180");
            }
        }

        /// <summary>
        /// Deep-ish clone of a SceneContentObject with a Rhino.Geometry.Transform
        /// applied to every embedded mesh, wireframe point and text plane.
        /// The preview ghosts use this, oriented per keyframe and pivoted when
        /// configured.
        /// </summary>
        private static SceneContentObject CloneAndTransform(
          SceneContentObject src, Transform t, string materialOverride)
        {
            // Null arrays in the source become empty arrays in the clone. Meshes are duplicated
            // before transforming, and points and text planes are structs copied by value, so the
            // source content is not modified.
            if (src is null) return null;
            var geom = (src.geomObjects ?? new SceneGeometryObject[0]).Select(g =>
            {
                // A geometry entry without a mesh keeps a null mesh in the clone.
                var dup = g.gMesh != null ? g.gMesh.DuplicateMesh() : null;
                if (dup != null) dup.Transform(t);
                return new SceneGeometryObject
                {
                  operation = g.operation, layer = g.layer, name = g.name,
                  material = materialOverride ?? g.material,
                  gMesh = dup,
                };
            }).ToArray();
            var wires = (src.wireObjects ?? new SceneWireframeObject[0]).Select(w =>
            {
                var pts = (w.points ?? new Point3d[0])
                          .Select(p => { var q = p; q.Transform(t); return q; })
                          .ToArray();
                return new SceneWireframeObject
                {
                  operation = w.operation, layer = w.layer, name = w.name,
                  material = materialOverride ?? w.material,
                  width = w.width, points = pts,
                };
            }).ToArray();
            var texts = (src.textObjects ?? new SceneTextObject[0]).Select(txt =>
            {
                var pl = txt.plane;
                pl.Transform(t);
                return new SceneTextObject
                {
                  operation = txt.operation, layer = txt.layer, name = txt.name,
                  material = materialOverride ?? txt.material,
                  plane = pl, text = txt.text, solid = txt.solid,
                };
            }).ToArray();
            return new SceneContentObject
            {
                name = src.name, operation = src.operation,
                geomObjects = geom, wireObjects = wires, textObjects = texts,
                LoD = src.LoD,
            };
        }

        // Compose the per-keyframe transform: scale about the pivot (or world XY),
        // then map the pivot frame onto the keyframe plane.
        private static Transform TransformFor(Plane plane, Vector3d scale, Plane? pivot)
        {
            // Without a pivot, world XY acts as the pivot, so each keyframe plane gives the
            // content's pose directly.
            var lp = pivot ?? Plane.WorldXY;
            // Non-uniform scale about the pivot origin (axis-aligned local frame).
            var S = Transform.Scale(lp, scale.X, scale.Y, scale.Z);
            // Move the pivot frame onto the keyframed plane.
            var T_content = Transform.PlaneToPlane(lp, plane);
            // Transform products apply right to left, so S acts first. Example with no pivot,
            // scale (2, 2, 2) and a keyframe plane at (10, 0, 0) parallel to XY: point (1, 0, 0)
            // scales to (2, 0, 0) and then moves to (12, 0, 0).
            return T_content * S;
        }

        private static Plane InterpolatePlane(Plane a, Plane b, float u)
        {
            // Origins blend linearly, and orientation is blended through quaternions measured from
            // world XY.
            var origin = new Point3d(
                Lerp(a.OriginX, b.OriginX, u),
                Lerp(a.OriginY, b.OriginY, u),
                Lerp(a.OriginZ, b.OriginZ, u));
            var qA = Quaternion.Rotation(Plane.WorldXY, a);
            var qB = Quaternion.Rotation(Plane.WorldXY, b);
            // Hemisphere check — without this, slerp can take "long way around".
            var dot = qA.A * qB.A + qA.B * qB.B + qA.C * qB.C + qA.D * qB.D;
            // q and −q describe the same rotation, so moving qB into qA's hemisphere makes the
            // blend take the shorter arc.
            if (dot < 0) qB = new Quaternion(-qB.A, -qB.B, -qB.C, -qB.D);
            // A component-wise blend followed by Unitize gives a normalized linear interpolation;
            // at u = 0 and u = 1 it reproduces the rotations of a and b.
            var q = new Quaternion(
                Lerp(qA.A, qB.A, u), Lerp(qA.B, qB.B, u),
                Lerp(qA.C, qB.C, u), Lerp(qA.D, qB.D, u));
            q.Unitize();
            // The unit quaternion becomes a plane at the world origin, which is then moved to the
            // blended origin.
            q.GetRotation(out Plane rotPlane);
            rotPlane.Origin = origin;
            return rotPlane;
        }

        /// <summary>
        /// Linear blend: u = 0 returns a and u = 1 returns b, e.g. Lerp(2, 6, 0.25) = 3.
        /// </summary>
        private static double Lerp(double a, double b, float u) => a + (b - a) * u;
        private static float  Lerp(float  a, float  b, float u) => a + (b - a) * u;

        // -------------------------------------------------------------------
        // Param factories.
        // -------------------------------------------------------------------

        private static Param_String MakeCompleteSignalParam()
        {
            // Created new for each registration; it lands at input index 6, where SolveInstance
            // reads the complete signal.
            return new Param_String
            {
                Name = "Complete Signal",
                NickName = "CS",
                Access = GH_ParamAccess.item,
                Optional = true,
                Description = "signal emitted by the engine on natural completion "
                            + "(loop_mode=once only). Empty = no signal. Use this to chain "
                            + "phases — e.g. set to \"start_anim2\".",
            };
        }

        private static Param_Plane MakeAnchorPoseParam()
        {
            // Registered right after the complete-signal input, so it sits at index 7.
            return new Param_Plane
            {
                Name = "Anchor Pose",
                NickName = "AP",
                Access = GH_ParamAccess.item,
                Optional = true,
                Description = "assumed world-space pose of the runtime anchor; keyframe "
                            + "planes are expressed relative to this when serialized. "
                            + "Ignored for anchor=world.",
            };
        }

        // -------------------------------------------------------------------
        // GH viewport visualisations.
        // -------------------------------------------------------------------

        public override void DrawViewportMeshes(IGH_PreviewArgs args)
        {
            // Only the interpolated ghost is drawn shaded; keyframe ghosts appear as wires in
            // DrawViewportWires.
            base.DrawViewportMeshes(args);
            if (interpolatedGhostContent != null) DrawContentMeshes(args, interpolatedGhostContent);
        }

        private static void DrawContentMeshes(IGH_PreviewArgs args, SceneContentObject c)
        {
            if (c == null || c.geomObjects == null) return;
            foreach (var g in c.geomObjects) ContentUtilities.DrawMeshShaded(args, g);
        }

        private static void DrawContentMeshWires(IGH_PreviewArgs args, SceneContentObject c)
        {
            if (c == null || c.geomObjects == null) return;
            foreach (var g in c.geomObjects) ContentUtilities.DrawMeshWires(args, g);
        }

        public override void DrawViewportWires(IGH_PreviewArgs args)
        {
            base.DrawViewportWires(args);
            // Nothing is drawn before the first successful solve.
            if (anim is null || anim.keyframes is null) return;

            // Path polyline through the anchor-relative keyframe origins.
            if (pathPolyline != null && pathPolyline.Count >= 2)
                args.Display.DrawPolyline(pathPolyline, Color.DimGray, 1);

            // Per-keyframe origin dot + small axis triad.
            double axisLen = 50.0 / Math.Max(1.0, MillimetersPerUnit());
            // axisLen aims at about 50 mm whatever the model units: 50 in millimetres, 50 / 1000 =
            // 0.05 in metres, about 1.97 in inches. For units finer than a millimetre, Math.Max
            // keeps it at 50 units. Each keyframe gets an X mark plus arrows along its three axes.
            foreach (var k in anim.keyframes)
            {
                var p = k.plane;
                args.Display.DrawPoint(p.Origin, PointStyle.X, 4, Color.DimGray);
                args.Display.DrawArrow(
                    new Line(p.Origin, p.Origin + p.XAxis * axisLen), Color.IndianRed);
                args.Display.DrawArrow(
                    new Line(p.Origin, p.Origin + p.YAxis * axisLen), Color.SeaGreen);
                args.Display.DrawArrow(
                    new Line(p.Origin, p.Origin + p.ZAxis * axisLen), Color.SteelBlue);
            }

            // Ghosts at stride-sampled keyframes (the target's geometry).
            if (ghostContents != null)
            {
                // Keyframe ghosts show mesh edges plus wireframes and text. The interpolated ghost
                // adds its wires and text to the shaded meshes drawn in DrawViewportMeshes.
                foreach (var gc in ghostContents)
                {
                    DrawContentMeshWires(args, gc);
                    DrawContentWires(args, gc);
                }
            }
            if (interpolatedGhostContent != null) DrawContentWires(args, interpolatedGhostContent);
            // Only the X axis of the scrub pose is drawn, at the same length as the keyframe
            // arrows.
            if (hasInterpolated)
            {
                args.Display.DrawPoint(interpolatedPlane.Origin, PointStyle.RoundActivePoint, 6,
                                       Color.OrangeRed);
                args.Display.DrawArrow(
                    new Line(interpolatedPlane.Origin,
                             interpolatedPlane.Origin + interpolatedPlane.XAxis * axisLen),
                    Color.OrangeRed);
            }
        }

        private static void DrawContentWires(IGH_PreviewArgs args, SceneContentObject c)
        {
            if (c is null) return;
            if (c.wireObjects != null)
                foreach (var w in c.wireObjects) ContentUtilities.DrawWireframe(args, w);
            if (c.textObjects != null)
                foreach (var t in c.textObjects) ContentUtilities.DrawText(args, t);
        }

        public override BoundingBox ClippingBox
        {
            get
            {
                // Starting from Empty and taking unions gives an empty box when nothing has been
                // solved yet.
                var bbox = BoundingBox.Empty;
                if (ghostContents != null)
                    foreach (var gc in ghostContents) bbox.Union(GetContentBoundingBox(gc));
                if (interpolatedGhostContent != null) bbox.Union(GetContentBoundingBox(interpolatedGhostContent));
                // Keyframe origins are included so the path polyline stays inside the clip region
                // even for content without geometry.
                if (anim != null && anim.keyframes != null)
                    foreach (var k in anim.keyframes) bbox.Union(k.plane.Origin);
                return bbox;
            }
        }

        private static BoundingBox GetContentBoundingBox(SceneContentObject c)
        {
            // Each kind of embedded object contributes its own box through ContentUtilities; an
            // object with none yields an empty box.
            var bbox = BoundingBox.Empty;
            if (c is null) return bbox;
            if (c.geomObjects != null)
                foreach (var g in c.geomObjects) bbox.Union(ContentUtilities.GetMeshBoundingBox(g));
            if (c.wireObjects != null)
                foreach (var w in c.wireObjects) bbox.Union(ContentUtilities.GetWireframeBoundingBox(w));
            if (c.textObjects != null)
                foreach (var t in c.textObjects) bbox.Union(ContentUtilities.GetTextBoundingBox(t));
            return bbox;
        }

        private static double MillimetersPerUnit()
        {
            // Without an active document, a factor of 1 treats units as millimetres. Common units
            // are matched directly, and any other unit asks RhinoMath.UnitScale for its millimetre
            // factor, e.g. 25.4 for inches.
            var doc = RhinoDoc.ActiveDoc;
            if (doc is null) return 1.0;
            if (doc.ModelUnitSystem == UnitSystem.Millimeters) return 1.0;
            if (doc.ModelUnitSystem == UnitSystem.Centimeters) return 10.0;
            if (doc.ModelUnitSystem == UnitSystem.Meters) return 1000.0;
            return RhinoMath.UnitScale(doc.ModelUnitSystem, UnitSystem.Millimeters);
        }

        // -------------------------------------------------------------------
        // Right-click menu options.
        // -------------------------------------------------------------------
        protected override void AppendAdditionalComponentMenuItems(System.Windows.Forms.ToolStripDropDown menu)
        {
            // Each submenu entry is checked when its value matches the current setting.
            base.AppendAdditionalComponentMenuItems(menu);

            // Loop Mode submenu.
            var loopMenu = GH_DocumentObject.Menu_AppendItem(menu, "Loop Mode");
            // The stored values are the exact strings compared in BuildPreviewCache.
            AppendChoice(loopMenu.DropDown, "Once",      "once",      loopMode, m => loopMode = m);
            AppendChoice(loopMenu.DropDown, "Loop",      "loop",      loopMode, m => loopMode = m);
            AppendChoice(loopMenu.DropDown, "Ping-Pong", "pingpong",  loopMode, m => loopMode = m);

            // Easing submenu.
            var easingMenu = GH_DocumentObject.Menu_AppendItem(menu, "Easing");
            AppendChoice(easingMenu.DropDown, "Linear",      "linear",      easing, e => easing = e);
            AppendChoice(easingMenu.DropDown, "Smoothstep",  "smoothstep",  easing, e => easing = e);

            GH_DocumentObject.Menu_AppendSeparator(menu);

            GH_DocumentObject.Menu_AppendItem(
                menu,
                "Advanced Inputs",
                (s, e) =>
                {
                    // The undo record is taken before the flag and the parameter list change.
                    RecordUndoEvent("Toggle Advanced Inputs");
                    showAdvancedInputs = !showAdvancedInputs;
                    if (showAdvancedInputs)
                    {
                        // Appended in this order so the complete signal sits at index 6 and the
                        // anchor pose at index 7.
                        Params.RegisterInputParam(MakeCompleteSignalParam());
                        Params.RegisterInputParam(MakeAnchorPoseParam());
                    }
                    else
                    {
                        // Removing inputs from the end until six remain drops the two advanced
                        // inputs.
                        while (Params.Input.Count > 6)
                            Params.UnregisterInputParameter(
                                Params.Input[Params.Input.Count - 1], false);
                    }
                    // Grasshopper is told about the new layout before re-solving, so the reads at
                    // indices 6 and 7 match the registered inputs.
                    Params.OnParametersChanged();
                    ExpireSolution(true);
                },
                true,
                showAdvancedInputs);
        }

        private void AppendChoice(System.Windows.Forms.ToolStrip dropdown, string label,
                                  string value, string current, Action<string> setter)
        {
            var item = GH_DocumentObject.Menu_AppendItem(dropdown, label, (s, e) =>
            {
                // current is captured when the menu is built, so clicking the entry that is
                // already checked does nothing and records no undo.
                if (current == value) return;
                RecordUndoEvent(label);
                setter(value);
                ExpireSolution(true);
            }, true, current == value);
            // The tag holds the setting value the entry stands for.
            item.Tag = value;
        }

        // -------------------------------------------------------------------
        // Save/load. Only "extra" settings — the main params are
        // serialized by the base GH_Component.Write.
        // -------------------------------------------------------------------
        public override bool Write(GH_IO.Serialization.GH_IWriter writer)
        {
            // A null setting is written as its default, so Read always finds a usable string.
            writer.SetString("LoopMode", loopMode ?? "once");
            writer.SetString("Easing", easing ?? "linear");
            writer.SetBoolean("ShowAdvancedInputs", showAdvancedInputs);
            return base.Write(writer);
        }

        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            string lm = "";
            // Missing or empty entries leave the field's current value in place.
            if (reader.TryGetString("LoopMode", ref lm) && !string.IsNullOrEmpty(lm))
                loopMode = lm;

            string ez = "";
            if (reader.TryGetString("Easing", ref ez) && !string.IsNullOrEmpty(ez))
                easing = ez;

            // Restore advanced inputs first so the optional params are present
            // by the time Read continues into the params binder.
            bool sai = false;
            if (reader.TryGetBoolean("ShowAdvancedInputs", ref sai))
                showAdvancedInputs = sai;
            // The count check stops a second Read from registering the advanced inputs twice.
            if (showAdvancedInputs && Params.Input.Count == 6)
            {
                Params.RegisterInputParam(MakeCompleteSignalParam());
                Params.RegisterInputParam(MakeAnchorPoseParam());
            }
            return base.Read(reader);
        }

        protected override Bitmap Icon
            => Bravovio.Properties.Resources.ConstructAnim;

        public override Guid ComponentGuid
            => new Guid("4a1b8d2e-7f3c-4e6a-9b5d-2c8a1f6e0a02");
    }
}
