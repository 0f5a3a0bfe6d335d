/*
 * Per-node states: OK, still loading, or disconnected.
 */
namespace CALVATOR.ViewModels
{
    public enum NodeState
    {
        NodeOK,
        NodeLoading,
        NodeDisconnected
    }
}
