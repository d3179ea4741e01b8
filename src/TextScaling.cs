/*
 * Fits the window to its name and description text: width comes from the longest word, height from
 * the description's line count. Start caches the transform that ResizeWindow needs, so it must run
 * first.
 */
using UnityEngine;
using TMPro;
using System.Text.RegularExpressions;

public class TextScaling : MonoBehaviour
{
    [SerializeField]
    private TextMeshProUGUI itemName;
    [SerializeField]
    private TextMeshProUGUI itemDesc;
    private RectTransform thisTransform;
    public int charWidth = 7;
    public float lineHeight = 10;
    public int minWidth;
    public int minHeight;
    public int extraYHeight = 40;
    private void Start()
    {
        thisTransform = GetComponent<RectTransform>();
    }
    public void ResizeWindow()
    {
        int longestItemNameWord = 0;
        // The lazy pattern removes rich-text tags such as <b> so they don't count as characters.
        string[] splitItemNames = Regex.Replace(itemName.text, "<.*?>",
                                                System.String.Empty).Split(' ');
        foreach (string s in splitItemNames)
        {
            if (s.Length > longestItemNameWord)
            {
                longestItemNameWord = s.Length;
            }
        }
        int longestItemDescWord = 0;
        int NumberOfLines = 0;
        string[] splitItemDescLines = Regex.Replace(itemDesc.text, "<.*?>",
                                                System.String.Empty).Split('\n');
        // Rejoins the lines with spaces so that words are measured across every description line.
        foreach (string s in string.Join(" ", splitItemDescLines).Split(' '))
        {
            if (s.Length > longestItemDescWord)
            {
                longestItemDescWord = s.Length;
            }
        }
        // Counts one line more than the description has: 3 lines gives 4, times lineHeight 10 is
        // 40, plus extraYHeight 40 gives 80.
        NumberOfLines += splitItemDescLines.Length + 1;
        
        int height = (int)(NumberOfLines * lineHeight);
        print(NumberOfLines);
        print(height);
        int width = Mathf.Max(longestItemNameWord, longestItemDescWord);
        // A longest word of 9 characters at charWidth 7 gives 63, which is then raised to minWidth
        // if smaller.
        width *= charWidth;
        width = Mathf.Max(width,minWidth);
        int finHeight = Mathf.Max(minHeight, height+extraYHeight);
        thisTransform.sizeDelta = new Vector2(width, finHeight);
    }
}
