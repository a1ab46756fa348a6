// Stand-in for Unity's Application and RuntimePlatform: only the platform that src/ checks.
namespace UnityEngine
{
    public static class Application
    {
        /// <summary>
        /// Plays the macOS player; settable so a test can take the non-Apple branch.
        /// </summary>
        public static RuntimePlatform platform { get; set; } = RuntimePlatform.OSXPlayer;
    }

    public enum RuntimePlatform
    {
        OSXEditor,
        OSXPlayer,
        IPhonePlayer,
        LinuxPlayer
    }
}
