/*
 * Fades every TextMeshPro under this object over 60 frames, setting alpha to 1 - i/60 on frame i
 * so the last frame is at 1/60. Each frame also lowers every text's sorting order by one, and the
 * object destroys itself at the end.
 */
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

public class Indicator : MonoBehaviour
{
    TextMeshPro[] texts;
    // Start is called before the first frame update
    void Start()
    {
        texts = GetComponentsInChildren<TextMeshPro>();
        StartCoroutine(FadeOut());
    }

    IEnumerator FadeOut()
    {
        for(int i = 0; i < 60; i++)
        {
            for (int j = 0; j < texts.Length; j++)
            {
                Color c = texts[j].color;
                c.a = 1f - i / 60f;
                texts[j].color = c;
                texts[j].sortingOrder--;
            }
            
            yield return null;
        }

        Destroy(this.gameObject);
    }
}
