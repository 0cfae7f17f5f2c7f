using UnityEngine;
using System.Collections;

public class WaitForWWWToFinishWithTimeOut {

	private bool timedOut;

	public IEnumerator WaitFor(WWW www, float timeOut) {
		
		// Get the current time as a reference
		float timeOfLastProgress = Time.realtimeSinceStartup;
		float lastProgress = 0f;
		timedOut = false;

		// Loop until we get an error or the request completes
		while(!www.isDone && string.IsNullOrEmpty(www.error) && !timedOut) {
			
			// Get the current time and progress
			float timeNow = Time.realtimeSinceStartup;
			float currentProgress = www.progress;
			
			// Has progress been made?
			if (currentProgress == lastProgress) {
				// Compare the recorded time of the last progress event with the current time
				if(timeNow - timeOfLastProgress >= timeOut) {
					// Stop and set the timedOut property
					timedOut = true;
				}
			}
			else {
				// There has been progress
				lastProgress = currentProgress;
				timeOfLastProgress = timeNow;
			}
			
			// Wait before going round the loop again
			yield return null;
		}
	}

	public bool TimedOut() {
		return timedOut;
	}
}
