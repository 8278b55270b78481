// Stand-in for the Unity engine (UnityEngine.CoreModule): the running application.
namespace UnityEngine
{
    public static class Application
    {
        /// <summary>Running without graphics (the host's --server); set by the host at start.</summary>
        public static bool isBatchMode { get; set; }
    }
}
