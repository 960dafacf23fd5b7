/* Stand-in for the Oculus native OVRPlugin library: only the call the app makes.
   The headset runtime is not rebuilt; the flag is kept and the call reports success. */
static int appIgnoreVrFocus;

int ovrp_SetAppIgnoreVrFocus(int value)
{
  appIgnoreVrFocus = value;
  return 1;
}
