using UnityEngine;

public static class Extensions
{
	//Checks if a Coroutine is being run. If it is, it stops it. If not, it does nothing.
	public static void StopCoroutineIfRunning(this Coroutine cr, MonoBehaviour caller)
	{
		// Null means the coroutine was never started. The caller must be the MonoBehaviour that
		// started it.
		if (cr != null)
		{
			caller.StopCoroutine(cr);
		}
	}
}
