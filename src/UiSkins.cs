/*
 * Keeps one chosen skin and one root per UI surface, and puts the chosen skin's class on that
 * root. A skin may be set before the surface's root exists; SetRoot then applies it. Later,
 * SetSkin and ResetSkin swap the class on the root.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

public static class UiSkins {
	static readonly Dictionary<UiSurface, UiSkin> chosen = new Dictionary<UiSurface, UiSkin>();
	static readonly Dictionary<UiSurface, VisualElement> roots = new Dictionary<UiSurface, VisualElement>();

	// a surface's UI calls this when it builds its root; the chosen skin is applied to it
	public static void SetRoot(UiSurface surface, VisualElement root) {
		roots[surface] = root;
		apply(surface, null, Chosen(surface));
	}

	public static UiSkin Chosen(UiSurface surface) {
		return chosen.TryGetValue(surface, out UiSkin skin) ? skin : null;
	}

	// Resources/UiSkins/<surface>/<name> when the surface has its own, else Resources/UiSkins/<name>
	public static UiSkin Load(UiSurface surface, string name) {
		TextAsset text = Resources.Load<TextAsset>("UiSkins/" + surface + "/" + name);
		// Falls back to the shared folder; the result is null when neither file exists.
		if(text == null) text = Resources.Load<TextAsset>("UiSkins/" + name);
		return text == null ? null : new UiSkin(name, text.text);
	}

	public static void SetSkin(UiSurface surface, UiSkin skin) {
		// apply runs before the new skin is stored, so it still reads the old skin and can remove
		// its class.
		apply(surface, Chosen(surface), skin);
		chosen[surface] = skin;
	}

	public static void ResetSkin(UiSurface surface) {
		apply(surface, Chosen(surface), null);
		chosen.Remove(surface);
	}

	static void apply(UiSurface surface, UiSkin old, UiSkin skin) {
		// With no root yet, only the choice changes, and SetRoot applies it later.
		if(!roots.TryGetValue(surface, out VisualElement root)) return;
		if(old != null) root.RemoveFromClassList(old.className);
		if(skin != null) root.AddToClassList(skin.className);
	}
}
