/*
 * Shows finalButton with its scale tween restarted on each click and hides it five seconds later.
 * A new click restarts that countdown.
 */
using UnityEngine;

public class ConfirmButtonScript : MonoBehaviour
{
    public GameObject finalButton;

    public void ClickedButton()
	{
		CancelInvoke("HideButton");
		finalButton.SetActive(true);
		finalButton.GetComponent<TweenScale>().PlayForward();
		finalButton.GetComponent<TweenScale>().ResetToBeginning();
		Invoke("HideButton", 5f);
	}

	public void HideButton()
	{
		CancelInvoke("HideButton");
		finalButton.SetActive(false);
	}
}
