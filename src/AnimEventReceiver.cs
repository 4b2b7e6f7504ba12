/*
 * Animation event hooks: the completion event lets the desktop core connect again, and Start keeps
 * animator state across disables.
 */
using UnityEngine;
 
 public class AnimEventReceiver : MonoBehaviour {
 
	 void Start () {
		Animator animator = this.GetComponent<Animator>();
		if(animator != null) {
			animator.keepAnimatorControllerStateOnDisable = true;
		}
	 }
 
     public void AnimCompleted() {
         CoreDesktop.canConnect = true;
     }
 
     public void AnimDebug() {
     }
 }
