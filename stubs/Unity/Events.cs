// Stand-in for UnityEngine.Events (the engine can't be had here): only what the plug-in calls.
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    public partial class UnityEvent
    {
        private readonly List<UnityAction> listeners = new List<UnityAction>();

        public void AddListener(UnityAction call) => listeners.Add(call);

        public void Invoke()
        {
            foreach (UnityAction a in listeners.ToArray()) a();
        }

        /// <summary>The copy an Instantiate makes: listeners on objects of the copied prefab call their copies.</summary>
        internal UnityEvent CloneRemapped(System.Func<object, object> remap)
        {
            var copy = new UnityEvent();
            foreach (UnityAction a in listeners)
            {
                object target = a.Target is Object ? remap(a.Target) : a.Target;
                copy.listeners.Add(ReferenceEquals(target, a.Target) ? a
                    : (UnityAction)System.Delegate.CreateDelegate(typeof(UnityAction), target, a.Method));
            }
            return copy;
        }
    }
}
