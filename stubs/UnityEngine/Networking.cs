// Plain stand-in for the Unity engine's (UNet) networking types that the game's objects carry;
// there is no network here: every object is local and has authority.
namespace UnityEngine.Networking
{
    public struct NetworkHash128
    {
        public string text;
        public static NetworkHash128 Parse(string text) => new NetworkHash128 { text = text };
        public override string ToString() => text ?? "";
    }

    public class NetworkIdentity : MonoBehaviour
    {
        [SerializeField] NetworkHash128 m_AssetId;
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public bool hasAuthority = true;
        public bool isLocalPlayer;
    }
}
