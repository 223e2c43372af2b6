using System;
using Rhino;
using Rhino.Geometry;
using static BravovioLibs.MessageTypes.BuiltInMsg;

namespace BravovioLibs
{
    /// <summary>
    /// Turns Rhino planes (right-handed, Z up, model units) into Unity poses
    /// (left-handed, Y up, metres, Euler degrees), relative to an anchor plane.
    /// </summary>
    public static class MsgDataConverter
    {
        public static (Vector3 position, Vector3 rotation_euler, Vector3 scale) PlaneToUnityKeyframe(Plane plane, Plane anchor, Vector3d scale)
        {
            var (position, rotationEuler) = PlaneToUnityPose(plane, anchor);
            // Scale gets the same Y/Z swap as positions, so (1, 2, 3) becomes (1, 3, 2). It is a
            // ratio, so it is not converted to metres.
            return (position, rotationEuler, new Vector3(scale.X, scale.Z, scale.Y));
        }

        public static (Vector3 position, Vector3 rotation_euler) PlaneToUnityPose(Plane plane, Plane anchor)
        {
            // The position is taken relative to the anchor origin and expressed along the anchor's
            // own axes.
            var position = ToUnity(plane.Origin - anchor.Origin, anchor);
            // Only the position is scaled by this; the axes are unit directions.
            double m = MetersPerUnit();
            var right = ToUnity(plane.XAxis, anchor);
            var forward = ToUnity(plane.YAxis, anchor);
            var up = ToUnity(plane.ZAxis, anchor);

            // Unity's Euler order: Z, then X, then Y. Looking straight up or down, roll folds into yaw.
            bool gimbal = Math.Abs(forward.y) > 1 - 1e-9;
            // The clamp keeps Asin defined when rounding pushes forward.y just past ±1.
            double x = Math.Asin(Math.Max(-1, Math.Min(1, -forward.y)));
            double y = gimbal ? Math.Atan2(-right.z, right.x) : Math.Atan2(forward.x, forward.z);
            double z = gimbal ? 0 : Math.Atan2(right.y, up.y);
            double deg = 180.0 / Math.PI;
            return (new Vector3(position.x * m, position.y * m, position.z * m), new Vector3(x * deg, y * deg, z * deg));
        }

        // Components in the anchor's frame, then Rhino (x, y, z) → Unity (x, z, y).
        private static Vector3 ToUnity(Vector3d v, Plane anchor)
            => new Vector3(v * anchor.XAxis, v * anchor.ZAxis, v * anchor.YAxis);

        private static double MetersPerUnit()
        {
            var doc = RhinoDoc.ActiveDoc;
            // With no open document, model units are taken as millimetres.
            if (doc is null) return 0.001;
            if (doc.ModelUnitSystem == UnitSystem.Centimeters) return 0.01;
            if (doc.ModelUnitSystem == UnitSystem.Meters) return 1.0;
            // Every other unit goes through RhinoMath; for example, inches give 0.0254.
            return RhinoMath.UnitScale(doc.ModelUnitSystem, UnitSystem.Meters);
        }
    }
}
