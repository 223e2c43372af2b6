/*
 * Turns a Rhino-side animation description into an AnimationMsg. Each keyframe's plane and scale
 * go through MsgDataConverter relative to one anchor plane, and an optional pivot is converted
 * against that same plane. SceneAnimationObject picks the anchor plane and hands it to every
 * keyframe, so all keyframes and the pivot share one frame of reference.
 */
using Rhino.Geometry;
using System.Linq;
using BravovioLibs.MessageTypes;

namespace BravovioLibs
{
    public class AnimationKeyframeObject
    {
        public float time { get; set; }
        public Plane plane { get; set; }
        /// <summary>
        /// Defaults to unit scale, so a keyframe that never sets scale passes (1,1,1) to the
        /// converter.
        /// </summary>
        public Vector3d scale { get; set; } = new Vector3d(1, 1, 1);

        public AnimKeyframeMsg GetAnimKeyframeMsg(Plane anchorWorld)
        {
            // Position, Euler rotation and scale come from the plane taken relative to
            // anchorWorld, so the same plane can give different values under different anchors.
            var (pos, eu, sc) = MsgDataConverter.PlaneToUnityKeyframe(plane, anchorWorld, scale);
            return new AnimKeyframeMsg { time_from_start = time, position = pos, rotation_euler = eu, scale = sc };
        }
    }

    public class SceneAnimationObject
    {
        public string operation { get; set; } = "";
        public string name { get; set; } = "";
        public string targetName { get; set; } = "";
        public string anchorType { get; set; } = "world";
        public string anchorName { get; set; } = "";
        public Plane previewAnchor { get; set; } = Plane.WorldXY;
        public AnimationKeyframeObject[] keyframes { get; set; } = new AnimationKeyframeObject[0];
        public Plane? pivot { get; set; }
        public string loopMode { get; set; } = "once";
        public string easing { get; set; } = "linear";
        public string startSignal { get; set; } = "";
        public string stopSignal { get; set; } = "";
        public string completeSignal { get; set; } = "";
        public Mesh previewMesh { get; set; }

        public AnimationMsg GetAnimationMsg()
        {
            string anchor = anchorType ?? "world";
            // World and headset anchors carry no named reference, so anchor_name is empty for
            // them; any other type sends anchorName, or "" if it is null.
            string anchorRef = (anchor == "world" || anchor == "headset") ? "" : (anchorName ?? "");
            // Only "world" uses WorldXY; "headset" and every other type are measured against
            // previewAnchor.
            Plane anchorPlane = anchor == "world" ? Plane.WorldXY : previewAnchor;

            // A null keyframes array gives an empty message array. Sorting by time puts the
            // keyframes in playback order, and because OrderBy is stable, equal times keep their
            // input order.
            var animKeyframeMsgs = (keyframes ?? new AnimationKeyframeObject[0])
                .OrderBy(k => k.time)
                .Select(k => k.GetAnimKeyframeMsg(anchorPlane))
                .ToArray();

            var msg = new AnimationMsg
            {
                operation = operation ?? "",
                name = name ?? "",
                target_name = targetName ?? "",
                anchor_type = anchor,
                anchor_name = anchorRef,
                keyframes = animKeyframeMsgs,
                loop_mode = loopMode ?? "once",
                easing = easing ?? "linear",
                complete_signal = completeSignal ?? "",
            };

            // has_pivot is set only when a pivot exists, and the pivot pose uses the same
            // anchorPlane as the keyframes.
            if (pivot.HasValue)
            {
                var (pivPos, pivEu) = MsgDataConverter.PlaneToUnityPose(pivot.Value, anchorPlane);
                msg.has_pivot = true;
                msg.pivot_position = pivPos;
                msg.pivot_rotation_euler = pivEu;
            }

            return msg;
        }
    }
}
