// Stand-in for the Unity engine: UnityEngine.Animator; stores parameters (its own and the controller's) and the state last played (Play, or a trigger naming a state), whose clip and tag come from the controller and which ends with its clip unless it loops; nothing is animated.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Animator : Behaviour
    {
        readonly Dictionary<int, object> values = new Dictionary<int, object>();
        // The controller's parameters: a clone (Instantiate) has the same ones, at their defaults (values are not copied).
        List<AnimatorControllerParameter> declared = new List<AnimatorControllerParameter>();
        string stateName = "";
        double stateStart;
        public float speed { get; set; } = 1f;
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public AnimatorControllerParameter[] parameters => runtimeAnimatorController == null ? declared.ToArray() : declared.Concat(runtimeAnimatorController.Parameters).ToArray();
        /// <summary>
        /// A simple polynomial hash, so its values do not match Unity's own StringToHash results.
        /// </summary>
        public static int StringToHash(string name) { unchecked { int h = 17; foreach (char c in name ?? "") h = h * 31 + c; return h; } }

        void Set(string name, int id, object v, AnimatorControllerParameterType type)
        {
            values[id] = v;
            if (name != null && !declared.Exists(p => p.nameHash == id)) declared.Add(new AnimatorControllerParameter { name = name, type = type });
        }
        public void SetBool(string name, bool v) => Set(name, StringToHash(name), v, AnimatorControllerParameterType.Bool);
        public void SetBool(int id, bool v) => Set(null, id, v, AnimatorControllerParameterType.Bool);
        public bool GetBool(string name) => GetBool(StringToHash(name));
        public bool GetBool(int id) => values.TryGetValue(id, out var v) && v is bool b && b;
        public void SetFloat(string name, float v) => Set(name, StringToHash(name), v, AnimatorControllerParameterType.Float);
        public void SetFloat(int id, float v) => Set(null, id, v, AnimatorControllerParameterType.Float);
        public float GetFloat(string name) => GetFloat(StringToHash(name));
        public float GetFloat(int id) => values.TryGetValue(id, out var v) && v is float f ? f : 0f;
        public void SetInteger(string name, int v) => Set(name, StringToHash(name), v, AnimatorControllerParameterType.Int);
        public void SetInteger(int id, int v) => Set(null, id, v, AnimatorControllerParameterType.Int);
        public int GetInteger(string name) => GetInteger(StringToHash(name));
        public int GetInteger(int id) => values.TryGetValue(id, out var v) && v is int i ? i : 0;
        /// <summary>
        /// A trigger whose name matches a clip plays that clip at once; Unity moves between states
        /// only through the controller's transitions.
        /// </summary>
        public void SetTrigger(string name) { Set(name, StringToHash(name), true, AnimatorControllerParameterType.Trigger); if (runtimeAnimatorController != null && runtimeAnimatorController.animationClips.Any(c => c != null && c.name == name)) Play(name); }
        public void SetTrigger(int id) => Set(null, id, true, AnimatorControllerParameterType.Trigger);
        public void ResetTrigger(string name) => values.Remove(StringToHash(name));
        public void ResetTrigger(int id) => values.Remove(id);

        /// <summary>
        /// The layer argument is ignored, as there is one state for the whole Animator; Unity keeps
        /// a state per layer.
        /// </summary>
        public void Play(string stateName, int layer = 0, float normalizedTime = 0f)
        {
            this.stateName = stateName ?? "";
            stateStart = Time.timeAsDouble;
            var clip = Clip();
            stateStart -= normalizedTime * (clip != null ? clip.length : 1f);
        }
        AnimationClip Clip()
        {
            if (runtimeAnimatorController == null) return null;
            foreach (var c in runtimeAnimatorController.animationClips)
                if (c != null && c.name == stateName) { if (!c.isLooping && (Time.timeAsDouble - stateStart) * speed >= c.length) { stateName = ""; return null; } return c; }
            return null;
        }
        /// <summary>
        /// Always false here, and GetNextAnimatorStateInfo is always empty; Unity reports blends
        /// between states.
        /// </summary>
        public bool IsInTransition(int layerIndex) => false;
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            var clip = Clip();
            float length = clip != null && clip.length > 0f ? clip.length : 1f;
            string tag = runtimeAnimatorController != null && runtimeAnimatorController.StateTags.TryGetValue(stateName, out var t) ? t : "";
            return new AnimatorStateInfo(StringToHash(stateName), StringToHash(tag), length, (float)((Time.timeAsDouble - stateStart) * speed / length), speed);
        }
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) => default;
        public AnimatorClipInfo[] GetCurrentAnimatorClipInfo(int layerIndex) { var l = new List<AnimatorClipInfo>(); GetCurrentAnimatorClipInfo(layerIndex, l); return l.ToArray(); }
        public void GetCurrentAnimatorClipInfo(int layerIndex, List<AnimatorClipInfo> clips) { clips.Clear(); var c = Clip(); if (c != null) clips.Add(new AnimatorClipInfo(c, 1f)); }
        public AnimatorClipInfo[] GetNextAnimatorClipInfo(int layerIndex) => new AnimatorClipInfo[0];
        public void GetNextAnimatorClipInfo(int layerIndex, List<AnimatorClipInfo> clips) => clips.Clear();
    }
}
