// Stand-in for the game's UI classes, which cannot be had here: the game's HUD canvas and its
// overlay camera, each published through a public static "instance" as it wakes. The host builds
// the Canvas, Camera and RenderTexture beside them.
using UnityEngine;

public class HUDCanvas : MonoBehaviour
{
    public static HUDCanvas instance;

    void Awake() { instance = this; }
}

public class CameraOverlay : MonoBehaviour
{
    public static CameraOverlay instance;

    void Awake() { instance = this; }
}
