using UnityEngine;

public class FlyCamera : MonoBehaviour {
	public bool isEnabled = true; // disable for native android devices (Oculus, GearVR etc.)
    public float camSens = 0.15f; //How sensitive it with mouse
    public float mainSpeed = 10.0f;
    public float maxShift = 100.0f;
    public float shiftAdd = 25.0f;

    /// <summary>
    /// lastMouse holds the previous mouse position between frames; the first frame's delta is
    /// measured from this starting value.
    /// </summary>
    private Vector3 lastMouse = new Vector3(255, 255, 255); // kind of in the middle of the screen, rather than at the top (play)
    private float totalRun = 1.0f;

    void Update ()
	{
		//Esc key
		if (Input.GetKey (KeyCode.Escape))
		{
			isEnabled = false;
		}
		//Mouse &  buttons
		if (Input.GetMouseButtonDown (0))
		{
			isEnabled = true;
		}
		// disable this camera
		if (!isEnabled)
		{ return; }
 
		// --- mouse rotation
		lastMouse = Input.mousePosition - lastMouse;
		// Horizontal mouse movement turns around Y and vertical movement tilts around X, with
		// vertical inverted.
		lastMouse = new Vector3(-lastMouse.y * camSens, lastMouse.x * camSens, 0);
		lastMouse = new Vector3(transform.eulerAngles.x + lastMouse.x, transform.eulerAngles.y + lastMouse.y, 0);
		transform.eulerAngles = lastMouse;
		lastMouse =  Input.mousePosition;
		// ---

		// --- key movement
		//Mouse  camera angle done.  
 		//Keyboard commands
		Vector3 p = GetBaseInput();
		if (Input.GetKey (KeyCode.LeftShift)){
            totalRun += Time.deltaTime;
            // Holding Shift speeds up over time, and each axis is clamped to ±maxShift.
            p  = p * (totalRun * shiftAdd);
            p.x = Mathf.Clamp(p.x, -maxShift, maxShift);
            p.y = Mathf.Clamp(p.y, -maxShift, maxShift);
            p.z = Mathf.Clamp(p.z, -maxShift, maxShift);
        }
		else{
            // When Shift is released, the boost halves each frame and never drops below 1.
            totalRun = Mathf.Clamp(totalRun * 0.5f, 1f, 1000f);
            p = p * mainSpeed;
        }

        // Scaling by deltaTime keeps movement speed independent of frame rate.
        p = p * Time.deltaTime;
        transform.Translate(p);
		// ---
    }
    
    private Vector3 GetBaseInput()
	{ //returns the basic values, if it's 0 than it's not active.
        Vector3 p_Velocity = new Vector3();
        if (Input.GetKey (KeyCode.W)){
            p_Velocity += new Vector3(0, 0 , 1);
        }
        if (Input.GetKey (KeyCode.S)){
            p_Velocity += new Vector3(0, 0, -1);
        }
        if (Input.GetKey (KeyCode.A)){
            p_Velocity += new Vector3(-1, 0, 0);
        }
        if (Input.GetKey (KeyCode.D)){
            p_Velocity += new Vector3(1, 0, 0);
        }
        return p_Velocity;
    }
}
