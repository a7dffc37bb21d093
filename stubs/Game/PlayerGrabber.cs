// Stand-in for the game's PhysGrabber: the local player grabs what the camera points at while the grab input
// is held, holds the point it grabbed in front of the camera, and lets go or throws it. The velocity it sets on a
// body that uses gravity has one physics step's gravity taken off, so the held object hangs at the hold point.
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class PhysGrabber : MonoBehaviour
{
    public static PhysGrabber instance;
    public PlayerAvatar playerAvatar;
    public bool grabbed;
    PhysGrabObject grabbedPhysGrabObject;
    public float grabRange = 4f, grabStrength = 1f;
    float holdDistance;
    Vector3 grabPoint;
    public readonly TimedOverrides overrides = new TimedOverrides();

    public PhysGrabObject Held => grabbedPhysGrabObject;

    public void OverrideGrabDisable(float time) => overrides.Set("GrabDisable", time);

    // Lets go of the object with that view and keeps away from it for the time given.
    public void OverrideGrabRelease(int photonViewId, float time)
    {
        overrides.Set("GrabRelease", time, photonViewId);
        var view = grabbedPhysGrabObject != null ? grabbedPhysGrabObject.GetComponent<PhotonView>() : null;
        if (view != null && view.ViewID == photonViewId) ReleaseObject();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartGrabbingPhysObject(RaycastHit hit, PhysGrabObject _physGrabObject)
    {
        if (grabbedPhysGrabObject != null && grabbedPhysGrabObject != _physGrabObject) ReleaseObject();
        grabbed = true;
        grabbedPhysGrabObject = _physGrabObject;
        holdDistance = Mathf.Max(1f, hit.distance);
        grabPoint = _physGrabObject.transform.InverseTransformPoint(hit.point);
        if (!_physGrabObject.playerGrabbing.Contains(this)) _physGrabObject.playerGrabbing.Add(this);
        _physGrabObject.grabbed = true;
        _physGrabObject.lastPlayerGrabbing = playerAvatar;
        if (playerAvatar == PlayerAvatar.instance) _physGrabObject.heldByLocalPlayer = true;
    }

    public void ReleaseObject()
    {
        var pgo = grabbedPhysGrabObject;
        grabbed = false;
        grabbedPhysGrabObject = null;
        if (pgo == null) return;
        pgo.playerGrabbing.Remove(this);
        pgo.grabbed = pgo.playerGrabbing.Count > 0;
        if (playerAvatar == PlayerAvatar.instance) pgo.heldByLocalPlayer = false;
    }

    void Update()
    {
        if (this != instance) return;
        Transform cam = CameraAim.Instance.transform;
        bool want = SemiFunc.InputHold(InputKey.Grab) && !overrides.On("GrabDisable") && !playerAvatar.isDisabled;
        if (grabbed && (!want || grabbedPhysGrabObject == null)) ReleaseObject();
        else if (grabbed)
        {
            var rb = grabbedPhysGrabObject.rb;
            if (rb != null) rb.linearVelocity = (cam.position + cam.forward * holdDistance - grabbedPhysGrabObject.transform.TransformPoint(grabPoint)) * 10f * grabStrength
                - (rb.useGravity ? Physics.gravity * Time.fixedDeltaTime : Vector3.zero);
        }
        else if (want)
            foreach (var h in Physics.RaycastAll(cam.position, cam.forward, grabRange, -1, QueryTriggerInteraction.Ignore).OrderBy(h => h.distance))
            {
                if (h.collider.GetComponentInParent<PlayerAvatar>() == playerAvatar) continue;
                var pgo = h.collider.GetComponentInParent<PhysGrabObject>();
                var view = pgo != null ? pgo.GetComponent<PhotonView>() : null;
                if (pgo != null && !(view != null && overrides.On("GrabRelease") && (int)overrides.Args["GrabRelease"][0] == view.ViewID))
                    StartGrabbingPhysObject(h, pgo);
                break;
            }
    }
}
