/*
 * A labelled value readout: the constructor fixes the label text, and Value reads and writes only
 * the value label. Warning and highlight are separate classes, so both can be on at once.
 */
using UnityEngine.UIElements;

// A label over a value; .stat-readout-warning and .stat-readout-highlighted mark its state.
public class StatReadoutElement : VisualElement
{
    readonly Label _valueLabel;

    public string Value
    {
        get => _valueLabel.text;
        set => _valueLabel.text = value;
    }

    public StatReadoutElement(string label, string value)
    {
        AddToClassList("stat-readout");
        var labelLabel = new Label { name = "stat-readout-label", text = label };
        labelLabel.AddToClassList("stat-readout-label");
        Add(labelLabel);
        _valueLabel = new Label { name = "stat-readout-value", text = value };
        _valueLabel.AddToClassList("stat-readout-value");
        Add(_valueLabel);
    }

    public void SetState(StatReadoutState state)
    {
        // Only Warning adds the class; any other state, Normal included, removes it.
        EnableInClassList("stat-readout-warning", state == StatReadoutState.Warning);
    }

    public void SetHighlighted(bool highlighted)
    {
        EnableInClassList("stat-readout-highlighted", highlighted);
    }
}
