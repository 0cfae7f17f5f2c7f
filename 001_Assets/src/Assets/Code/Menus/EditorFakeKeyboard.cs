/*
 * Plain holder for entered text, initially empty, and a done flag.
 */
using UnityEngine;

public class EditorFakeKeyboard {
	public string text = string.Empty;
	public bool done = false;
}
