using UnityEngine;
using UnityEngine.UIElements;

// Base of a prop's in-world screen: builds its UI once, then updates it each frame while its prop exists
// (a screen whose prop is gone is hidden).
public class ScreenController : MonoBehaviour
{
    public UIDocument doc;
    public ScreenOwner owner;
    protected Label titleLabel;
    bool built;

    protected virtual void Start()
    {
        if (doc == null) doc = GetComponent<UIDocument>();
        if (owner == null) owner = GetComponent<ScreenOwner>();
        BuildScreen();
        // Set only after BuildScreen returns, so a build that throws leaves Update doing nothing.
        built = true;
    }

    protected virtual void Update()
    {
        if (!built) return;
        if (owner == null || owner.propHandle == null)
        {
            // Hidden, not destroyed: the base UpdateScreen sets it back to Flex once a prop
            // exists.
            doc.rootVisualElement.style.display = DisplayStyle.None;
            return;
        }
        UpdateScreen();
    }

    // The root: a title label ("title") over an empty "content" element for the screen's own UI.
    protected virtual void BuildScreen(string screenName = "")
    {
        VisualElement root = doc.rootVisualElement;
        // Clearing first keeps a rebuild from adding a second title and content.
        root.Clear();
        root.AddToClassList("screen");
        titleLabel = new Label { name = "title", text = screenName };
        titleLabel.AddToClassList("screen-title");
        root.Add(titleLabel);
        var content = new VisualElement { name = "content" };
        content.AddToClassList("screen-content");
        root.Add(content);
    }

    /// <summary>
    /// Overrides should call this base, or a hidden screen is never shown again.
    /// </summary>
    protected virtual void UpdateScreen()
    {
        doc.rootVisualElement.style.display = DisplayStyle.Flex;
    }
}
