// Stand-in for UnityEngine.Events (UnityEvent, UnityAction) and UnityEngine.Networking (NetworkServer):
// events keep runtime listeners; this process is always the server.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    [Serializable]
    public partial class UnityEvent
    {
        private readonly List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => listeners.Add(call);
        public void RemoveListener(UnityAction call) => listeners.Remove(call);
        public void Invoke()
        {
            foreach (UnityAction call in listeners.ToArray()) call();
        }
    }
}

namespace UnityEngine.Networking
{
    public static partial class NetworkServer
    {
        public static bool active => true;
    }
}
