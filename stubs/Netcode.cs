// Stand-in for Unity Netcode for GameObjects (Unity.Netcode), not the real Netcode: one machine,
// no network; a reference just holds the behaviour.
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkBehaviour : MonoBehaviour { }

    public struct NetworkBehaviourReference
    {
        readonly NetworkBehaviour _value;
        public NetworkBehaviourReference(NetworkBehaviour networkBehaviour) { _value = networkBehaviour; }
        public bool TryGet<T>(out T value) where T : NetworkBehaviour
        {
            value = _value as T;
            return value != null;
        }
    }
}
