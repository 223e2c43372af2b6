/*
 * Defines animation message payloads: a ROSMessage wrapper carries one AnimationMsg, which holds
 * an array of AnimKeyframeMsg entries along with string settings and optional pivot data. Both
 * payload classes pair their fields with a constant message type name.
 */
using static BravovioLibs.MessageTypes.BuiltInMsg;

namespace BravovioLibs.MessageTypes
{
    public class ROSMessageAnimation : ROSMessage
    {
        public AnimationMsg msg { get; set; }
    }
    public class AnimKeyframeMsg
    {
        public const string k_RosMessageName = "bravovio_package/AnimKeyframe";
        public float time_from_start { get; set; }
        public Vector3 position { get; set; }
        public Vector3 rotation_euler { get; set; }
        public Vector3 scale { get; set; }

        /// <summary>
        /// The defaults give a keyframe at time zero with scale (1, 1, 1), so an unset scale acts
        /// as the identity rather than collapsing to zero.
        /// </summary>
        public AnimKeyframeMsg()
        {
            time_from_start = 0.0f;
            position = new Vector3();
            rotation_euler = new Vector3();
            scale = new Vector3(1, 1, 1);
        }

        /// <summary>
        /// Each argument is assigned directly, so none of the parameterless constructor's defaults
        /// apply here.
        /// </summary>
        public AnimKeyframeMsg(float time, Vector3 position, Vector3 rotationEuler, Vector3 scale)
        {
            this.time_from_start = time;
            this.position = position;
            this.rotation_euler = rotationEuler;
            this.scale = scale;
        }
    }

    public class AnimationMsg
    {
        public const string k_RosMessageName = "bravovio_package/Animation";

        public string operation { get; set; }
        public string name { get; set; }
        public string target_name { get; set; }
        public string anchor_type { get; set; }
        public string anchor_name { get; set; }
        public AnimKeyframeMsg[] keyframes { get; set; }
        public string loop_mode { get; set; }
        public string easing { get; set; }
        public string complete_signal { get; set; }
        public bool has_pivot { get; set; }
        public Vector3 pivot_position { get; set; }
        public Vector3 pivot_rotation_euler { get; set; }

        /// <summary>
        /// Every string starts as "" and keyframes starts as an empty array, so a newly built
        /// message has no null members.
        /// </summary>
        public AnimationMsg()
        {
            operation = "";
            name = "";
            target_name = "";
            anchor_type = "";
            anchor_name = "";
            keyframes = new AnimKeyframeMsg[] { };
            loop_mode = "";
            easing = "";
            complete_signal = "";
            has_pivot = false;
            pivot_position = new Vector3();
            pivot_rotation_euler = new Vector3();
        }
    }
}
