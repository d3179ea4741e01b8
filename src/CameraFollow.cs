/*
 * Drives a third-person camera rig for the local player only, using a hierarchy found at start: a
 * tagged rotator object, its first child as the zoom mount and that child's first child as the
 * camera. Each frame, Update turns the rotator from middle-mouse drags and horizontal input and
 * eases the zoom; LateUpdate then pulls the rotator toward the player.
 */
using Mirror;
using UnityEngine;

public class CameraFollow : NetworkBehaviour
{
    private Transform cameraRotator, cameraLock, camera;
    public AnimationCurve zoomCurve;
    public float zoomLevel;
    private float smoothedZoom;
    public float startAngle, endAngle;
    private float vel, dragVel;
    public float dragSensitivityX;
    private Vector3 lastMouse;
    private Vector3 velocity;

    /// <summary>
    /// The rig references are resolved here, so Update and LateUpdate depend on this having run;
    /// both are also guarded by isLocalPlayer.
    /// </summary>
    public override void OnStartLocalPlayer()
    {
        cameraRotator = GameObject.FindGameObjectWithTag("CameraRotator").transform;
        cameraLock = cameraRotator.GetChild(0);
        camera = cameraLock.GetChild(0);
    }

    // Update is called once per frame
    public void Update()
    {
        if(isLocalPlayer)
        {
            if(Input.GetMouseButton(2))
            {
                // lastMouse is overwritten after every rotation, so diff is the mouse movement
                // since the previous frame.
                Vector2 diff = lastMouse - Input.mousePosition;
                // dragVel is a per-frame yaw in degrees that moves at most 0.5 per frame toward
                // its target. For example, a 20 px rightward move with dragSensitivityX 10 targets
                // 2, which is reached over four frames.
                dragVel = Mathf.MoveTowards(dragVel, -diff.x / dragSensitivityX, 0.5f);
            }
            else
            {
                // The rotation below still runs after the button is released, so the spin winds
                // down to zero instead of stopping at once.
                dragVel = Mathf.MoveTowards(dragVel, 0, 0.5f);
            }

            cameraRotator.transform.Rotate(new Vector3(0, dragVel, 0), Space.Self);
            lastMouse = Input.mousePosition;

            // One scroll notch (delta 1) changes zoom by 0.1, and the clamp keeps the result in
            // 0..1.
            zoomLevel += Input.mouseScrollDelta.y / 10f;
            zoomLevel = Mathf.Clamp01(zoomLevel);

            smoothedZoom = Mathf.SmoothDamp(smoothedZoom, zoomLevel, ref vel, 0.3f);

            // At zoom 0 the mount sits 8.7 high and 6.47 back; at zoom 1 it sits 1.72 high and 7
            // back. The depth follows zoomCurve, and the camera pitch moves from startAngle to
            // endAngle.
            cameraLock.transform.localPosition = new Vector3(0, Mathf.Lerp(8.7f, 1.72f, smoothedZoom), Mathf.Lerp(-6.47f, -7, zoomCurve.Evaluate(smoothedZoom)));
            camera.transform.localRotation = Quaternion.Euler(Mathf.Lerp(startAngle, endAngle, smoothedZoom), 0, 0);

            cameraRotator.transform.Rotate(new Vector3(0, Input.GetAxisRaw("Horizontal"), 0), Space.Self);
        }
    }

    private void LateUpdate()
    {
        if(isLocalPlayer)
        {

            // This runs in LateUpdate, after the player has moved this frame. The 0.05 s smoothing
            // makes the rig trail the player only slightly.
            cameraRotator.transform.position = Vector3.SmoothDamp(cameraRotator.transform.position, transform.position, ref velocity, 0.05f);
        }
    }
}
