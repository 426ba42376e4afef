/*
 * Shows which research a locked craft needs; SetResearch writes the enum name, e.g. "Requires
 * research: Alchemy".
 */
using UnityEngine.UIElements;

// "Requires research: X", shown while a craft is locked.
public class ResearchRequiredElement : VisualElement
{
    readonly Label _label;

    public ResearchRequiredElement()
    {
        AddToClassList("research-required");
        _label = new Label { name = "research-required" };
        _label.AddToClassList("hudtext");
        Add(_label);
    }

    public void SetVisible(bool visible)
    {
        // Toggles display rather than removing the element; None also takes it out of layout.
        style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
    }

    public void SetResearch(ResearchId research)
    {
        _label.text = $"Requires research: {research}";
    }
}
