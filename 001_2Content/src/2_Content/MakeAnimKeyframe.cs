/*
 * Grasshopper component that turns parallel lists of times, poses and scales into animation
 * keyframe objects. SolveInstance broadcasts a missing or single pose or scale input to match the
 * time count, rejects any other count mismatch, and drops keyframes whose time is not positive.
 * The built list is kept in a field that the viewport preview and clipping box read, so they show
 * nothing until a solve has reached the build step.
 */
using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using Rhino.Geometry;
using BravovioLibs;

namespace Bravovio._2_Content
{
    public class MakeAnimKeyframe : GH_Component
    {
        /// <summary>
        /// Stays null until a solve builds keyframes; DrawViewportWires and ClippingBox check for
        /// null before iterating.
        /// </summary>
        private List<AnimationKeyframeObject> kfs = null;

        public MakeAnimKeyframe()
            : base("Animation Keyframe", "AnimKeyframe",
          "Compose per-pose animation keyframes for an Animation message",
          "BravovioGH", "2_Content")
        { }

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            // Time is the only required input; without data here SolveInstance returns before
            // setting any output.
            pManager.AddNumberParameter("Time", "T", "seconds from animation start, must be > 0", GH_ParamAccess.list);
            pManager.AddPlaneParameter("Pose", "P", "world-space target pose at this keyframe (broadcasts if a single value is provided)", GH_ParamAccess.list, Plane.WorldXY);
            pManager.AddVectorParameter("Scale", "S", "absolute scale multiplier per keyframe; default (1,1,1) (broadcasts if a single value is provided)", GH_ParamAccess.list, new Vector3d(1.0, 1.0, 1.0));

            // Indices follow registration order, so 1 is Pose and 2 is Scale.
            pManager[1].Optional = true;
            pManager[2].Optional = true;
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("Keyframes", "KF", "Animation keyframes (feed into ConstructAnimation)", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var times = new List<double>();
            var poses = new List<Plane>();
            var scales = new List<Vector3d>();

            // Only the Time read can abort the solve; Pose and Scale results are ignored because
            // empty lists are filled with defaults below.
            if (!DA.GetDataList(0, times)) return;
            DA.GetDataList(1, poses);
            DA.GetDataList(2, scales);

            int n = times.Count;
            if (n == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Time list is empty.");
                return;
            }
            // An empty list gets one WorldXY per time, and a single value with several times is
            // repeated, e.g. 3 times and 1 pose give 3 copies; any other count is left as given
            // and checked below.
            if (poses.Count == 0)
            {
                for (int i = 0; i < n; i++) poses.Add(Plane.WorldXY);
            }
            else if (poses.Count == 1 && n > 1)
            {
                var single = poses[0];
                poses.Clear();
                for (int i = 0; i < n; i++) poses.Add(single);
            }
            if (scales.Count == 0)
            {
                for (int i = 0; i < n; i++) scales.Add(new Vector3d(1.0, 1.0, 1.0));
            }
            else if (scales.Count == 1 && n > 1)
            {
                var single = scales[0];
                scales.Clear();
                for (int i = 0; i < n; i++) scales.Add(single);
            }

            // Reached only after broadcasting, so e.g. 3 times with 2 poses ends here with no
            // output set.
            if (poses.Count != n)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    $"Pose count ({poses.Count}) must equal Time count ({n}) or be a single value.");
                return;
            }
            if (scales.Count != n)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    $"Scale count ({scales.Count}) must equal Time count ({n}) or be a single value.");
                return;
            }

            // Rebuilt on every solve that gets this far, with capacity n; skipped entries make it
            // shorter than the input.
            kfs = new List<AnimationKeyframeObject>(n);
            for (int i = 0; i < n; i++)
            {
                // The index in the warning is the input position, so times {0, 1, 2} give two
                // keyframes and a warning for keyframe 0.
                if (times[i] <= 0)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                        $"Keyframe {i}: time must be > 0; skipping (the engine prepends an implicit t=0 keyframe).");
                    continue;
                }
                // Time is narrowed from double to float here.
                kfs.Add(new AnimationKeyframeObject
                {
                    time = (float)times[i],
                    plane = poses[i],
                    scale = scales[i]
                });
            }

            if (kfs.Count > 0)
            {
                // Both ends are scanned because input times are not sorted, e.g. times {2, 0.5}
                // show [0.50s … 2.00s].
                float tMin = float.MaxValue, tMax = float.MinValue;
                foreach (var kf in kfs) { if (kf.time < tMin) tMin = kf.time; if (kf.time > tMax) tMax = kf.time; }
                Message = $"{kfs.Count} keyframes\n[{tMin:F2}s … {tMax:F2}s]";
            }
            else
            {
                Message = "no keyframes";
            }

            DA.SetDataList(0, kfs);
        }

        // Gizmo per keyframe at its world pose: small dot + RGB pose axes so the
        // user can see where each keyframe places the object without leaving
        // the canvas.
        public override void DrawViewportWires(IGH_PreviewArgs args)
        {
            base.DrawViewportWires(args);
            if (kfs == null) return;

            // Converts a 50 mm arrow length to model units, e.g. 50 / 1000 = 0.05 in meters;
            // Math.Max keeps the divisor at least 1, so units smaller than a millimeter give 50
            // units.
            double axisLen = 50.0 / Math.Max(1.0, MillimetersPerUnit());
            foreach (var kf in kfs)
            {
                var p = kf.plane;
                args.Display.DrawPoint(p.Origin, Rhino.Display.PointStyle.ActivePoint, 4, System.Drawing.Color.SteelBlue);
                args.Display.DrawArrow(new Line(p.Origin, p.Origin + p.XAxis * axisLen), System.Drawing.Color.IndianRed);
                args.Display.DrawArrow(new Line(p.Origin, p.Origin + p.YAxis * axisLen), System.Drawing.Color.SeaGreen);
                args.Display.DrawArrow(new Line(p.Origin, p.Origin + p.ZAxis * axisLen), System.Drawing.Color.SteelBlue);
            }
        }

        public override BoundingBox ClippingBox
        {
            get
            {
                var bbox = BoundingBox.Empty;
                if (kfs == null) return bbox;
                // The box spans only the pose origins, not the arrow tips, and stays empty when
                // there are no keyframes.
                foreach (var kf in kfs) bbox.Union(kf.plane.Origin);
                return bbox;
            }
        }

        /// <summary>
        /// Returns how many millimeters one model unit spans, or 1.0 when there is no active
        /// document; units other than the three listed go through RhinoMath.UnitScale.
        /// </summary>
        private static double MillimetersPerUnit()
        {
            var doc = Rhino.RhinoDoc.ActiveDoc;
            if (doc == null) return 1.0;
            switch (doc.ModelUnitSystem)
            {
                case Rhino.UnitSystem.Meters: return 1000.0;
                case Rhino.UnitSystem.Centimeters: return 10.0;
                case Rhino.UnitSystem.Millimeters: return 1.0;
                default: return Rhino.RhinoMath.UnitScale(doc.ModelUnitSystem, Rhino.UnitSystem.Millimeters);
            }
        }

        protected override System.Drawing.Bitmap Icon => Properties.Resources.KeyFrame;
        /// <summary>
        /// Grasshopper identifies the component in saved definitions by this GUID, so changing it
        /// breaks existing files.
        /// </summary>
        public override Guid ComponentGuid => new Guid("4a1b8d2e-7f3c-4e6a-9b5d-2c8a1f6e0a01");
    }
}
