/*
 * Reuses the panel slide toggle; its slide callback override does nothing.
 */
using UnityEngine;
using UnityEngine.UI;
using Mirror;
using TMPro;

public class SlideAwayChat : SlideAway
{
    
    public override void OnSlide(bool state)
    {
        
    }
}
