// A UI skin: a style sheet (USS text) and the class that switches it on for a surface's root.
public class UiSkin {
	public readonly string name;
	public readonly string styleSheet;
	public string className => "skin-" + name.ToLowerInvariant();

	public UiSkin(string name, string styleSheet) {
		this.name = name;
		this.styleSheet = styleSheet;
	}
}
