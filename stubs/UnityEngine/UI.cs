// Stand-in for Unity UI (UnityEngine.UI): the plugin only imports the namespace, so it holds one empty type.
namespace UnityEngine.UI
{
    public static class UIStandIn { }
}
