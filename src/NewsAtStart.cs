namespace KerbalNews
{
    /// <summary>
    /// Sets up the news as soon as the game starts, then removes itself.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.Instantly, true)]
    public sealed class NewsAtStart : UnityEngine.MonoBehaviour
    {
        void Awake()
        {
            // Runs once at start-up; the add-on is then no longer needed.
            News.Setup();
            Destroy(gameObject);
        }
    }
}
