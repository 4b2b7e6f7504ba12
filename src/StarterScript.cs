/*
 * Loads the mainDesktop scene in the background and holds it back until a fade is done. StartPlay
 * shows blackScreen and starts the loading coroutine. Once loading reaches 0.9, the coroutine
 * plays blackScreen's TweenAlpha, or calls FinishedTween directly if there is no blackScreen.
 * FinishedTween then waits one second before StartFinalScreen lets the scene activate.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

public class StarterScript : MonoBehaviour
{
    public UILabel txt;
    public UI2DSprite front;
    private AsyncOperation asyncLoad;
    public GameObject blackScreen;

    public void Init()
    {
        StartPlay();
    }

    public void StartPlay()
    {
        if (blackScreen != null)
        {
            blackScreen.SetActive(true);
        }

        StartCoroutine(LoadYourAsyncScene());
    }

    IEnumerator LoadYourAsyncScene()
    {
        // Waiting one frame lets the activated blackScreen render before loading begins.
        yield return null;
        
        asyncLoad = SceneManager.LoadSceneAsync("mainDesktop");
        // With activation off, Unity halts progress at 0.9 and isDone stays false until activation
        // is allowed, which is why the loop tests progress rather than isDone.
        asyncLoad.allowSceneActivation = false;
        Debug.Log("Start loading...");
        txt.text = Localization.Get("Loading");
        
        Debug.Log("starting load");

        // Keeps the fade from starting more than once while the loop keeps polling every frame
        // until the scene activates.
        bool isLaunched = false;

        yield return new WaitForSecondsRealtime(1);
        // Wait until the asynchronous scene fully loads
        while (!asyncLoad.isDone)
        {
            if (asyncLoad.progress >= 0.9f && !isLaunched)
            {
                isLaunched = true;
                
                Debug.Log("Finished load");
                if (blackScreen!=null)
                {
                    Debug.Log("Starting final tween");
                    blackScreen.GetComponent<TweenAlpha>().PlayForward();
                    blackScreen.GetComponent<TweenAlpha>().ResetToBeginning();
                }
                else
                {
                    FinishedTween();
                }

                Debug.Log("Loading complete!");
            } 
            
            yield return null;
        }
    }


    public void FinishedTween()
    {
        // Invoke calls by name, so the string must match StartFinalScreen exactly.
        Invoke("StartFinalScreen", 1f);
    }

    void StartFinalScreen()
    {
        asyncLoad.allowSceneActivation = true;
    }
}
