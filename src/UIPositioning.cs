using System.Collections;
using UnityEngine;

public class UIPositioning : MonoBehaviour
{
	public ApplicationToggles appToggles;
	public Vector3 offset = new Vector3(0f, 0f, 0.85f);

	private GameObject cameraTarget;
	private Vector3 uiPosition;

	void OnEnable ()
	{
		cameraTarget = appToggles.vrMode 
			? appToggles.cameraVR 
			: appToggles.camera2D;

		if (appToggles.vrMode)
		{
			ResetUIPosition();
			// A headset can be put back on with the head turned, so the menu is placed again after
			// it is mounted, while the menu is enabled.
			OVRManager.HMDMounted += OnHMDMounted;
		}
		else
		{
			// Desktop mode puts the menu further away, at 1.85 instead of 0.85 in front of the
			// camera.
			offset = new Vector3(0f, 0f, 1.85f);
			ResetUIPosition();
		}
	}

	void OnDisable ()
	{
		OVRManager.HMDMounted -= OnHMDMounted;
	}

	void OnHMDMounted ()
	{
		// Only subscribed while enabled, so the menu is active and the coroutine can start.
		StartCoroutine(DelayedReset());
	}

	IEnumerator DelayedReset ()
	{
		// Waits briefly so the head pose has settled after mounting before the menu is placed.
		yield return new WaitForSeconds(0.25f);
		ResetUIPosition();
	}

	void Update ()
	{
		if (OVRInput.GetDown(OVRInput.Button.PrimaryThumbstick, OVRInput.Controller.Active)
			|| OVRInput.GetDown(OVRInput.Button.SecondaryThumbstick, OVRInput.Controller.Active)
			|| Input.GetKeyDown(KeyCode.R))
		{
			ResetUIPosition();
		}
	}

	void ResetUIPosition ()
	{
		uiPosition = offset;
		// The offset is applied in the camera's local space, so the menu lands in front of
		// wherever the viewer is looking, not at a fixed world point.
		transform.position = cameraTarget.transform.TransformPoint(uiPosition);
		// Facing the direction from the camera to the menu keeps the menu turned square to the
		// viewer after it moves.
		transform.rotation = Quaternion.LookRotation(transform.position - cameraTarget.transform.position);
		State.Instance.Emit(State.EventKey.recenter, null);
	}
}
