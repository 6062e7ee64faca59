// Stand-in for the Unity engine: UnityEngine.Animator; stores parameters and the controller's clips, nothing is animated.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Animator : Behaviour
    {
        readonly Dictionary<int, object> values = new Dictionary<int, object>();
        public float speed { get; set; } = 1f;
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public static int StringToHash(string name) { unchecked { int h = 17; foreach (char c in name ?? "") h = h * 31 + c; return h; } }
        public void SetBool(string name, bool v) => values[StringToHash(name)] = v;
        public void SetBool(int id, bool v) => values[id] = v;
        public bool GetBool(string name) => GetBool(StringToHash(name));
        public bool GetBool(int id) => values.TryGetValue(id, out var v) && v is bool b && b;
        public void SetFloat(string name, float v) => values[StringToHash(name)] = v;
        public void SetFloat(int id, float v) => values[id] = v;
        public float GetFloat(string name) => GetFloat(StringToHash(name));
        public float GetFloat(int id) => values.TryGetValue(id, out var v) && v is float f ? f : 0f;
        public void SetInteger(string name, int v) => values[StringToHash(name)] = v;
        public void SetInteger(int id, int v) => values[id] = v;
        public int GetInteger(string name) => GetInteger(StringToHash(name));
        public int GetInteger(int id) => values.TryGetValue(id, out var v) && v is int i ? i : 0;
        public void SetTrigger(string name) => values[StringToHash(name)] = true;
        public void SetTrigger(int id) => values[id] = true;
        public void ResetTrigger(string name) => values.Remove(StringToHash(name));
        public void ResetTrigger(int id) => values.Remove(id);
    }
}
