/*
 * Shows long legal text in an NGUI label inside a scroll view, re-wrapping it and, when it is too
 * long, cutting it into overlapping pages that are swapped in as the view scrolls. Setting text
 * only marks the component dirty. The next Update rebuilds the wrapped paragraphs and pages,
 * resets the scroll view, and then picks a page from the scroll position every frame. Each page is
 * padded with blank lines above and below so that its content sits at the same height it would
 * have in the full text. Clicking a link in the label opens the parental overlay for that URL.
 */
using UnityEngine;
using System.Collections.Generic;
using System;
using System.Text;

[RequireComponent(typeof(UILabel))]
public class LegaleseText : MonoBehaviour
{
    /// <summary>
    /// Compared against the character total of the wrapped text, including the added line breaks
    /// and indent spaces. Above this limit the text is split into pages.
    /// </summary>
    public int maxCharsForSimpleRender = 2000;
    /// <summary>
    /// A line breaks only at the first space after the count passes this value, so wrapped lines
    /// can run longer.
    /// </summary>
    public int maxCharsInLine = 40;

    /// <summary>
    /// One source line after wrapping. numLines is its countLines result and is used for page
    /// offsets.
    /// </summary>
    private struct Paragraph
    {
        public string text;
        public int numLines;

        public Paragraph(string text, int numLines)
        {
            this.text = text;
            this.numLines = numLines;
        }
    }

    /// <summary>
    /// Null while the whole text fits in the label. Otherwise it holds one fewer page than the
    /// number of sections it was built from.
    /// </summary>
    private string[] mPages;
    /// <summary>
    /// Set only when the value actually changes. Setting an empty string on a fresh component
    /// therefore triggers no refresh.
    /// </summary>
    private bool mDirty;
    private string mOriginalText = string.Empty;

    private UILabel mTextLabel;
    private UnityEngine.BoxCollider mTextLabelCollider;

    private UIScrollView mScrollView;

    public string text
    {
        get { return mOriginalText; }
        set
        {
            if (value != mOriginalText)
            {
                mOriginalText = value;
                mDirty = true;
            }
        }
    }

    /// <summary>
    /// Asks the label for a URL under the last NGUI raycast hit. If there is one, it is handed to
    /// ParentalGateCtrl before the overlay opens.
    /// </summary>
    void OnClick()
    {
        UILabel lbl = GetComponent<UILabel>();
        string url = lbl.GetUrlAtPosition(UICamera.lastHit.point);

        if (!string.IsNullOrEmpty(url))
        {
            ParentalGateCtrl.endpoint = url;
            NavCtrl.Get().overlay("parental");
        }
    }

    /// <summary>
    /// Runs every frame. It maps the scroll view's local y against the collider's height to choose
    /// which page string the label shows.
    /// </summary>
    void UpdateVisibleText()
    {
        if (mPages != null)
        {
            // Equals the section count, because createPages builds one page fewer than the
            // sections.
            int numPages = mPages.Length + 1;

            float visibleHeight = mTextLabelCollider.size.y;

            float scrollViewPosY = mScrollView.gameObject.transform.localPosition.y;

            float centerPos = scrollViewPosY + (visibleHeight / 2.0f);

            // Example with two pages (numPages 3) and a height of 100: at y 0, centerPos is 50,
            // pageVal is 0.5 - 0.167 = 0.333, and 0.333 times 3 gives index 1. At y -50, pageVal
            // clamps to 0 and gives page 0.
            float pageVal = Mathf.Clamp01((centerPos / visibleHeight) - (1 / (numPages * 2.0f)));

            int pageIndex = (int)Mathf.Min((pageVal * numPages), mPages.Length - 1);

            string visibleText = mPages[pageIndex];
            mTextLabel.text = visibleText;
        }
    }

    /// <summary>
    /// The rebuild must come before the visible-page update, so that UpdateVisibleText never reads
    /// pages or components that are not yet set.
    /// </summary>
    void Update()
    {
        if (mDirty)
        {
            RefreshText();
            // The label content has changed size, so the scroll view's position is reset.
            mScrollView.ResetPosition();
            mDirty = false;
        }

        UpdateVisibleText();
    }
    
    /// <summary>
    /// Rebuilds the wrapped text. Short text goes into the label whole. Longer text becomes pages,
    /// and the first page is shown.
    /// </summary>
    void RefreshText()
    {
        // Components are cached on first use. The same object must also carry a BoxCollider and a
        // UIDragScrollView.
        if (mTextLabel == null)
        {
            mTextLabel = GetComponent<UILabel>();
            mTextLabelCollider = GetComponent<UnityEngine.BoxCollider>();
            mScrollView = GetComponent<UIDragScrollView>().scrollView;
        }

        if (!string.IsNullOrEmpty(mOriginalText))
        {
            Paragraph[] paragraphs = getParagraphs(mOriginalText, this.maxCharsInLine);

            mPages = null;

            int totalChars = 0;
            foreach (Paragraph p in paragraphs)
            {
                totalChars += p.text.Length;
            }

            if (totalChars <= this.maxCharsForSimpleRender)
            {
                mPages = null;
                StringBuilder fullText = new StringBuilder();
                foreach (Paragraph p in paragraphs)
                {
                    fullText.Append(p.text);
                }

                mTextLabel.text = fullText.ToString();
            }
            else
            {
                // At least three sections, so createPages always returns at least two pages. For
                // example, 4500 characters with a limit of 2000 gives ceil(2.25) = 3.
                int num_pages = Math.Max((Mathf.CeilToInt((float)totalChars / (float)maxCharsForSimpleRender)), 3);
                mPages = createPages(paragraphs, num_pages, maxCharsInLine);

                mTextLabel.text = mPages[0];
                UpdateVisibleText();                
            }
        }
        else
        {
            mPages = null;
            mTextLabel.text = string.Empty;
        }
    }

    /// <summary>
    /// Splits on line breaks after turning CRLF into LF, so a lone CR also splits. Each piece gets
    /// two newlines, which leaves a blank line between paragraphs, and is then wrapped.
    /// </summary>
    static Paragraph[] getParagraphs(string text, int maxCharsPerLine)
    {
        var paragraphs = new List<Paragraph>();
        string[] lines = text.Replace("\r\n", "\n").Split(new char[] { '\n', '\r' });

        foreach (string line in lines)
        {
            string formatLine = line + "\n\n";

            string formattedLegaleseText = getLegaleseFormattedText(formatLine, maxCharsPerLine);
            paragraphs.Add(new Paragraph(formattedLegaleseText, countLines(formattedLegaleseText)));
        }

        return paragraphs.ToArray();
    }

    /// <summary>
    /// Each page spans two sections starting at successive section offsets, so neighbouring pages
    /// overlap by one section. Example: 100 lines in 3 sections gives 34 lines per section, a
    /// padded total of 102, and pages at offsets 0 and 34, each covering 68 lines.
    /// </summary>
    static string[] createPages(Paragraph[] paragraphs, int numSections, int maxCharsPerLine)
    {
        int totalLines = countLines(paragraphs);

        int numSectionLines = Mathf.CeilToInt((float)totalLines / numSections);

        // Rounded up to whole sections so that every page is padded to the same line count.
        totalLines = numSectionLines * numSections;

		var pages = new List<string>();
        for (int i = 0; i < numSections - 1; i++)
        {
            int lineOffset = i * numSectionLines;
            int sectionLines = numSectionLines * 2;
            
            pages.Add(createPage(paragraphs, lineOffset, sectionLines, totalLines, maxCharsPerLine));
        }

        return pages.ToArray();
    }

    /// <summary>
    /// Finds the paragraph holding lineOffset, then adds following paragraphs until at least
    /// numPageLines lines from the offset are covered. Whole paragraphs are always kept, so a page
    /// can start above the offset.
    /// </summary>
    static string createPage(Paragraph[] paragraphs, int lineOffset, int numPageLines, int totalLines, int maxCharsPerLine)
    {
        int startParagraphIndex = 0;

        int runningLines = 0;
        for (int j = 0; j < paragraphs.Length; j++)
        {
            // If the loop ends without a match, runningLines holds every line before that
            // paragraph and is used as the top padding.
            if (lineOffset >= runningLines && lineOffset < (runningLines + paragraphs[j].numLines))
            {
                startParagraphIndex = j;
                break;
            }
            runningLines += paragraphs[j].numLines;
        }

        int pageUsed = paragraphs[startParagraphIndex].numLines;
        int sectionTally = runningLines + paragraphs[startParagraphIndex].numLines - lineOffset;
        int lastParagraphIndex = paragraphs.Length - 1;
        for (int j = startParagraphIndex + 1; j < paragraphs.Length; j++)
        {
            pageUsed += paragraphs[j].numLines;
            sectionTally += paragraphs[j].numLines;
            if (sectionTally >= numPageLines)
            {
                lastParagraphIndex = j;
                break;
            }
        }

        StringBuilder sb = new StringBuilder();
        // When the page reaches the last paragraph, the line of maxCharsPerLine bold O characters
        // goes at the top and a single dot goes at the bottom. Otherwise the two are swapped.
        bool canAppendHeader = (lastParagraphIndex == (paragraphs.Length - 1));

        // The top filler takes runningLines lines, which keeps the content at its position in the
        // full text.
        if (runningLines > 0)
        {
            if(canAppendHeader)
            {
                sb.Append("[b]");
                sb.Append('O', maxCharsPerLine);
                sb.Append("[/b]");
            }
            else
            {
                sb.Append('.');
            }

            if (runningLines > 1)
            {
                sb.Append('\n', runningLines - 1);
            }
        }

        for (int i = startParagraphIndex; i <= lastParagraphIndex; i++)
        {
            sb.Append(paragraphs[i].text);
        }

        // The bottom filler tops the page up to the padded total, so every page has about the same
        // height.
        int remainingLines = totalLines - (runningLines + pageUsed);
        if (remainingLines > 0)
        {
            if (remainingLines > 1)
            {
                sb.Append('\n', remainingLines - 1);
            }

            if (canAppendHeader)
            {
                sb.Append('.');
            }
            else
            {
                sb.Append("[b]");
                sb.Append('O', maxCharsPerLine);
                sb.Append("[/b]");
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// Counts one line plus each CR or LF except one in the last position. For example, "abc\n\n"
    /// counts 2, and an empty string counts 0.
    /// </summary>
    static int countLines(string text)
    {
        if (text.Length == 0)
            return 0;

        int lines = 1;
        for(int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if(c == '\n' || c == '\r')
            {
                //Skip last char if empty line
                if (i < text.Length - 1)
                {
                    lines++;
                }
            }
        }

        return lines;
    }

    static int countLines(Paragraph[] paragraphs)
    {
        int total = 0;

        foreach(var paragraph in paragraphs)
        {
            total += paragraph.numLines;
        }

        return total;
    }

    /// <summary>
    /// Wraps one paragraph at spaces. Leading spaces and bullets are measured as padding and
    /// repeated as spaces after each break, which gives a hanging indent.
    /// </summary>
    static string getLegaleseFormattedText(string text, int maxCharsPerLine)
    {
        StringBuilder sb = new StringBuilder();
       
        // Count leading spaces and bullets used as padding
        int paddingLength = 0;

        foreach (char c in text)
        {
            if (c != ' ' && c != '•')
                break;

            ++paddingLength;
        }
        
        // Rebuild the string
        int charCount = 0;
        bool didBreakWord = false;
        int i = 0;
        for (int k = 0; k < text.Length; k++)
        {
            // i marks the end of any NGUI markup symbol. Characters with k below i lie inside a
            // symbol and do not add to the line length.
            i = Math.Max(i, k);
            NGUIText.ParseSymbol(text, ref i);
            char c = text[k];

            // Only process hard space padding at the beginning of a line
            if (didBreakWord)
            {
                if(paddingLength > 0)
                {
                      sb.Append(' ', paddingLength);                    
                }
                charCount = paddingLength;
                didBreakWord = false;
            }

            // The space that triggers a break is replaced by the newline, and the count restarts
            // at the padding length.
            bool needsWordBreak = ((charCount > maxCharsPerLine) && (c == ' '));

            if (needsWordBreak)
            {
                sb.Append('\n');
                didBreakWord = true;
                charCount = 0;                
            }                        
            else
            {
                // Do not increment character count if it two hex chars (i.e. "[FFFFFF]" is a single symbol)
                sb.Append(c);
                if (k >= i)
                {
                    charCount++;
                }  
            }                
        }

        return sb.ToString();
    }
}
