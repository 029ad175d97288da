using UnityEngine;

namespace TowerTime.Client
{
    /// <summary>
    /// Desktop builds have no OS gesture that ends the app, so Escape in a tower quits: the tower
    /// is saved through SaveManager first, then the app closes. Phones leave quitting to the OS;
    /// SaveManager already saves there on pause and focus loss.
    /// </summary>
    public sealed class DesktopQuit : MonoBehaviour
    {
        public static bool IsDesktop =>
            Application.platform == RuntimePlatform.WindowsPlayer
            || Application.platform == RuntimePlatform.OSXPlayer
            || Application.platform == RuntimePlatform.LinuxPlayer;

        Bootstrap _boot;
        SaveManager _saves;

        public void Init(Bootstrap boot, SaveManager saves)
        {
            _boot = boot;
            _saves = saves;
        }

        void Update()
        {
            if (_boot == null || !_boot.IsPlaying || !Input.GetKeyDown(KeyCode.Escape)) return;
            // A lifecycle save, like the one on wantsToQuit: silent, and skipped when Auto-Save is
            // off ("saves ... when you leave") or during a visit (SaveManager.Suspended). Quit then
            // raises wantsToQuit, whose save finds the same tick and writes nothing twice.
            if (_saves != null) _saves.AutoSave(isLifecycle: true);
            Application.Quit();
        }
    }
}
