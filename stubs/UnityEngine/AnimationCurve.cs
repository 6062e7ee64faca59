// Stand-in for the Unity engine: UnityEngine.AnimationCurve, evaluated by straight lines between its keys.
namespace UnityEngine
{
    public class AnimationCurve
    {
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys ?? new Keyframe[0]; }
        public Keyframe[] keys { get; set; }
        /// <summary>
        /// Straight lines between keys, ignoring tangents; Unity evaluates curved segments shaped
        /// by each key's tangents.
        /// </summary>
        public float Evaluate(float time)
        {
            if (keys.Length == 0) return 0f;
            if (time <= keys[0].time) return keys[0].value;
            for (int i = 1; i < keys.Length; i++)
                if (time <= keys[i].time)
                {
                    var a = keys[i - 1]; var b = keys[i];
                    return b.time > a.time ? Mathf.Lerp(a.value, b.value, (time - a.time) / (b.time - a.time)) : b.value;
                }
            return keys[keys.Length - 1].value;
        }
        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd) => new AnimationCurve(new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd));
    }
}
