/*
 * Feeds presses on the video time slider to VideoHandler: a press sets sliderSelected so the
 * slider stops following playback, and a release seeks to the slider value and clears
 * sliderSelected 0.1 seconds later.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

public class TimeSliderEvent : MonoBehaviour,IPointerDownHandler, IPointerUpHandler
{
    /// <summary>
    /// Set while deselectTimer is pending, so repeated releases start only one timer.
    /// </summary>
    bool deselecting = false;

    public void OnPointerDown(PointerEventData eventData)
    {
        // A new press stops a pending deselectTimer, so it can't clear the flag under the finger.
        StopAllCoroutines();
        deselecting = false;
        VideoHandler.Instance.sliderSelected = true;
    }

    public void OnPointerUp (PointerEventData eventData)
    {
        // The seek happens on release, while sliderSelected is still true.
        VideoHandler.Instance.setVideoTimeSlider();

        if(!deselecting)
        {
            deselecting = true;
            StartCoroutine(deselectTimer());
        }

    }

    IEnumerator deselectTimer()
    {
        yield return new WaitForSeconds(0.1f);
        VideoHandler.Instance.sliderSelected = false;
        deselecting = false;
    }

}
