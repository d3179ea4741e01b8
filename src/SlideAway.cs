using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Mirror;

/// <summary>
/// Toggles the panel between its start position and a mostly hidden position to the left.
/// </summary>
public class SlideAway : MonoBehaviour
{
    // button
    [SerializeField] private Button slideButton;

    // whether the ui is opened
    public bool open = true;

    // transform
    private RectTransform trans;

    // start pos
    private Vector2 startPos;

    // coroutine
    private Coroutine slideRoutine;

    // arrow image to reverse
    [SerializeField] private Image arrowImage;

    // slide vel
    private Vector2 slideVel;

    // start
    private void Start()
    {
        // grab rect transform
        trans = GetComponent<RectTransform>();

        // add button listener to toggle slide
        slideButton.onClick.AddListener(() => { Slide(); });

        // store start position
        startPos = trans.anchoredPosition;
    }

    // toggle slide
    public void Slide()
    {
        // stop slide routine if running
        Extensions.StopCoroutineIfRunning(slideRoutine, this);

        // start slide routine
        slideRoutine = StartCoroutine(ToggleSlide());
    }

    // toggle slide ienum
    private IEnumerator ToggleSlide()
    {
        // get end position based on state
        Vector2 endPosition;
        // Leaves 10 units showing. For example, width 200 gives x = -190.
        if (open)
            endPosition = new Vector2(-trans.sizeDelta.x + 10, trans.anchoredPosition.y);
        else
            endPosition = startPos;
        // The state flips before moving. Slide stops the previous routine, so a click mid-slide
        // reverses from the current position.
        open = !open;

        // call slide handler
        OnSlide(open);

        // flip arrow based on state
        arrowImage.transform.localScale = new Vector3(open ? -1 : 1, 1, 1);

        // transition unti we arent close to endposition
        while (Vector2.Distance(trans.anchoredPosition, endPosition) > 0.01f)
        {
            // Eases over roughly 0.2 seconds and stops within 0.01 units of the target.
            trans.anchoredPosition = Vector2.SmoothDamp(trans.anchoredPosition, endPosition, ref slideVel, .2f);
            yield return null;
        }
    }

    // toggling off the slide, sets state
    public virtual void OnSlide(bool state)
    {
        
    }
}
