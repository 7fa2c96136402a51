// Stand-in for the game's cameras, sun and screens: which camera is drawing, the map, the internal
// view, the pause menu and dialogs (set by the host), the interface that onHideUI and onShowUI put
// away and bring back, and the crew portraits' noise picture (a blank placeholder).
using UnityEngine;

public static class MapView
{
    public static bool MapIsEnabled;
}

public static class PlanetariumCamera
{
    public static Camera Camera;
}

public sealed class CameraManager
{
    public enum CameraMode { Flight, Map, IVA, Internal }
    public static CameraManager Instance;
    public CameraMode currentCameraMode = CameraMode.Flight;

    // The map opens in Map mode, and the internal camera draws in the internal views.
    public void SetCameraMode(CameraMode mode)
    {
        currentCameraMode = mode;
        MapView.MapIsEnabled = mode == CameraMode.Map;
        InternalCamera.Instance.GetComponent<Camera>().enabled = mode == CameraMode.IVA || mode == CameraMode.Internal;
    }
}

public sealed class InternalCamera : MonoBehaviour
{
    public static InternalCamera Instance;
}

public sealed class FlightCamera : MonoBehaviour
{
    public static FlightCamera fetch;
    public Camera mainCamera;
}

public sealed class Sun : MonoBehaviour
{
    public static Sun Instance;
    public Light sunLight;
}

public static class PauseMenu
{
    public static bool exists = true, isOpen;
}

public static class PopupDialog
{
    // How many of the game's dialogs are open.
    public static int Open;
    public static bool CheckForOpenDialogs() { return Open > 0; }
}

namespace KSP.UI
{
    public sealed class UIMasterController
    {
        public static UIMasterController Instance;
        public bool IsUIShowing { get; private set; } = true;

        public UIMasterController()
        {
            GameEvents.onHideUI.Add(() => IsUIShowing = false);
            GameEvents.onShowUI.Add(() => IsUIShowing = true);
        }
    }
}

namespace KSP.UI.Dialogs
{
    public static class FlightResultsDialog
    {
        public static bool isDisplaying;
    }
}

namespace KSP.UI.Screens.Flight
{
    public sealed class KerbalPortrait
    {
        public Texture overlayImg;
    }

    public sealed class KerbalPortraitGallery
    {
        public static KerbalPortraitGallery Instance;
        public KerbalPortrait portraitPrefab;
    }
}
